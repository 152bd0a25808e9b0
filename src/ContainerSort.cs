using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SortingTweaks;

/// <summary>
/// Sorts a container by a chosen column, remembered per container, with buttons to switch that sort
/// in the top right corner of the container panel.
/// Sorting reuses Quick Stack Store's sort method, with our ordering swapped in while it runs.
/// </summary>
internal static class ContainerSort
{
    private const string QssSortModule = "QuickStackStore.SortModule";

    // The sort cycle our button steps through, in order, then back to the default.
    private static readonly SortBy[] sortCycle =
        { SortBy.Default, SortBy.Id, SortBy.Name, SortBy.Weight, SortBy.Type, SortBy.Biome };
    private static ConfigEntry<float> buttonOffsetX;
    private static ConfigEntry<float> buttonOffsetY;

    private static readonly Dictionary<string, SortSetting> settings = new Dictionary<string, SortSetting>();
    private static string settingsPath;

    // Set while Quick Stack Store's sort runs, read by our comparer patch, cleared right after.
    private static SortSetting? activeSetting;

    private static int[] typeToCategory;             // QSS's ItemType -> grouping rank
    private static Action<Container> qssSortContainer;
    private static readonly AccessTools.FieldRef<InventoryGui, Container> currentContainerRef =
        AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");

    // The two buttons we add to the container panel.
    private static Button byButton;                  // labelled "Sort: <column>", click to cycle
    private static Button directionButton;           // labelled "Asc"/"Desc", click to toggle
    private static TMP_Text byText;
    private static TMP_Text directionText;

    // The container the buttons currently describe.
    private static Container shownContainer;

    internal static void Init(BaseUnityPlugin plugin, Harmony harmony)
    {
        Type sortModule = AccessTools.TypeByName(QssSortModule);
        // Without Quick Stack Store nothing is patched or bound, so no buttons appear.
        if (sortModule == null)
        {
            SortingTweaksPlugin.Log.LogError("QuickStackStore.SortModule not found, per-container sort is off.");
            return;
        }

        // Look up Quick Stack Store's sort methods before patching.
        MethodInfo sortInternal = AccessTools.Method(sortModule, "SortInternal");
        MethodInfo sortCompare = AccessTools.Method(sortModule, "SortCompare");
        MethodInfo sortContainer = AccessTools.Method(sortModule, "SortContainer");
        if (sortInternal == null || sortCompare == null || sortContainer == null)
        {
            SortingTweaksPlugin.Log.LogError("Quick Stack Store sorting methods not found (incompatible version?), per-container sort is off.");
            return;
        }

        FieldInfo typeToCategoryField = AccessTools.Field(sortModule, "TypeToCategory");
        // Without this table, Type sorting falls back to the raw item type number.
        typeToCategory = typeToCategoryField != null ? (int[])typeToCategoryField.GetValue(null) : null;
        qssSortContainer = AccessTools.MethodDelegate<Action<Container>>(sortContainer);

        buttonOffsetX = plugin.Config.Bind("ContainerSort", "ButtonOffsetX", -12f,
            "Horizontal offset of the per-container sort buttons from the top right corner of the container panel. Negative moves them left.");
        buttonOffsetY = plugin.Config.Bind("ContainerSort", "ButtonOffsetY", -10f,
            "Vertical offset of the per-container sort buttons from the top right corner of the container panel. Negative moves them down.");
        buttonOffsetX.SettingChanged += (_, __) => LayoutButtons();
        buttonOffsetY.SettingChanged += (_, __) => LayoutButtons();

        settingsPath = Path.Combine(Paths.ConfigPath, "sortingtweaks.valheim.containers.txt");
        LoadSettings();

        // Patch Quick Stack Store's sort so the open container's setting drives their ordering while it runs.
        harmony.Patch(sortInternal,
            prefix: new HarmonyMethod(typeof(ContainerSort), nameof(SortInternalPrefix)),
            finalizer: new HarmonyMethod(typeof(ContainerSort), nameof(SortInternalFinalizer)));
        harmony.Patch(sortCompare,
            prefix: new HarmonyMethod(typeof(ContainerSort), nameof(SortComparePrefix)));
        harmony.Patch(AccessTools.Method(typeof(InventoryGui), "Update"),
            postfix: new HarmonyMethod(typeof(ContainerSort), nameof(InventoryGuiUpdatePostfix)));
    }

