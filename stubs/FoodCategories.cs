// Stand-in for the Food Categories mod: at a food station it puts a bar of food filters over the recipe
// list and shows only the food of the one filter chosen, by its own rules for a food's category.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace FoodCategories;

[BepInPlugin(Guid, "Food Categories", "1.0.0")]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "branchofyore.foodcategories";

    public enum FoodFilter { All, Health, Stamina, Eitr, Balanced, Feast }

    public class FilterBar
    {
        public FoodFilter Current;
        public RectTransform Root;
        public bool PreparationStation;
        public Dictionary<FoodFilter, Button> Buttons = new Dictionary<FoodFilter, Button>();
        public Image CraftTabTemplate;
        public Image UpgradeTabTemplate;
    }

    public static readonly Dictionary<InventoryGui, FilterBar> Bars = new Dictionary<InventoryGui, FilterBar>();

    private void Awake()
    {
        // The bar follows each refresh of the recipe list, and the inventory closing.
        Harmony harmony = new Harmony(Guid);
        HarmonyMethod refresh = new HarmonyMethod(typeof(Plugin), nameof(AfterRefresh));
        harmony.Patch(AccessTools.Method(typeof(InventoryGui), "UpdateRecipeList"), postfix: refresh);
        harmony.Patch(AccessTools.Method(typeof(InventoryGui), nameof(InventoryGui.Hide)), postfix: refresh);
    }

    private static void AfterRefresh(InventoryGui __instance) => Apply(__instance, false);

    /// <summary>
    /// Shows the gui's bar at a food station, making it the first time, and hides the recipe rows that the
    /// current filter leaves out; elsewhere hides the bar. The flag tells a filter click from a refresh,
    /// which the stand-in treats alike.
    /// </summary>
    public static void Apply(InventoryGui gui, bool filterClicked)
    {
        bool foodStation = IsFoodStation(out bool preparationStation);
        Bars.TryGetValue(gui, out FilterBar bar);
        if (!foodStation)
        {
            bar?.Root.gameObject.SetActive(false);
            return;
        }

        if (bar == null)
        {
            Bars[gui] = bar = MakeBar(gui);
        }

        bar.PreparationStation = preparationStation;
        bar.Root.gameObject.SetActive(true);
        int shown = 0;
        foreach (InventoryGui.RecipeEntry entry in gui.m_availableRecipes)
        {
            ItemDrop.ItemData item = entry.Recipe.m_item.m_itemData;
            bool show = bar.Current == FoodFilter.All
                || (BelongsToStation(entry.Recipe, preparationStation) && Classify(item) == bar.Current);
            entry.InterfaceElement.SetActive(show);
            if (show)
            {
                // The rows shown close up from the top.
                ((RectTransform)entry.InterfaceElement.transform).anchoredPosition = new Vector2(0f, -shown++ * gui.m_recipeListSpace);
            }
        }
    }

    /// <summary>The category of a food: a feast by its name, else its largest value, with health and stamina within a fifth of each other balanced.</summary>
    public static FoodFilter Classify(ItemDrop.ItemData item)
    {
        ItemDrop.ItemData.SharedData shared = item.m_shared;
        float most = Math.Max(shared.m_food, shared.m_foodStamina);
        if (!IsFood(item) || IsUnfilteredOnly(item))
        {
            return FoodFilter.All;
        }

        if (shared.m_name.Contains("feast", StringComparison.OrdinalIgnoreCase))
        {
            return FoodFilter.Feast;
        }

        if (shared.m_foodEitr >= most)
        {
            return FoodFilter.Eitr;
        }

        if (Math.Abs(shared.m_food - shared.m_foodStamina) <= most / 5f)
        {
            return FoodFilter.Balanced;
        }

        return shared.m_food > shared.m_foodStamina ? FoodFilter.Health : FoodFilter.Stamina;
    }

    public static bool IsFood(ItemDrop.ItemData item) => item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable;

    /// <summary>A consumable with no health, stamina or eitr, a mead say, shows only without a filter.</summary>
    public static bool IsUnfilteredOnly(ItemDrop.ItemData item) =>
        IsFood(item) && item.m_shared.m_food + item.m_shared.m_foodStamina + item.m_shared.m_foodEitr <= 0f;

    /// <summary>Whether the recipe is made at this kind of food station.</summary>
    public static bool BelongsToStation(Recipe recipe, bool preparationStation) =>
        IsNamed(recipe.m_craftingStation, preparationStation ? "preptable" : "cauldron");

    /// <summary>A cauldron or a preparation table is a food station, by its name.</summary>
    public static bool IsFoodStation(out bool preparationStation)
    {
        CraftingStation station = Player.m_localPlayer?.GetCurrentCraftingStation();
        preparationStation = IsNamed(station, "preptable");
        return preparationStation || IsNamed(station, "cauldron");
    }

    private static bool IsNamed(CraftingStation station, string kind) =>
        station != null && station.name.Contains(kind, StringComparison.OrdinalIgnoreCase);

    // A button a filter, each a copy of the craft tab, named after its filter.
    private static FilterBar MakeBar(InventoryGui gui)
    {
        FilterBar bar = new FilterBar
        {
            Root = (RectTransform)new GameObject("FoodFilterBar", typeof(RectTransform)).transform,
            CraftTabTemplate = gui.m_tabCraft.GetComponent<Image>(),
            UpgradeTabTemplate = gui.m_tabUpgrade.GetComponent<Image>(),
        };
        bar.Root.SetParent(gui.m_recipeListRoot.parent);
        bar.Root.sizeDelta = new Vector2(300f, 30f);
        foreach (FoodFilter filter in Enum.GetValues<FoodFilter>().Where(f => f != FoodFilter.All))
        {
            Button button = UnityEngine.Object.Instantiate(gui.m_tabCraft, bar.Root);
            button.name = "Filter" + filter;
            // A filter shows an icon where the tab has its text.
            UnityEngine.Object.Destroy(button.transform.Find("Text").gameObject);
            new GameObject("Valheim Food Icon", typeof(RectTransform), typeof(Image)).transform.SetParent(button.transform);
            button.onClick.RemoveAllListeners();
            // One filter at a time: a click on the current one goes back to All.
            button.onClick.AddListener(() =>
            {
                bar.Current = bar.Current == filter ? FoodFilter.All : filter;
                Apply(gui, true);
            });
            bar.Buttons[filter] = button;
        }

        return bar;
    }
}
