/*
 * Checks the loading output, the settings written to sortingtweaks.valheim.cfg, and the sounds
 * that clicks and key presses play. The quiet options are on by default and are then switched off
 * through set actions.
 */
using System.IO;
using Xunit;

namespace Tests;

public class PluginTests
{
    [Fact]
    public void LoadsWithItsSettingsAndSaysWhichExtrasAreOff()
    {
        string folder = Host.NewFolder();
        string[] frames = Host.Run(folder);
        Assert.Contains("Loading [Sorting Tweaks 1.1.0]", frames[0]);
        Assert.DoesNotContain("is not installed", frames[0]);
        string config = File.ReadAllText(Host.ConfigFile(folder, "sortingtweaks.valheim.cfg"));
        Assert.Contains("[Crafting]\n\n## Play only the click sound when switching between the Craft and Upgrade tab", config);
        Assert.Contains("# Default value: True\nQuietTabSwitch = True", config);
        Assert.Contains("[Interface]\n\n## Clicking a button with the mouse plays the select sound", config);
        Assert.Contains("# Default value: True\nQuietMouseClick = True", config);

        // Each --without argument leaves that plug-in out, and the loading text then names the
        // extra that is off. The chest frame then has no Sort line.
        string[] alone = Host.Run(Host.NewFolder(), "--without=goldenrevolver.quick_stack_store",
            "--without=branchofyore.foodcategories", "open:chest");
        Assert.Contains("Quick Stack Store is not installed, per-container sort is off.", alone[0]);
        Assert.Contains("Food Categories is not installed, the food tweaks are off.", alone[0]);
        Assert.DoesNotContain("Sort:", alone[1]);
    }

    [Fact]
    public void TabSwitchPlaysOnlyTheTabsClick()
    {
        // frames[4] is the set action, so frames[5] repeats the Upgrade click with QuietTabSwitch
        // off, and the group change sound comes back.
        string[] frames = Host.Run(Host.NewFolder(), "open:cauldron", "click:TabUpgrade", "key:TabCraft",
            "set:Crafting.QuietTabSwitch=false", "click:TabUpgrade");
        // Opening the inventory changes the group outside the tab handlers, and keeps its sound.
        Assert.Equal("group change", Host.Line(frames[1], "sounds"));
        Assert.Equal("click", Host.Line(frames[2], "sounds"));
        Assert.Equal("select, click", Host.Line(frames[3], "sounds"));
        Assert.Equal("click, group change", Host.Line(frames[5], "sounds"));
    }

    [Fact]
    public void MouseClickPlaysNoSelectSound()
    {
        // A key press keeps the select sound in either setting. Only a mouse click with
        // QuietMouseClick on drops it.
        string[] frames = Host.Run(Host.NewFolder(), "open:chest", "click:TakeAll", "key:TakeAll",
            "set:Interface.QuietMouseClick=false", "click:TakeAll");
        Assert.Equal("click", Host.Line(frames[2], "sounds"));
        Assert.Equal("select, click", Host.Line(frames[3], "sounds"));
        Assert.Equal("select, click", Host.Line(frames[5], "sounds"));
    }
}