    /// <summary>
    /// Prefix of Quick Stack Store's SortInternal: bake the open container's setting into their ordering for
    /// the one call it runs, so items sort the way we set it rather than the saved QSS sort. The
    /// finalizer clears it, so any other caller of SortInternal still gets the plain comparer.
    /// </summary>
    private static void SortInternalPrefix(Inventory inventory)
    {
        // Cleared first so a setting left over from an earlier run never leaks into a sort of some
        // other inventory.
        activeSetting = null;
        InventoryGui gui = InventoryGui.instance;
        Container container = gui != null ? currentContainerRef(gui) : null;
        // Only the inventory of the container open in the panel takes our setting; any other
        // inventory sorted through this path keeps the plain ordering.
        if (container == null || container.GetInventory() != inventory)
        {
            return;
        }

        SortSetting setting = GetSetting(container);
        // A Default setting leaves activeSetting null, so the comparer patch falls through to
        // Quick Stack Store's own ordering.
        if (setting.By != SortBy.Default)
        {
            activeSetting = setting;
        }
    }

    private static void SortInternalFinalizer()
    {
        // A finalizer runs even when SortInternal throws, so the setting can never stay set for a
        // later, unrelated sort.
        activeSetting = null;
    }

    /// <summary>
    /// Prefix of Quick Stack Store's SortCompare: while the open container has a setting, order items by that
    /// column instead of their saved one. Name, then higher quality, then larger stack break ties.
    /// </summary>
    private static bool SortComparePrefix(ItemDrop.ItemData a, ItemDrop.ItemData b, ref int __result)
    {
        // Returning true lets the original SortCompare run whenever no container setting is
        // active.
        if (!activeSetting.HasValue)
        {
            return true;
        }

        SortSetting setting = activeSetting.Value;
        // Ties on the chosen column fall through to raw name, then higher quality first, then
        // larger stack first; only the column itself is flipped by the direction, so tie order
        // stays the same for Asc and Desc.
        int compare = SortKey(a, setting.By).CompareTo(SortKey(b, setting.By));
        if (!setting.Ascending)
        {
            compare = -compare;
        }

        if (compare == 0)
        {
            compare = a.m_shared.m_name.CompareTo(b.m_shared.m_name);
        }
        if (compare == 0)
        {
            compare = -a.m_quality.CompareTo(b.m_quality);
        }
        if (compare == 0)
        {
            compare = -a.m_stack.CompareTo(b.m_stack);
        }

        __result = compare;
        // Returning false skips the original SortCompare, so __result alone decides the order.
        return false;
    }

    /// <summary>The value compared for one item under the given column; item types without a category compare by their own number.</summary>
    private static IComparable SortKey(ItemDrop.ItemData item, SortBy by)
    {
        switch (by)
        {
            case SortBy.Name:
                // Compares the shown, localized name, so the order follows the player's language.
                return Localization.instance.Localize(item.m_shared.m_name);
            case SortBy.Weight:
                return item.m_shared.m_weight;
            case SortBy.Type:
                int type = (int)item.m_shared.m_itemType;
                // A type outside the table, or a missing table, compares by its raw enum number,
                // so such items still get a stable place.
                return typeToCategory == null || type < 0 || type >= typeToCategory.Length
                    ? type
                    : typeToCategory[type];
            case SortBy.Biome:
                return ItemBiomes.SortKey(item);
            default:
                // Id and any other column compare by the raw name token.
                return item.m_shared.m_name;
        }
    }

    /// <summary>Settings are saved per container, by world and position.</summary>
    private static string KeyFor(Container container)
    {
        // Used when no world name can be read, so containers seen then share this prefix.
        string world = "world";
        try
        {
            if (ZNet.instance != null)
            {
                world = ZNet.instance.GetWorldName();
            }
        }
        catch (Exception)
        {
            // Not in a world yet.
        }

        // Position is kept to a tenth of a unit, e.g. x = 12.34 gives 123, so tiny float drift
        // does not change the key.
        Vector3 position = container.transform.position;
        // Invariant culture keeps the key the same whatever the system locale, so saved lines
        // still match after a locale change.
        return string.Format(CultureInfo.InvariantCulture, "{0}|{1}|{2}|{3}",
            world,
            Mathf.RoundToInt(position.x * 10f),
            Mathf.RoundToInt(position.y * 10f),
            Mathf.RoundToInt(position.z * 10f));
    }

