/*
 * Tests sorting items by biome, both through a scripted chest session and by calling ItemBiomes.Of
 * on hand-built game data. The first test drives Host with command strings and reads the button
 * and item lines of two captured frames. The second test registers prefabs, recipes and a smelter
 * conversion on a fresh ObjectDB and ZNetScene. It then checks the biome number each crafted item
 * resolves to, and the log line that lists unresolved items.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using SortingTweaks;
using UnityEngine;
using Xunit;

namespace Tests;

public class ItemBiomesTests
{
    [Fact]
    public void ChestSortedByBiomeListsItsItemsBiomeByBiome()
    {
        // The five sort-by clicks step the button round to the biome mode asserted below, and the
        // last click flips the direction.
        string[] frames = Host.Run(Host.NewFolder(), "open:chest", "put:Wood:1", "put:StrangeShell:1", "put:SerpentMeat:1",
            "put:Kale:1", "put:FlametalOre:1", "put:Sap:1", "put:Barley:1", "put:Onion:1", "put:Sausages:1",
            "put:Entrails:1", "put:Copper:1", "put:Resin:1", "put:TrophyGreydwarf:1", "put:MixedJam:1",
            "put:Raspberry:1", "put:Flint:1", "put:TrophyDeer:1", "put:TrophyBoar:1", "put:Bronze:1", "put:Club:1",
            "put:YggdrasilPorridge:1", "click:sortingTweaksSortByButton", "click:sortingTweaksSortByButton",
            "click:sortingTweaksSortByButton", "click:sortingTweaksSortByButton", "click:sortingTweaksSortByButton",
            "click:sortingTweaksSortDirectionButton");
        string[] ascending =
        {
            "Boar trophy", "Deer trophy", "Flint", "Raspberries", "Mixed jam",
            "Greydwarf trophy", "Resin", "Bronze", "Copper",
            "Entrails", "Sausages", "Onion", "Barley", "Sap", "Yggdrasil porridge", "Flametal ore", "Kale",
            "Serpent meat", "Wood", "Club", "Strange shell",
        };
        // frames[27] and frames[28] are the two states compared, before and after the direction
        // click.
        Assert.Contains("\"Sort: Biome\"", Host.Line(frames[27], "buttons"));
        Assert.Equal(string.Join(", ", ascending.Select(i => i + " x1")), Host.Line(frames[27], "items"));
        // Desc flips the biome and the place in it, but items that tie keep their order.
        string[] descending =
        {
            "Club", "Strange shell", "Wood", "Serpent meat", "Kale", "Flametal ore", "Yggdrasil porridge", "Sap", "Barley",
            "Onion", "Sausages", "Entrails", "Bronze", "Copper", "Resin", "Greydwarf trophy",
            "Mixed jam", "Raspberries", "Flint", "Deer trophy", "Boar trophy",
        };
        Assert.Equal(string.Join(", ", descending.Select(i => i + " x1")), Host.Line(frames[28], "items"));
        // Splitting the joined frames on the message and skipping the first piece leaves one piece
        // per occurrence, so the unresolved-item message appears exactly once over the whole
        // session.
        Assert.Single(string.Join("", frames).Split("Items without a biome").Skip(1));
        // StrangeShell is the only item logged as unresolved, and it sorts after every other item
        // in the ascending list.
        Assert.Contains("[Info   :Sorting Tweaks] Items without a biome (1): StrangeShell\n", frames[27]);
    }

    [Fact]
    public void CraftedItemsTakeTheirBiomeFromTheirSources()
    {
        // Sorted once before the game data is loaded, Latest must still resolve once it is.
        ItemDrop early = new GameObject("Latest", typeof(ItemDrop)).GetComponent<ItemDrop>();
        // This item gets 9 here, before any ObjectDB exists, yet must give 3 at the later check
        // once recipes are added, so an early unknown result must not stick.
        Assert.Equal(9, ItemBiomes.Of(early.m_itemData));
        GameObject main = new GameObject("main", typeof(ObjectDB), typeof(ZNetScene));
        ObjectDB db = main.GetComponent<ObjectDB>();
        // Returns the existing prefab when the database has one, otherwise creates and registers
        // it, so each name maps to one shared ItemDrop.
        ItemDrop Item(string name)
        {
            GameObject prefab = db.GetItemPrefab(name) ?? new GameObject(name, typeof(ItemDrop));
            if (!db.m_items.Contains(prefab))
            {
                db.m_items.Add(prefab);
            }

            return prefab.GetComponent<ItemDrop>();
        }

        // Builds a recipe whose ingredients go through Item, so an ingredient and a product with
        // the same name are the same object.
        void Recipe(string item, bool anyOne, params string[] inputs) => db.m_recipes.Add(new Recipe
        {
            m_item = Item(item),
            m_resources = inputs.Select(i => new Piece.Requirement { m_resItem = Item(i) }).ToArray(),
            m_requireOnlyOneIngredient = anyOne,
        });

        Recipe("Latest", false, "Flint", "Obsidian", "Resin");
        Recipe("AnyOne", true, "Obsidian", "Resin");
        Recipe("TwoSources", false, "Obsidian");
        Smelter smelter = new GameObject("smelter", typeof(Smelter)).GetComponent<Smelter>();
        smelter.m_conversion.Add(new ItemConversion { m_from = Item("Resin"), m_to = Item("TwoSources") });
        // Adding the smelter to the scene's prefabs is what exposes its Resin to TwoSources
        // conversion as a second source.
        main.GetComponent<ZNetScene>().m_prefabs.Add(smelter.gameObject);
        Recipe("CycleA", false, "CycleB");
        Recipe("CycleB", false, "CycleA");
        // CycleB gets a second recipe from Guck, giving the CycleA/CycleB cycle a way out.
        Recipe("CycleB", false, "Guck");
        Recipe("LoopA", false, "LoopB");
        Recipe("LoopB", false, "LoopA");
        Recipe("WithWood", false, "Wood", "Flint");
        Recipe("WoodOnly", false, "Wood");
        Recipe("WithMystery", false, "Mystery", "Resin");

        StringWriter log = new StringWriter();
        // Console output goes into log so the assertion at the end can read the summary line.
        Console.SetOut(log);
        SortingTweaksPlugin.Log = new ManualLogSource("Sorting Tweaks");
        int Of(string name) => ItemBiomes.Of(Item(name).m_itemData);

        Assert.Equal(3, Of("Latest"));      // Mountain, the latest of Meadows, Mountain and Black Forest
        Assert.Equal(1, Of("AnyOne"));      // Black Forest, the earliest where one ingredient is enough
        Assert.Equal(1, Of("TwoSources"));  // the earlier of a Mountain recipe and a Black Forest smelter
        Assert.Equal(2, Of("CycleA"));      // the cycle gives nothing, the Swamp source decides
        Assert.Equal(2, Of("CycleB"));
        Assert.Equal(9, Of("LoopA"));       // a cycle alone stays unknown, and sorts with the found everywhere
        Assert.Equal(0, Of("WithWood"));    // wood decides only when nothing else has a biome
        Assert.Equal(9, Of("WoodOnly"));
        Assert.Equal(1, Of("WithMystery")); // an unknown ingredient is passed over
        // WoodOnly also resolves to 9 but is not in this list, while both members of the closed
        // loop and the ingredient with no recipe are.
        Assert.Contains("Items without a biome (3): LoopA, LoopB, Mystery", log.ToString());
    }
}
