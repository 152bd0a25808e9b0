/*
 * Drives the host through scripted commands and checks the frames it records: the labels and
 * places of the chest's sort buttons, the order of its items, and the settings file kept in the
 * run's folder. Host.Run returns one frame per command, frames[k] following the k-th command, and
 * Host.Line reads one named line of a frame. A second Run on the same folder loads the settings
 * the first one saved.
 */
using System.IO;
using Xunit;

namespace Tests;

public class ContainerSortTests
{
    /// <summary>
    /// By steps the column through Default, ID, Name, Weight, Type, Biome and back to Default;
    /// Direction toggles Asc and Desc and is ignored while the column is Default.
    /// </summary>
    private const string By = "click:sortingTweaksSortByButton";
    private const string Direction = "click:sortingTweaksSortDirectionButton";

    [Fact]
    public void ButtonsStepThroughTheColumnsAndSortAtOnce()
    {
        string folder = Host.NewFolder();
        string[] frames = Host.Run(folder, "open:chest", "put:Wood:60", "put:TrophyBoar:1", "put:Club:1", "put:Club:1:3",
            "put:Raspberry:5", "put:Bronze:3", Direction, By, By, Direction, By, Direction, By, By, By,
            "open:chest_other", "put:Wood:5", "put:Bronze:1", By);
        Assert.Equal("\"Take All\" at (0, 0) from corner (0, 0) size (104, 30)"
            + " | \"Sort: Default\" at (-80, -10) from corner (1, 1) size (104, 30)"
            + " | \"Asc\" at (-12, -10) from corner (1, 1) size (62, 30) (greyed)", Host.Line(frames[1], "buttons"));
        // The 60 wood fill two stacks, 50 and 10, and the quality 3 club shows as q3; the items
        // keep the order they were put in.
        string put = "Wood x50, Wood x10, Boar trophy x1, Club x1, Club x1 q3, Raspberries x5, Bronze x3";
        Assert.Equal(put, Host.Line(frames[7], "items"));
        // On Default the direction button is greyed out and ignored.
        Assert.Equal(Host.Line(frames[7], "buttons"), Host.Line(frames[8], "buttons"));
        Assert.Equal(put, Host.Line(frames[8], "items"));

        (string label, string direction, string items)[] steps =
        {
            ("ID", "Asc", "Bronze x3, Club x1 q3, Club x1, Raspberries x5, Boar trophy x1, Wood x50, Wood x10"),
            ("Name", "Asc", "Boar trophy x1, Bronze x3, Club x1 q3, Club x1, Raspberries x5, Wood x50, Wood x10"),
            ("Name", "Desc", "Wood x50, Wood x10, Raspberries x5, Club x1 q3, Club x1, Bronze x3, Boar trophy x1"),
            ("Weight", "Desc", "Bronze x3, Club x1 q3, Club x1, Boar trophy x1, Wood x50, Wood x10, Raspberries x5"),
            ("Weight", "Asc", "Raspberries x5, Club x1 q3, Club x1, Boar trophy x1, Wood x50, Wood x10, Bronze x3"),
            ("Type", "Asc", "Club x1 q3, Club x1, Bronze x3, Raspberries x5, Wood x50, Wood x10, Boar trophy x1"),
            ("Biome", "Asc", "Boar trophy x1, Raspberries x5, Bronze x3, Wood x50, Wood x10, Club x1 q3, Club x1"),
            ("Default", "Asc", "Club x1 q3, Club x1, Bronze x3, Raspberries x5, Wood x50, Wood x10, Boar trophy x1"),
        };
        for (int i = 0; i < steps.Length; i++)
        {
            string frame = frames[9 + i];
            Assert.Contains($"\"Sort: {steps[i].label}\"", Host.Line(frame, "buttons"));
            Assert.Contains($"\"{steps[i].direction}\" at", Host.Line(frame, "buttons"));
            Assert.Equal(steps[i].items, Host.Line(frame, "items"));
        }

        // In a chest held by another player the setting is kept, but nothing is sorted.
        Assert.Contains("\"Sort: ID\"", Host.Line(frames[20], "buttons"));
        Assert.Equal("Wood x5, Bronze x1", Host.Line(frames[20], "items"));
        // The two tab-separated values after the key are the column and the direction: 1 and 1
        // here for ID and Asc, while the next test writes 2 and 0 for Name and Desc.
        Assert.Equal("Midgard|200|5|30\t1\t1\n", File.ReadAllText(Host.ConfigFile(folder, "sortingtweaks.valheim.containers.txt")));
    }

    [Fact]
    public void EachChestKeepsItsSettingForTheNextRunAndForQuickStackStoresSort()
    {
        string folder = Host.NewFolder();
        Host.Run(folder, "open:chest", By, By, Direction);
        string file = Host.ConfigFile(folder, "sortingtweaks.valheim.containers.txt");
        Assert.Equal("Midgard|100|5|-52\t2\t0\n", File.ReadAllText(file));
        // A malformed line is skipped, and the lines after it still load.
        File.WriteAllText(file, "Midgard|1|2|3\tX\t1\nbroken\n" + File.ReadAllText(file));

        string[] frames = Host.Run(folder, "open:chest", "put:Wood:5", "put:Bronze:1", "put:Raspberry:2", "sort",
            "open:chest_other", "put:Wood:5", "put:Bronze:1", "sort");
        Assert.Contains("\"Sort: Name\"", Host.Line(frames[1], "buttons"));
        Assert.Contains("\"Desc\" at", Host.Line(frames[1], "buttons"));
        Assert.Equal("Wood x5, Raspberries x2, Bronze x1", Host.Line(frames[5], "items"));
        Assert.Contains("\"Sort: Default\"", Host.Line(frames[6], "buttons"));
        // The other chest is on Default, so the sort command leaves the order to the sort module,
        // which puts Bronze before Wood here.
        Assert.Equal("Bronze x1, Wood x5", Host.Line(frames[9], "items"));
    }

    [Fact]
    public void OffsetsMoveTheButtonsAtOnce()
    {
        string[] frames = Host.Run(Host.NewFolder(), "open:chest", "set:ContainerSort.ButtonOffsetX=-30",
            "set:ContainerSort.ButtonOffsetY=-40");
        // X moves both buttons together: the direction button goes from -12 to -30, and the sort
        // button stays 68 to its left, at -80 - 18 = -98.
        Assert.Contains("\"Sort: Default\" at (-98, -10)", Host.Line(frames[2], "buttons"));
        Assert.Contains("\"Asc\" at (-30, -10)", Host.Line(frames[2], "buttons"));
        // Setting Y afterwards moves both from -10 to -40 and keeps the X offset.
        Assert.Contains("\"Sort: Default\" at (-98, -40)", Host.Line(frames[3], "buttons"));
        Assert.Contains("\"Asc\" at (-30, -40)", Host.Line(frames[3], "buttons"));
    }
}