    private static SortSetting GetSetting(Container container)
    {
        return settings.TryGetValue(KeyFor(container), out SortSetting setting)
            ? setting
            : new SortSetting { By = SortBy.Default, Ascending = true };
    }

    /// <summary>Saves a setting, or forgets one that is back on the default.</summary>
    private static void SetSetting(Container container, SortSetting setting)
    {
        string key = KeyFor(container);
        // Default is never stored, so the file holds only containers that differ from the default.
        if (setting.By == SortBy.Default)
        {
            settings.Remove(key);
        }
        else
        {
            settings[key] = setting;
        }

        // Every change rewrites the whole file at once.
        SaveSettings();
    }

    private static void LoadSettings()
    {
        settings.Clear();
        try
        {
            if (!File.Exists(settingsPath))
            {
                return;
            }

            foreach (string line in File.ReadAllLines(settingsPath))
            {
                string[] parts = line.Split('\t');
                // Lines must be key, number and flag split by tabs; a malformed line or an unknown
                // sort number is skipped rather than failing the load.
                if (parts.Length == 3 && int.TryParse(parts[1], out int by) && Enum.IsDefined(typeof(SortBy), by))
                {
                    // Anything other than "1" reads as descending.
                    settings[parts[0]] = new SortSetting { By = (SortBy)by, Ascending = parts[2] == "1" };
                }
            }
        }
        catch (Exception ex)
        {
            // A read failure leaves whatever was parsed so far and only logs.
            SortingTweaksPlugin.Log.LogWarning("Could not read " + settingsPath + ": " + ex.Message);
        }
    }

    private static void SaveSettings()
    {
        try
        {
            List<string> lines = new List<string>();
            foreach (KeyValuePair<string, SortSetting> entry in settings)
            {
                // Each line is key, tab, enum number, tab, 1 or 0; LoadSettings reads this exact
                // shape back.
                lines.Add(entry.Key + "\t" + ((int)entry.Value.By).ToString(CultureInfo.InvariantCulture)
                    + "\t" + (entry.Value.Ascending ? "1" : "0"));
            }

            File.WriteAllLines(settingsPath, lines);
        }
        catch (Exception ex)
        {
            SortingTweaksPlugin.Log.LogWarning("Could not write " + settingsPath + ": " + ex.Message);
        }
    }

    // --- buttons ---

    /// <summary>On InventoryGui.Update: create the buttons once, then show the open container's setting on them.</summary>
    private static void InventoryGuiUpdatePostfix(InventoryGui __instance)
    {
        // Only the live panel instance drives the buttons.
        if (__instance != InventoryGui.instance)
        {
            return;
        }

        Container container = currentContainerRef(__instance);
        if (container == null || __instance.m_container == null)
        {
            // Clearing this makes the labels refresh the next time a container opens, even the
            // same one.
            shownContainer = null;
            return;
        }

        // Buttons are built lazily on the first update with an open container, since the panel
        // must exist to clone from.
        if (byButton == null || directionButton == null)
        {
            CreateButtons(__instance);
            shownContainer = null; // fresh buttons show no setting yet
        }

        // Labels refresh only when the open container changes; clicks refresh them through Apply.
        if (container != shownContainer)
        {
            shownContainer = container;
            RefreshLabels(container);
        }
    }

    private static void CreateButtons(InventoryGui gui)
    {
        byButton = CloneButton(gui, "sortingTweaksSortByButton", out byText);
        directionButton = CloneButton(gui, "sortingTweaksSortDirectionButton", out directionText);
        byButton.onClick.AddListener(OnByClicked);
        directionButton.onClick.AddListener(OnDirectionClicked);
        LayoutButtons();
    }

