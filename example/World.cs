/*
 * Builds a fixed game world for the host, all in the constructor: item prefabs with shown names,
 * crafting stations with recipes, a smelter, cooking station and fermenter with conversions, two
 * chests, a player holding starting stacks, and the inventory gui. Each item is registered under
 * its GameObject name, and Prefab looks items up by that name. So every Item or Food call must
 * come before any Recipe, Convert or NewItem that names it. Program builds one World after the
 * plug-ins load, then uses Places for open actions and NewItem for put actions.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;

namespace Example;

/// <summary>
/// The small world the host plays in: item prefabs with their shown names, recipes at a few stations, a
/// smelter, a cooking station and a fermenter, two chests, three food stations and the player.
/// </summary>
internal sealed class World
{
    /// <summary>
    /// Both come from the one _GameMain object built in the constructor: db holds the items and
    /// recipes, and scene holds the items and stations as prefabs.
    /// </summary>
    private readonly ObjectDB db;
    private readonly ZNetScene scene;

    internal World()
    {
        GameObject main = new GameObject("_GameMain", typeof(ZNet), typeof(ZNetScene), typeof(ObjectDB));
        main.GetComponent<ZNet>().m_worldName = "Midgard";
        db = main.GetComponent<ObjectDB>();
        scene = main.GetComponent<ZNetScene>();

        // The arguments are prefab name, shown name, type, weight and largest stack. The prefab
        // name also becomes the lower-cased $item_ key, so Raspberry is listed as $item_raspberry
        // and shown as Raspberries.
        Item("Wood", "Wood", ItemType.Material, 2f, 50);
        Item("Stone", "Stone", ItemType.Material, 2f, 50);
        Item("Coal", "Coal", ItemType.Material, 2f, 50);
        Item("Flint", "Flint", ItemType.Material, 1f, 50);
        Item("Raspberry", "Raspberries", ItemType.Material, 0.1f, 50);
        Item("Honey", "Honey", ItemType.Material, 0.2f, 50);
        Item("RawMeat", "Boar meat", ItemType.Material, 1f, 20);
        Item("DeerHide", "Deer hide", ItemType.Material, 1f, 50);
        Item("LeatherScraps", "Leather scraps", ItemType.Material, 0.5f, 50);
        Item("TrophyBoar", "Boar trophy", ItemType.Trophy, 2f, 20);
        Item("TrophyDeer", "Deer trophy", ItemType.Trophy, 2f, 20);
        Item("Resin", "Resin", ItemType.Material, 0.3f, 50);
        Item("Blueberries", "Blueberries", ItemType.Material, 0.1f, 50);
        Item("Thistle", "Thistle", ItemType.Material, 0.1f, 50);
        Item("Carrot", "Carrot", ItemType.Material, 0.3f, 50);
        Item("CopperOre", "Copper ore", ItemType.Material, 10f, 30);
        Item("TinOre", "Tin ore", ItemType.Material, 10f, 30);
        Item("TrophyGreydwarf", "Greydwarf trophy", ItemType.Trophy, 1f, 20);
        Item("Entrails", "Entrails", ItemType.Material, 0.1f, 50);
        Item("Turnip", "Turnip", ItemType.Material, 0.3f, 50);
        Item("Guck", "Guck", ItemType.Material, 1f, 50);
        Item("TrophyDraugr", "Draugr trophy", ItemType.Trophy, 1f, 20);
        Item("Onion", "Onion", ItemType.Material, 0.3f, 50);
        Item("WolfPelt", "Wolf pelt", ItemType.Material, 1f, 50);
        Item("Obsidian", "Obsidian", ItemType.Material, 2f, 50);
        Item("Barley", "Barley", ItemType.Material, 0.5f, 50);
        Item("LoxMeat", "Lox meat", ItemType.Material, 1f, 20);
        Item("Cloudberry", "Cloudberries", ItemType.Material, 0.1f, 50);
        Item("Sap", "Sap", ItemType.Material, 0.5f, 50);
        Item("MushroomJotunPuffs", "Jotun puffs", ItemType.Material, 0.1f, 50);
        Item("CopperScrap", "Copper scrap", ItemType.Material, 5f, 30);
        Item("TrophyTick", "Tick trophy", ItemType.Trophy, 1f, 20);
        Item("FlametalOre", "Flametal ore", ItemType.Material, 12f, 30);
        Item("Kale", "Kale", ItemType.Material, 0.3f, 50);
        Item("SerpentMeat", "Serpent meat", ItemType.Material, 10f, 20);
        Item("StrangeShell", "Strange shell", ItemType.Misc, 0.5f, 20);
        Item("Copper", "Copper", ItemType.Material, 10f, 30);
        Item("Tin", "Tin", ItemType.Material, 10f, 30);
        Item("Bronze", "Bronze", ItemType.Material, 10f, 30);
        Item("Club", "Club", ItemType.OneHandedWeapon, 2f, 1);
        Item("Torch", "Torch", ItemType.Torch, 1f, 1);
        Item("MeadBaseTasty", "Tasty mead base", ItemType.Material, 1f, 10);
        Item("MeadBaseHealthMinor", "Minor healing mead base", ItemType.Material, 1f, 10);
        Item("MeadTasty", "Tasty mead", ItemType.Consumable, 1f, 10);
        // Health, stamina and eitr feed the Food Categories filter. Traced through
        // Plugin.Classify: SerpentStew at 45 and 40 is Balanced, as 5 is within a fifth of 45.
        // QueensJam at 14 and 40 is Stamina, as 26 exceeds 8. StuffedMushroom is Eitr, as 70 is at
        // least 30. FeastMeadows is Feast through its $item_feastmeadows key.
        Food("CookedMeat", "Cooked boar meat", 30f, 10f, 0f);
        Food("YggdrasilPorridge", "Yggdrasil porridge", 40f, 0f, 60f);
        Food("MeatPlatter", "Meat platter", 75f, 0f, 20f);
        Food("StuffedMushroom", "Stuffed mushroom", 30f, 20f, 70f);
        Food("MushroomOmelette", "Mushroom omelette", 0f, 50f, 45f);
        Food("Sausages", "Sausages", 55f, 18f, 0f);
        Food("QueensJam", "Queens jam", 14f, 40f, 0f);
        Food("SerpentStew", "Serpent stew", 45f, 40f, 0f);
        Food("FeastMeadows", "Whole roast feast", 35f, 35f, 0f);
        Food("MixedJam", "Mixed jam", 20f, 30f, 0f);
        Food("Salad", "Salad", 26f, 80f, 0f);
        Food("BoarJerky", "Boar jerky", 30f, 30f, 0f);

        // The filter bar picks stations by a case-blind substring of their name. So meadcauldron,
        // which contains cauldron, also counts as a cauldron that is not a preparation table,
        // while workbench and forge count as neither.
        CraftingStation cauldron = Station<CraftingStation>("cauldron");
        CraftingStation preptable = Station<CraftingStation>("preptable");
        CraftingStation meadcauldron = Station<CraftingStation>("meadcauldron");
        CraftingStation workbench = Station<CraftingStation>("workbench");
        CraftingStation forge = Station<CraftingStation>("forge");
        // With a null station, BelongsToStation never matches Torch, so at a food station it shows
        // only while the filter is All.
        Recipe(null, "Torch", "Wood", "Resin");
        Recipe(workbench, "Club", "Wood");
        Recipe(forge, "Bronze", "Copper", "Tin");
        Recipe(cauldron, "YggdrasilPorridge", "Sap", "Barley");
        Recipe(cauldron, "MeatPlatter", "RawMeat", "Sap");
        Recipe(cauldron, "StuffedMushroom", "MushroomJotunPuffs", "Turnip");
        Recipe(cauldron, "MushroomOmelette", "MushroomJotunPuffs", "Carrot");
        Recipe(cauldron, "Sausages", "Entrails", "RawMeat", "Thistle");
        Recipe(cauldron, "QueensJam", "Raspberry", "Blueberries");
        Recipe(cauldron, "SerpentStew", "SerpentMeat", "Carrot");
        Recipe(cauldron, "FeastMeadows", "RawMeat", "Raspberry", "Honey");
        Recipe(cauldron, "MixedJam", "Raspberry", "Cloudberry").m_requireOnlyOneIngredient = true;
        Recipe(preptable, "Salad", "Blueberries", "Thistle");
        Recipe(preptable, "BoarJerky", "RawMeat", "Honey");
        Recipe(meadcauldron, "MeadBaseTasty", "Honey", "Raspberry");
        Recipe(meadcauldron, "MeadBaseHealthMinor", "Honey", "Blueberries", "Resin");
        // Convert reads pairs, so these six names give the smelter three conversions: CopperOre to
        // Copper, CopperScrap to Copper, and TinOre to Tin.
        Convert(Station<Smelter>("smelter").m_conversion, "CopperOre", "Copper", "CopperScrap", "Copper", "TinOre", "Tin");
        Convert(Station<CookingStation>("cookingstation").m_conversion, "RawMeat", "CookedMeat");
        Convert(Station<Fermenter>("fermenter").m_conversion, "MeadBaseTasty", "MeadTasty");

        // The first chest's owner is 1, the player ID set below; the second's is 2. Chests hold a
        // Container but no CraftingStation, and food stations the reverse. So in Program, opening
        // a chest sets a null crafting station, and opening a station finds no container.
        Places["chest"] = Chest("chest", new Vector3(10.04f, 0.5f, -5.25f), 1);
        Places["chest_other"] = Chest("chest_other", new Vector3(20f, 0.5f, 3f), 2);
        Places["cauldron"] = cauldron.gameObject;
        Places["preptable"] = preptable.gameObject;
        Places["meadcauldron"] = meadcauldron.gameObject;

        // The player holds the ingredients of some recipes only.
        Player player = new GameObject("Player", typeof(Player)).GetComponent<Player>();
        player.m_playerID = 1;
        foreach (string prefab in new[] { "Wood", "Resin", "Raspberry", "Blueberries", "Honey", "Entrails", "RawMeat",
            "Thistle", "Carrot", "Turnip", "Sap", "MushroomJotunPuffs" })
        {
            // This gives twelve stacks of five at quality 1. No SerpentMeat, Cloudberry, Barley,
            // Copper or Tin is given, so the recipes needing them lack an ingredient.
            player.GetInventory().AddItem(NewItem(prefab, 5, 1));
        }

        new GameObject("InventoryGui", typeof(RectTransform), typeof(InventoryGui));
    }

    /// <summary>The chests and the food stations that `open:` reaches, by name.</summary>
    internal Dictionary<string, GameObject> Places { get; } = new Dictionary<string, GameObject>();

    /// <summary>
    /// Takes the named prefab's item data and sets stack and quality on the result. NewItem does
    /// not check the stack against the prefab's largest stack, so put:Wood:60 asks for a stack of
    /// 60.
    /// </summary>
    internal ItemDrop.ItemData NewItem(string prefab, int stack, int quality)
    {
        ItemDrop.ItemData item = Prefab(prefab).m_itemData.Clone();
        item.m_stack = stack;
        item.m_quality = quality;
        return item;
    }

    private ItemDrop Item(string prefab, string shown, ItemType type, float weight, int stack)
    {
        ItemDrop item = new GameObject(prefab, typeof(ItemDrop)).GetComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData shared = item.m_itemData.m_shared;
        shared.m_name = "$item_" + prefab.ToLowerInvariant();
        shared.m_itemType = type;
        shared.m_weight = weight;
        shared.m_maxStackSize = stack;
        // The word is added without the leading $: for example, $item_honey registers item_honey
        // with the text Honey. Program.Show passes m_name to Localize when it lists a container's
        // items.
        Localization.instance.AddWord(shared.m_name.Substring(1), shown);
        db.m_items.Add(item.gameObject);
        scene.m_prefabs.Add(item.gameObject);
        return item;
    }

    private void Food(string prefab, string shown, float health, float stamina, float eitr)
    {
        // Every food is a consumable weighing 0.5 and stacking to 10. Its values are set on the
        // shared data that Item has already registered.
        ItemDrop.ItemData.SharedData shared = Item(prefab, shown, ItemType.Consumable, 0.5f, 10).m_itemData.m_shared;
        shared.m_food = health;
        shared.m_foodStamina = stamina;
        shared.m_foodEitr = eitr;
    }

    private ItemDrop Prefab(string name) => db.GetItemPrefab(name).GetComponent<ItemDrop>();

    /// <summary>
    /// Makes a bare object, named after the station and holding only a T, and adds it to scene's
    /// prefabs but not to db.
    /// </summary>
    private T Station<T>(string name) where T : Component
    {
        GameObject station = new GameObject(name, typeof(T));
        scene.m_prefabs.Add(station);
        return station.GetComponent<T>();
    }

    /// <summary>
    /// Each ingredient becomes a Requirement with only its item set. The recipe is returned so that
    /// a caller can set more on it, as MixedJam's does.
    /// </summary>
    private Recipe Recipe(CraftingStation station, string item, params string[] ingredients)
    {
        Recipe recipe = new Recipe
        {
            name = "Recipe_" + item,
            m_item = Prefab(item),
            m_craftingStation = station,
            m_resources = ingredients.Select(i => new Piece.Requirement { m_resItem = Prefab(i) }).ToArray(),
        };
        db.m_recipes.Add(recipe);
        return recipe;
    }

    // The pairs are from, to, from, to...
    private void Convert(List<ItemConversion> conversions, params string[] pairs)
    {
        // Steps two names at a time, so pairs needs an even length; with an odd one, pairs[i + 1]
        // is out of range for the last name.
        for (int i = 0; i < pairs.Length; i += 2)
        {
            conversions.Add(new ItemConversion { m_from = Prefab(pairs[i]), m_to = Prefab(pairs[i + 1]) });
        }
    }

    /// <summary>
    /// Uses neither db nor scene. The chest is placed and given an owner but registered nowhere;
    /// only Places keeps it.
    /// </summary>
    private static GameObject Chest(string name, Vector3 position, long owner)
    {
        GameObject chest = new GameObject(name, typeof(Container));
        chest.transform.position = position;
        chest.GetComponent<Container>().m_owner = owner;
        return chest;
    }
}
