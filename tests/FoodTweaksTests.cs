/*
 * Drives the host through cauldron, prep table and mead cauldron sessions and checks the filter
 * row and recipe rows printed in each frame. Each Host.Run call returns the loading output at
 * index 0 and then one frame per action, so frame n shows the state after the nth argument.
 * Selected filters print in brackets, and rows print as a number and a recipe name joined by " |
 * ".
 */
using System.IO;
using Xunit;

namespace Tests;

public class FoodTweaksTests
{
    /// <summary>
    /// The cauldron's full list with no filter chosen. Each row's number falls by 32 from the one
    /// before, and every other expected row list follows the same spacing.
    /// </summary>
    private const string Unfiltered = "0 Meat platter | -32 Stuffed mushroom | -64 Mushroom omelette | -96 Sausages"
        + " | -128 Queens jam | -160 Whole roast feast | -192 Mixed jam | -224 Torch";

    [Fact]
    public void CombinedFiltersListTheFoodWithBothValuesBestFirst()
    {
        // Eitr is picked alone, then Health joins it, then Stamina takes Health's place at sum[4].
        // The second Eitr and Stamina clicks deselect them one at a time, back to the full list.
        string[] sum = Host.Run(Host.NewFolder(), "open:cauldron", "click:FilterEitr", "click:FilterHealth",
            "click:FilterStamina", "click:FilterEitr", "click:FilterStamina");
        Assert.Equal(Unfiltered, Host.Line(sum[1], "rows"));
        Assert.Equal("0 Stuffed mushroom", Host.Line(sum[2], "rows"));
        Assert.StartsWith("[FilterHealth] FilterStamina [FilterEitr]", Host.Line(sum[3], "filters"));
        // Under the default combined score, Stuffed mushroom ranks ahead of Meat platter. With
        // Food.ComboScore=Max, the same Health and Eitr pair puts Meat platter first at max[4].
        Assert.Equal("0 Stuffed mushroom | -32 Meat platter", Host.Line(sum[3], "rows"));
        Assert.StartsWith("FilterHealth [FilterStamina] [FilterEitr]", Host.Line(sum[4], "filters"));
        Assert.Equal("0 Mushroom omelette | -32 Stuffed mushroom", Host.Line(sum[4], "rows"));
        Assert.Equal("0 Mushroom omelette | -32 Queens jam | -64 Mixed jam", Host.Line(sum[5], "rows"));
        Assert.Equal(Unfiltered, Host.Line(sum[6], "rows"));

        // The set action takes frame 1, so the open is max[2] and the clicks start at max[3].
        string[] max = Host.Run(Host.NewFolder(), "set:Food.ComboScore=Max", "open:cauldron", "click:FilterEitr",
            "click:FilterHealth", "click:FilterStamina", "click:FilterEitr", "click:FilterHealth");
        Assert.Equal("0 Meat platter | -32 Stuffed mushroom", Host.Line(max[4], "rows"));
        Assert.Equal("0 Stuffed mushroom | -32 Mushroom omelette", Host.Line(max[5], "rows"));
        // Health takes Stamina's place, and a single filter ranks by its own value.
        Assert.StartsWith("[FilterHealth] FilterStamina FilterEitr", Host.Line(max[7], "filters"));
        Assert.Equal("0 Meat platter | -32 Sausages", Host.Line(max[7], "rows"));
    }

    [Fact]
    public void BalancedAndFeastStandAloneAndASecondClickDeselects()
    {
        // At frames[3] Health and Eitr are both selected. Balanced then clears both, Eitr clears
        // Balanced, Feast clears Eitr, and the second Feast click leaves nothing selected.
        string[] frames = Host.Run(Host.NewFolder(), "open:cauldron", "click:FilterHealth", "click:FilterEitr",
            "click:FilterBalanced", "click:FilterEitr", "click:FilterFeast", "click:FilterFeast");
        Assert.StartsWith("[FilterHealth] FilterStamina [FilterEitr] FilterBalanced FilterFeast", Host.Line(frames[3], "filters"));
        Assert.StartsWith("FilterHealth FilterStamina FilterEitr [FilterBalanced] FilterFeast", Host.Line(frames[4], "filters"));
        Assert.StartsWith("FilterHealth FilterStamina [FilterEitr] FilterBalanced FilterFeast", Host.Line(frames[5], "filters"));
        Assert.StartsWith("FilterHealth FilterStamina FilterEitr FilterBalanced [FilterFeast]", Host.Line(frames[6], "filters"));
        Assert.Equal("0 Whole roast feast", Host.Line(frames[6], "rows"));
        Assert.StartsWith("FilterHealth FilterStamina FilterEitr FilterBalanced FilterFeast", Host.Line(frames[7], "filters"));
    }

    [Fact]
    public void EyeShowsTheRecipesThatCannotBeCraftedAndIsKept()
    {
        string folder = Host.NewFolder();
        // Selecting the Eye adds greyed rows that are not in the Unfiltered list. Balanced then
        // narrows the list to one greyed row.
        string[] frames = Host.Run(folder, "open:cauldron", "click:Sorting Tweaks Eye", "click:FilterBalanced");
        Assert.EndsWith("FilterFeast Sorting Tweaks Eye (slashed)", Host.Line(frames[1], "filters"));
        Assert.EndsWith("FilterFeast [Sorting Tweaks Eye] (open)", Host.Line(frames[2], "filters"));
        Assert.Contains("-32 Yggdrasil porridge (greyed)", Host.Line(frames[2], "rows"));
        Assert.Equal("0 Serpent stew (greyed)", Host.Line(frames[3], "rows"));
        Assert.Contains("ShowUncraftable = True", File.ReadAllText(Host.ConfigFile(folder, "sortingtweaks.valheim.cfg")));

        // A second run in the same folder reads the saved ShowUncraftable value, so the Eye starts
        // selected.
        string[] next = Host.Run(folder, "open:cauldron");
        Assert.EndsWith("[Sorting Tweaks Eye] (open)", Host.Line(next[1], "filters"));
        Assert.Contains("Serpent stew (greyed)", Host.Line(next[1], "rows"));
    }

    [Fact]
    public void MeadCauldronIsNoFoodStation()
    {
        // The first mead cauldron frame has no filters line at all. After the food stations have
        // shown the row, the line reads hidden.
        string[] frames = Host.Run(Host.NewFolder(), "open:meadcauldron", "open:cauldron", "open:preptable", "open:meadcauldron");
        Assert.Null(Host.Line(frames[1], "filters"));
        Assert.Equal("0 Torch | -32 Tasty mead base | -64 Minor healing mead base", Host.Line(frames[1], "rows"));
        Assert.Equal(Unfiltered, Host.Line(frames[2], "rows"));
        Assert.StartsWith("FilterHealth", Host.Line(frames[3], "filters"));
        Assert.Equal("0 Salad | -32 Boar jerky | -64 Torch", Host.Line(frames[3], "rows"));
        Assert.Equal("hidden", Host.Line(frames[4], "filters"));
        Assert.Equal("0 Torch | -32 Tasty mead base | -64 Minor healing mead base", Host.Line(frames[4], "rows"));
    }

    [Fact]
    public void ClosingTheInventoryHidesTheFilterRow()
    {
        string[] frames = Host.Run(Host.NewFolder(), "open:cauldron", "close", "open:cauldron");
        Assert.StartsWith("FilterHealth", Host.Line(frames[1], "filters"));
        Assert.Equal("hidden", Host.Line(frames[2], "filters"));
        Assert.StartsWith("FilterHealth", Host.Line(frames[3], "filters"));
    }
}
