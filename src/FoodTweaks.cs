using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace SortingTweaks
{
    // Lets the food filters of Food Categories be combined:
    //
    //   Eitr + Health   -> food with both an Eitr and a Health value
    //   Eitr + Stamina  -> food with both an Eitr and a Stamina value
    //
    // Clicking a second filter keeps the first one selected. A combination is
    // ranked by adding both values together, or by the higher one (ComboScore).
    // Health and Stamina exclude each other, and Balanced and Feast stand alone.
    internal static class FoodTweaks
    {
        private const string FoodCategoriesPlugin = "FoodCategories.Plugin";

        // The eye toggle that also lists food you know but cannot cook right
        // now adds this much height to the filter row.
        private const float EyeRowHeight = 25f;

        private static ConfigEntry<bool> showUncraftable;
        private static ConfigEntry<ComboScore> comboScore;

        // Food Categories bookkeeping, found by reflection
        private static IDictionary bars;
        private static MethodInfo apply;
        private static MethodInfo classify;
        private static Func<ItemDrop.ItemData, bool> isFood;
        private static Func<ItemDrop.ItemData, bool> isUnfilteredOnly;
        private static Func<Recipe, bool, bool> belongsToStation;

        private static Type filterEnum;
        private static FieldInfo barCurrent, barRoot, barPreparationStation,
            barButtons, barCraftTabTemplate, barUpgradeTabTemplate;
        private static FieldInfo availableRecipes;
        private static int filterAll, filterHealth, filterStamina, filterEitr, filterBalanced, filterFeast;

        // Our own selection, because Food Categories only remembers one filter
        private static readonly HashSet<int> selected = new HashSet<int>();

        // Buttons that already use our click handler
        private static readonly HashSet<int> hookedButtons = new HashSet<int>();

        private sealed class Row
        {
            public Recipe Recipe;
            public ItemDrop.ItemData Item;
            public GameObject Element;
            public bool CanCraft;
        }

        private static Type rowType;
        private static PropertyInfo rowRecipe, rowItem, rowElement, rowCanCraft;

        // The eye toggle, its icon drawn in code so nothing extra has to ship with the mod
        private static Button eyeButton;
        private static Image eyeIcon;
        private static Sprite eyeOpen, eyeClosed;

        private static bool warned;

        internal static void Init(BaseUnityPlugin plugin, Harmony harmony)
        {
            Type pluginType = AccessTools.TypeByName(FoodCategoriesPlugin);
            if (pluginType == null)
            {
                SortingTweaksPlugin.Log.LogError("FoodCategories.Plugin not found, the food tweaks are off.");
                return;
            }

            filterEnum = pluginType.GetNestedType("FoodFilter", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            Type barType = pluginType.GetNestedType("FilterBar", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            FieldInfo barsField = AccessTools.Field(pluginType, "Bars");
            apply = AccessTools.Method(pluginType, "Apply");
            classify = AccessTools.Method(pluginType, "Classify");
            MethodInfo isFoodMethod = AccessTools.Method(pluginType, "IsFood");
            MethodInfo unfilteredOnly = AccessTools.Method(pluginType, "IsUnfilteredOnly");
            MethodInfo belongs = AccessTools.Method(pluginType, "BelongsToStation");
            availableRecipes = AccessTools.Field(typeof(InventoryGui), "m_availableRecipes");

            if (barType != null)
            {
                barCurrent = AccessTools.Field(barType, "Current");
                barRoot = AccessTools.Field(barType, "Root");
                barPreparationStation = AccessTools.Field(barType, "PreparationStation");
                barButtons = AccessTools.Field(barType, "Buttons");
                barCraftTabTemplate = AccessTools.Field(barType, "CraftTabTemplate");
                barUpgradeTabTemplate = AccessTools.Field(barType, "UpgradeTabTemplate");
            }

            // Every reflected member must be found, or the tweaks stay off as a whole rather than
            // half working.
            if (new object[] { filterEnum, barType, barsField, apply, classify, isFoodMethod,
                    unfilteredOnly, belongs, availableRecipes, barCurrent, barRoot,
                    barPreparationStation, barButtons, barCraftTabTemplate, barUpgradeTabTemplate }
                .Any(x => x == null))
            {
                SortingTweaksPlugin.Log.LogError("Food Categories looks different than expected (incompatible version?), the food tweaks are off.");
                return;
            }

            bars = barsField.GetValue(null) as IDictionary;
            if (bars == null)
            {
                SortingTweaksPlugin.Log.LogError("Food Categories filter bars not found, the food tweaks are off.");
                return;
            }

            isFood = AccessTools.MethodDelegate<Func<ItemDrop.ItemData, bool>>(isFoodMethod);
            isUnfilteredOnly = AccessTools.MethodDelegate<Func<ItemDrop.ItemData, bool>>(unfilteredOnly);
            belongsToStation = AccessTools.MethodDelegate<Func<Recipe, bool, bool>>(belongs);
            filterAll = FilterValue("All");
            filterHealth = FilterValue("Health");
            filterStamina = FilterValue("Stamina");
            filterEitr = FilterValue("Eitr");
            filterBalanced = FilterValue("Balanced");
            filterFeast = FilterValue("Feast");

            showUncraftable = plugin.Config.Bind("Food", "ShowUncraftable", false,
                "Also list food recipes you know but cannot craft right now (the greyed out ones). Toggled by the eye button next to the food filters.");
            comboScore = plugin.Config.Bind("Food", "ComboScore", ComboScore.Sum,
                "How an Eitr + Health or Eitr + Stamina combination is ranked. Sum adds both values, Max takes the higher one.");

            // Runs after every Food Categories refresh to apply the combined
            // selection, the eye toggle and our ordering of the recipe list.
            harmony.Patch(apply, postfix: new HarmonyMethod(typeof(FoodTweaks), nameof(ApplyPostfix)));

            MethodInfo isFoodStation = AccessTools.Method(pluginType, "IsFoodStation");
            if (isFoodStation != null)
            {
                // Mead stations are not treated as food stations
                harmony.Patch(isFoodStation,
                    prefix: new HarmonyMethod(typeof(FoodTweaks), nameof(SkipMeadStation)));
            }
        }

        /// <summary>
        /// Harmony prefix: returning false skips the original and uses __result; true runs the Food
        /// Categories check unchanged.
        /// </summary>
        private static bool SkipMeadStation(ref bool __result, ref bool preparationStation)
        {
            CraftingStation station = Player.m_localPlayer != null
                ? Player.m_localPlayer.GetCurrentCraftingStation() : null;
            // Any station whose name does not contain "mead" goes through the
            // Food Categories check as usual.
            if (station == null || station.gameObject.name.IndexOf("mead", StringComparison.OrdinalIgnoreCase) < 0)
                return true;

            // The ref parameter is cleared as well as the result, so the caller also sees the
            // station treated as not a preparation station.
            preparationStation = false;
            __result = false;
            return false;
        }

        private static int FilterValue(string name)
        {
            return (int)Enum.Parse(filterEnum, name);
        }

        private static void ApplyPostfix(InventoryGui gui)
        {
            try
            {
                Refresh(gui);
            }
            catch (Exception e)
            {
                // Only the first failure is logged, since this postfix runs on every refresh and
                // would otherwise repeat the warning.
                if (!warned)
                {
                    warned = true;
                    SortingTweaksPlugin.Log.LogWarning("Food tweaks failed: " + e);
                }
            }
        }

        private static void Refresh(InventoryGui gui)
        {
            // Refresh runs only in the craft tab and only for a gui that Food Categories has given
            // a filter bar.
            if (gui == null || !gui.InCraftTab() || !bars.Contains(gui))
                return;

            object bar = bars[gui];

            // Hide the filter row, and our eye button with it, while the
            // inventory is not visible.
            RectTransform root = barRoot.GetValue(bar) as RectTransform;
            // The row was active but the inventory is closed, so it is switched off here and
            // nothing else runs until it is visible again.
            if (root != null && root.gameObject.activeSelf && !InventoryGui.IsVisible())
            {
                root.gameObject.SetActive(false);
                return;
            }

            if (root == null || !root.gameObject.activeSelf)
                return;

            IDictionary buttons = (IDictionary)barButtons.GetValue(bar);

            // Drop selected filters whose button is no longer there
            selected.RemoveWhere(f => !buttons.Contains(Enum.ToObject(filterEnum, f)));
            // The bar's current filter must match the selection before Apply runs again, otherwise
            // Food Categories filters by a stale single category.
            SyncCurrent(bar);
            HookButtons(gui, bar, buttons);
            EnsureEye(bar, root, buttons);
            StyleButtons(bar, buttons);
            // Relayout comes last because it reads the selection that the steps above have just
            // cleaned up.
            Relayout(gui, (bool)barPreparationStation.GetValue(bar));
        }

        private static bool IsCombo(out bool usesHealth)
        {
            usesHealth = selected.Contains(filterHealth);
            // Only Eitr paired with Health or with Stamina counts as a combination; Health alone,
            // or Eitr alone, is a plain single filter.
            return selected.Contains(filterEitr) && (usesHealth || selected.Contains(filterStamina));
        }

        private static void OnFilterClicked(InventoryGui gui, object bar, int filter)
        {
            if (selected.Contains(filter))
            {
                // Clicking a selected filter again deselects it; when the set becomes empty the
                // bar falls back to All.
                selected.Remove(filter);
            }
            else
            {
                if (filter == filterBalanced || filter == filterFeast)
                {
                    // These stand alone: selecting one drops every other filter
                    selected.Clear();
                }
                else
                {
                    selected.Remove(filterBalanced);
                    selected.Remove(filterFeast);

                    // Health and Stamina are alternative portions of the same
                    // food, not stackable categories
                    if (filter == filterHealth)
                        selected.Remove(filterStamina);
                    else if (filter == filterStamina)
                        selected.Remove(filterHealth);
                }

                // After the removals above the set holds at most Eitr plus one of Health or
                // Stamina, or a single standalone filter.
                selected.Add(filter);
            }

            SyncCurrent(bar);
            Reapply(gui);
        }

        // The bar only has one current filter. Eitr is the headline value of
        // a combination, everything else shows the first selected category.
        private static void SyncCurrent(object bar)
        {
            int current = filterAll;
            if (selected.Count > 0)
                current = selected.Contains(filterEitr) ? filterEitr : selected.First();

            barCurrent.SetValue(bar, Enum.ToObject(filterEnum, current));
        }

        private static void Reapply(InventoryGui gui)
        {
            if (gui != null)
                apply.Invoke(null, new object[] { gui, true });
        }

        // Lays the recipe list out ourselves: filtered by the selection,
        // ranked best first, and empty space closed up so the rows start at
        // the top.
        private static void Relayout(InventoryGui gui, bool preparationStation)
        {
            // Any selection at all takes this path, not only a two-filter combination; a single
            // filter is ranked and filtered here too.
            bool anySelected = selected.Count > 0;

            // With nothing selected and uncraftable recipes shown, the list is left exactly as
            // Food Categories laid it out.
            if (!anySelected && showUncraftable.Value)
            {
                // Nothing selected and nothing hidden, nothing of ours to do
                return;
            }

            List<Row> rows = ReadRows(gui);
            Func<Row, bool> shown = r => showUncraftable.Value || r.CanCraft;

            List<Row> order;
            if (!anySelected)
            {
                // This station's food first, then everything that is not food
                order = rows.Where(r => isFood(r.Item) && belongsToStation(r.Recipe, preparationStation)).Concat(
                        rows.Where(r => !isFood(r.Item))).Where(shown).ToList();
            }
            else
            {
                // Only this station's food that matches the selected filters,
                // best first
                order = rows.Where(r => isFood(r.Item) && belongsToStation(r.Recipe, preparationStation) && !isUnfilteredOnly(r.Item))
                    .Where(r => Matches(r.Item))
                    .Where(shown)
                    .OrderByDescending(r => Score(r.Item))
                    .ToList();
            }

            // Rows left out are only deactivated, not destroyed
            HashSet<Row> kept = new HashSet<Row>(order);
            foreach (Row row in rows)
                row.Element.SetActive(kept.Contains(row));

            // Rows are placed by hand at multiples of the list spacing: with a spacing of 32, the
            // third shown row sits at y = -64.
            float space = gui.m_recipeListSpace;
            for (int i = 0; i < order.Count; i++)
            {
                RectTransform element = order[i].Element.GetComponent<RectTransform>();
                element.anchoredPosition = new Vector2(element.anchoredPosition.x, -i * space);
            }

            // The list height is never below 30, so an empty result still leaves a small visible
            // area rather than collapsing to zero.
            gui.m_recipeListRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(order.Count * space, 30f));
        }

        private static List<Row> ReadRows(InventoryGui gui)
        {
            List<Row> rows = new List<Row>();
            var available = availableRecipes.GetValue(gui) as IEnumerable;
            if (available == null)
                return rows;

            foreach (object r in available)
            {
                if (r == null)
                    continue;

                // Cache the reflected members per type
                Type t = r.GetType();
                // Only one type is cached; a different element type swaps all four properties, so
                // mixed types would re-resolve on each change.
                if (t != rowType)
                {
                    rowType = t;
                    rowRecipe = AccessTools.Property(t, "Recipe");
                    rowItem = AccessTools.Property(t, "ItemData");
                    rowElement = AccessTools.Property(t, "InterfaceElement");
                    rowCanCraft = AccessTools.Property(t, "CanCraft");
                }

                Recipe recipe = rowRecipe?.GetValue(r) as Recipe;
                // When the entry has no item data of its own, the item is taken from the recipe's
                // prefab.
                ItemDrop.ItemData item = rowItem?.GetValue(r) as ItemDrop.ItemData ?? recipe?.m_item?.m_itemData;
                GameObject element = rowElement?.GetValue(r) as GameObject;
                if (recipe == null || item == null || element == null)
                    continue;

                rows.Add(new Row
                {
                    Recipe = recipe,
                    Item = item,
                    Element = element,
                    CanCraft = rowCanCraft != null && (bool)rowCanCraft.GetValue(r)
                });
            }

            return rows;
        }

        private static bool Matches(ItemDrop.ItemData item)
        {
            if (IsCombo(out bool usesHealth))
                return item.m_shared.m_foodEitr > 0 && PairedValue(item, usesHealth) > 0;

            // With one filter selected, a match means Food Categories classifies the item into
            // exactly that category.
            int selectedCategory = selected.First();
            return Convert.ToInt32(classify.Invoke(null, new object[] { item })) == selectedCategory;
        }


        private static float Score(ItemDrop.ItemData item)
        {
            ItemDrop.ItemData.SharedData shared = item.m_shared;

            if (IsCombo(out bool usesHealth))
            {
                float paired = PairedValue(item, usesHealth);
                return comboScore.Value == ComboScore.Max
                    ? Mathf.Max(shared.m_foodEitr, paired)
                    : shared.m_foodEitr + paired;
            }

            int selectedCategory = selected.First();
            if (selectedCategory == filterHealth) return shared.m_food;
            if (selectedCategory == filterStamina) return shared.m_foodStamina;
            if (selectedCategory == filterEitr) return shared.m_foodEitr;
            // Balanced food is ranked by Health plus Stamina: 30 and 20 give 50.
            if (selectedCategory == filterBalanced) return shared.m_food + shared.m_foodStamina;
            return 1f; // Feast and everything else share the same rank
        }

        private static float PairedValue(ItemDrop.ItemData item, bool usesHealth)
        {
            return usesHealth ? item.m_shared.m_food : item.m_shared.m_foodStamina;
        }

        private static void HookButtons(InventoryGui gui, object bar, IDictionary buttons)
        {
            // Each button is rewired once
            foreach (DictionaryEntry entry in buttons)
            {
                Button button = entry.Value as Button;
                // HashSet.Add returns false for an instance already seen, which is what skips
                // buttons that were rewired earlier.
                if (button == null || !hookedButtons.Add(button.GetInstanceID()))
                    continue;

                int filter = Convert.ToInt32(entry.Key);

                // Replace the single-selection handler of Food Categories with ours
                button.onClick.RemoveAllListeners();
                // gui, bar and filter are captured per button; a bar recreated for the same gui
                // needs its buttons hooked again, and their new instance IDs allow it.
                button.onClick.AddListener(() => OnFilterClicked(gui, bar, filter));
            }
        }

        // Selected filters take the look of the craft tab and an outline,
        // the others the look of the upgrade tab
        private static void StyleButtons(object bar, IDictionary buttons)
        {
            Image craftTemplate = barCraftTabTemplate.GetValue(bar) as Image;
            Image upgradeTemplate = barUpgradeTabTemplate.GetValue(bar) as Image;

            foreach (DictionaryEntry entry in buttons)
            {
                Button button = entry.Value as Button;
                if (button == null)
                    continue;

                int filter = Convert.ToInt32(entry.Key);
                StyleButton(button, selected.Contains(filter), craftTemplate, upgradeTemplate);
            }

            if (eyeButton != null)
            {
                StyleButton(eyeButton, showUncraftable.Value, craftTemplate, upgradeTemplate);
                if (eyeIcon != null)
                    eyeIcon.sprite = showUncraftable.Value ? EyeSprite(false) : EyeSprite(true);
            }
        }

        private static void StyleButton(Button button, bool isSelected, Image craftTemplate, Image upgradeTemplate)
        {
            Image image = button.GetComponent<Image>();
            Image template = isSelected ? craftTemplate : upgradeTemplate;
            if (image != null && template != null)
            {
                image.sprite = template.sprite;
                image.type = template.type;
                image.color = template.color;
                image.material = template.material;
                image.preserveAspect = template.preserveAspect;
                image.fillCenter = template.fillCenter;
            }

            // Orange outline, shown only while selected
            Outline outline = button.GetComponent<Outline>() ?? button.gameObject.AddComponent<Outline>();
            outline.enabled = isSelected;
            outline.effectColor = new Color(1f, 0.42f, 0.06f, 1f);
            outline.effectDistance = new Vector2(3f, -3f);

            // Selected icons are drawn a little bigger
            Transform icon = button.transform.Find("Valheim Food Icon");
            Image iconImage = icon != null ? icon.GetComponent<Image>() : null;
            if (iconImage != null)
                iconImage.rectTransform.sizeDelta = isSelected ? new Vector2(21f, 21f) : new Vector2(17f, 17f);
        }

        // Adds the eye toggle to the filter row by cloning a filter button
        private static void EnsureEye(object bar, RectTransform root, IDictionary buttons)
        {
            // Already part of this row
            if (eyeButton != null && eyeButton.transform.parent == root)
                return;

            Button template = null;
            foreach (DictionaryEntry entry in buttons)
            {
                template = entry.Value as Button;
                if (template != null)
                    break;
            }

            if (template == null)
                return;

            // The clone is made from the first real filter button so it matches its size and look;
            // it keeps that button's icon child, which is tinted and reused here.
            GameObject clone = UnityEngine.Object.Instantiate(template.gameObject, root, false);
            clone.name = "Sorting Tweaks Eye";

            eyeButton = clone.GetComponent<Button>();
            // The clone copies the template's listeners, which are removed so the eye does not
            // also act as a filter button.
            eyeButton.onClick.RemoveAllListeners();
            eyeButton.onClick.AddListener(OnEyeClicked);

            Transform icon = clone.transform.Find("Valheim Food Icon");
            eyeIcon = icon != null ? icon.GetComponent<Image>() : null;
            if (eyeIcon != null)
                eyeIcon.color = new Color(0.95f, 0.92f, 0.85f, 1f);

            root.sizeDelta += new Vector2(0f, EyeRowHeight);
        }

        private static void OnEyeClicked()
        {
            // The config value is written directly, so the toggle persists in the config file.
            showUncraftable.Value = !showUncraftable.Value;
            Reapply(InventoryGui.instance);
        }

        // An almond-shaped eye with a pupil, white on a clear background;
        // the slashed one shows while uncraftable recipes are hidden
        private static Sprite EyeSprite(bool slashed)
        {
            // Each sprite is built once on first use and cached.
            return slashed ? eyeClosed ?? (eyeClosed = BuildEye(true)) : eyeOpen ?? (eyeOpen = BuildEye(false));
        }

        private static Sprite BuildEye(bool slashed)
        {
            const int size = 64;
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };

            Color32[] pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // [-1, 1], y up
                    float px = (x + 0.5f) / size * 2f - 1f;
                    float py = (y + 0.5f) / size * 2f - 1f;

                    // Eyelid shape |y| <= 0.6 * (1 - x^2), one pair of parabolas
                    float b = 0.6f * (1f - px * px);
                    bool lid = Mathf.Abs(px) <= 0.97f && Mathf.Abs(py) <= b;
                    bool ring = Mathf.Abs(px) <= 0.99f && Mathf.Abs(Mathf.Abs(py) - b) < 0.09f;
                    // A pupil radius of about 0.32, since 0.32 squared is about 0.1, kept inside
                    // the lids.
                    bool pupil = lid && px * px + py * py < 0.1f;
                    bool eye = ring || pupil;

                    // A diagonal stroke, with a gap cut around it in the eye
                    if (slashed)
                    {
                        // d measures the distance from the line px = -py, which runs from top left
                        // to bottom right.
                        float d = Mathf.Abs(px + py);
                        bool stroke = d < 0.1f && Mathf.Abs(px) < 0.82f;
                        bool gap = d < 0.22f && Mathf.Abs(px) < 0.9f;
                        eye = stroke || (eye && !gap);
                    }

                    // Non-eye pixels are white with zero alpha, so bilinear filtering at the edges
                    // does not blend in a dark fringe.
                    pixels[y * size + x] = eye ? new Color32(255, 255, 255, 255) : new Color32(255, 255, 255, 0);
                }
            }

            texture.SetPixels32(pixels);
            texture.Apply();
            return Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
        }
    }
}