    private static Button CloneButton(InventoryGui gui, string name, out TMP_Text label)
    {
        // Cloning the Take All button gives the game's own button look; its listeners and gamepad
        // hooks are stripped so it does nothing but our click.
        Button button = UnityEngine.Object.Instantiate(gui.m_takeAllButton, gui.m_container);
        button.name = name;
        button.onClick.RemoveAllListeners();
        foreach (UIGamePad gamepad in button.GetComponents<UIGamePad>())
        {
            UnityEngine.Object.Destroy(gamepad);
        }

        label = null;
        foreach (Transform child in button.transform)
        {
            TMP_Text text = child.GetComponent<TMP_Text>();
            // The first text child becomes the label; every other child is hidden.
            if (text != null && label == null)
            {
                label = text;
                text.enableAutoSizing = true;
                text.fontSizeMin = 10f;
                text.fontSizeMax = 20f;
                text.textWrappingMode = TextWrappingModes.NoWrap; // keep labels on one line
            }
            else
            {
                child.gameObject.SetActive(false); // hide everything but the label
            }
        }

        button.gameObject.SetActive(true);
        return button;
    }

    /// <summary>Puts the two buttons in a row under the top right corner of the container panel.</summary>
    private static void LayoutButtons()
    {
        if (byButton == null || directionButton == null)
        {
            return;
        }

        // The direction button sits at the corner, 62 wide; the sort button sits left of it at
        // offset minus 62 minus a 6 gap, e.g. -12 gives -80.
        PlaceTopRight(directionButton, buttonOffsetX.Value, buttonOffsetY.Value, 62f, 30f);
        PlaceTopRight(byButton, buttonOffsetX.Value - 62f - 6f, buttonOffsetY.Value, 104f, 30f);
    }

    private static void PlaceTopRight(Button button, float x, float y, float width, float height)
    {
        RectTransform rect = (RectTransform)button.transform;
        rect.anchorMin = new Vector2(1f, 1f);
        rect.anchorMax = new Vector2(1f, 1f);
        // Anchor and pivot both at the top right, so offsets count from that corner.
        rect.pivot = new Vector2(1f, 1f);
        rect.sizeDelta = new Vector2(width, height);
        rect.anchoredPosition = new Vector2(x, y);
    }

    private static void RefreshLabels(Container container)
    {
        SortSetting setting = GetSetting(container);
        if (byText != null)
        {
            byText.text = "Sort: " + Label(setting.By);
        }

        if (directionText != null)
        {
            directionText.text = setting.Ascending ? "Asc" : "Desc";
        }

        if (directionButton != null)
        {
            // Direction has no meaning on Default, so the toggle is greyed out there.
            directionButton.interactable = setting.By != SortBy.Default;
        }
    }

    private static string Label(SortBy by)
    {
        switch (by)
        {
            case SortBy.Id: return "ID";
            case SortBy.Name: return "Name";
            case SortBy.Weight: return "Weight";
            case SortBy.Type: return "Type";
            case SortBy.Biome: return "Biome";
            default: return "Default";
        }
    }

    private static void OnByClicked()
    {
        Container container = shownContainer;
        if (container == null)
        {
            return;
        }

        SortSetting setting = GetSetting(container);
        // The next entry in the cycle, wrapping from Biome back to Default; a value not in the
        // cycle gives index -1 and so goes to Default.
        setting.By = sortCycle[(Array.IndexOf(sortCycle, setting.By) + 1) % sortCycle.Length];
        Apply(container, setting);
    }

    private static void OnDirectionClicked()
    {
        Container container = shownContainer;
        if (container == null)
        {
            return;
        }

        SortSetting setting = GetSetting(container);
        // Clicks on a Default container are ignored, matching the greyed-out button.
        if (setting.By == SortBy.Default)
        {
            return;
        }

        setting.Ascending = !setting.Ascending;
        Apply(container, setting);
    }

    /// <summary>Saves the setting, refreshes the labels, and sorts the container right away if we own it.</summary>
    private static void Apply(Container container, SortSetting setting)
    {
        SetSetting(container, setting);
        RefreshLabels(container);
        // Only the owner sorts at once; on other clients the setting is saved but no sort runs
        // here.
        if (container.IsOwner())
        {
            qssSortContainer(container);
        }
    }
}
