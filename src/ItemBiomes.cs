using System;
using System.Collections.Generic;
using System.Linq;

namespace SortingTweaks;

// Which biome an item belongs to. Items known directly are listed here, every other item is resolved
// from the recipes and station conversions that produce it, by following its inputs back until a
// directly known item is reached. An item with several sources takes the earliest biome among them.
// Anything that stays unknown sorts with the items found everywhere.
internal static class ItemBiomes
{
  /// <summary>
  /// Biome numbers follow the order the sort should show them in, and the same numbers index the
  /// trophy table in TrophyBiomes. Unknown must stay above every real biome, since Resolve takes
  /// the minimum over sources and starts each answer at Unknown.
  /// </summary>
  internal const int Unknown = 99;
  const int Meadows = 0, BlackForest = 1, Swamp = 2, Mountain = 3;
  const int Plains = 4, Mistlands = 5, Ashlands = 6, DeepNorth = 7, Ocean = 8, Everywhere = 9;

  // The order in which the known items are listed here.
  static readonly Dictionary<string, int> order = new();
  // prefab -> biome of the directly known items.
  static readonly Dictionary<string, int> raw = BuildRaw();
  // item -> the sources it is produced from (a recipe or a smelter/cooking station).
  static readonly Dictionary<string, List<Source>> sources = new();
  /// <summary>
  /// item -&gt; biome, for both directly known and derived items. Unknown results are cached too,
  /// so each item is walked once.
  /// </summary>
  static readonly Dictionary<string, int> resolved = new();
  static bool built;

  static Dictionary<string, int> BuildRaw()
  {
    var map = new Dictionary<string, int>();
    Action<int, string[]> add = (biome, prefabs) =>
    {
      foreach (var p in prefabs)
      {
        // The first biome given for a prefab wins, so a later repeat such as YagluthDrop or
        // QueenDrop in AddResearched changes neither its biome nor its listed order.
        if (!map.ContainsKey(p))
        {
          map[p] = biome;
          // order.Count is read before the insert, so positions run 0, 1, 2 in listing order
          // across all biomes.
          order[p] = order.Count;
        }
      }
    };

    // Meadows.
    add(Meadows, new[] { "Flint", "Raspberry", "Mushroom", "Honey", "Dandelion", "QueenBee",
      "LeatherScraps", "DeerHide", "DeerMeat", "RawMeat", "NeckTail", "HardAntler",
      "Acorn", "BeechSeeds", "BirchSeeds" });
    // Black Forest.
    add(BlackForest, new[] { "Resin", "Blueberries", "Carrot", "CarrotSeeds", "Thistle",
      "CopperOre", "TinOre", "TrollHide", "BjornHide", "BjornPaw", "BjornMeat", "GreydwarfEye",
      "AncientSeed", "BoneFragments", "SurtlingCore", "MushroomYellow", "CryptKey",
      "FirCone", "PineCone" });
    // Swamp.
    add(Swamp, new[] { "Ooze", "Bloodbag", "Entrails", "Chain", "IronScrap", "Guck",
      "WitheredBone", "Turnip", "TurnipSeeds", "ElderBark", "Root", "Wishbone" });
    // Mountain.
    add(Mountain, new[] { "Obsidian", "FreezeGland", "WolfPelt", "WolfFang", "WolfMeat",
      "DragonTear", "DragonEgg", "SilverOre", "Crystal", "Onion", "OnionSeeds", "JuteRed" });
    // Plains.
    add(Plains, new[] { "Cloudberry", "Barley", "Flax", "BlackMetalScrap", "LoxMeat",
      "LoxPelt", "Needle", "Tar", "GoblinTotem", "YagluthDrop" });
    // Mistlands.
    add(Mistlands, new[] { "Carapace", "Mandible", "BugMeat", "Softtissue", "Sap",
      "YggdrasilWood", "BlackCore", "BlackMarble", "JuteBlue",
      "RoyalJelly", "MushroomJotunPuffs", "MushroomMagecap", "HareMeat",
      "ScaleHide", "Bilebag", "CopperScrap", "QueenDrop", "SeekerAspic", "DvergrKey" });
    // Ashlands.
    add(Ashlands, new[] { "FlametalOre", "FlametalOreNew", "AskHide", "AskBladder",
      "AsksvinMeat", "VoltureMeat", "VoltureEgg", "MorgenHeart", "MorgenSinew",
      "BoneMawSerpentMeat", "CelestialFeather", "FaderDrop", "Grausten", "Fiddleheadfern",
      "MushroomSmokePuff", "Vineberry", "AsksvinEgg" });
    // DeepNorth.
    add(DeepNorth, new[] { "MooseHide", "MooseMeat", "MooseSinew", "SealBlubber", "SealHide",
      "ElakingHairBundle", "FrostCore", "BarkaBranch", "MoleClaws", "NornThread",
      "MemorialCoal", "Ice", "KaleSeeds", "Kale", "OatSeeds", "PoteitrSeeds", "Poteitr",
      "Lingonberry" });
    // The fish of each biome, and the sea creatures.
    add(Meadows, new[] { "Fish1", "Fish2" });
    add(BlackForest, new[] { "Fish5" });
    add(Swamp, new[] { "Fish6" });
    add(Mountain, new[] { "Fish4_cave" });
    add(Plains, new[] { "Fish7" });
    add(Mistlands, new[] { "Fish9", "Fish12" });
    add(Ashlands, new[] { "Fish11" });
    add(DeepNorth, new[] { "Fish10" });
    add(Ocean, new[] { "SerpentMeat", "SerpentScale", "Chitin", "Fish3", "Fish8" });

    // Used in all biomes.
    add(Everywhere, new[] { "Wood", "Stone", "StoneRock", "Coal", "Egg", "ChickenEgg", "ChickenMeat",
      "Feathers", "FishingBait", "Thunderstone", "YmirRemains", "BarrelRings", "Tankard", "Coins",
      "AncientCoin", "Amber", "AmberPearl", "Ruby", "SilverNecklace" });

    // Runs after the main lists, so an item listed in both keeps its place from the main lists.
    AddResearched(add);
    return map;
  }

  // The position of the item when sorting: the biome times 10000, plus the trophy order within the
  // biome, or the listed order of the item offset by 100, or 9999 for an item not listed.
  internal static int SortKey(ItemDrop.ItemData item)
  {
    // An item without a drop prefab has no listed order and sorts last within its biome.
    var prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
    if (!TrophyBiomes.PositionOf(prefab, out var position))
      position = prefab != null && order.TryGetValue(prefab, out var o) ? o + 100 : 9999;
    // Of returns at most Everywhere (9), so keys stay below 100000 and the biome always dominates
    // the position.
    return Of(item) * 10000 + position;
  }

  internal static int Of(ItemDrop.ItemData item)
  {
    var name = item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
    if (name == null) return Everywhere;
    // Before the game data is loaded nothing is built, and an item only resolves through the lists
    // and the trophies.
    EnsureBuilt();
    if (!resolved.TryGetValue(name, out var biome))
      biome = Resolve(name, new HashSet<string>());
    return biome != Unknown ? biome : Everywhere;
  }

  // Built once, as soon as the game data is loaded.
  static void EnsureBuilt()
  {
    // Returns without setting built while the game data is missing, so a later call tries again.
    if (built || ObjectDB.instance == null || ZNetScene.instance == null || ObjectDB.instance.m_items.Count == 0) return;
    // Set first so the resolving in LogUnresolved cannot start a second build.
    built = true;
    // Answers cached before the game data was loaded knew no sources.
    resolved.Clear();

    foreach (var recipe in ObjectDB.instance.m_recipes)
    {
      if (recipe == null || !recipe.m_enabled || recipe.m_item == null || recipe.m_resources == null) continue;
      var inputs = recipe.m_resources
        .Where(r => r != null && r.m_resItem != null)
        .Select(r => r.m_resItem.gameObject.name)
        .ToArray();
      // Recipes that take any one ingredient are marked, and Resolve then takes the earliest biome
      // among their inputs.
      AddSource(recipe.m_item.gameObject.name, inputs, recipe.m_requireOnlyOneIngredient);
    }

    // Smelter, cooking station and fermenter conversions.
    foreach (var go in ZNetScene.instance.m_prefabs)
    {
      if (go == null) continue;
      var smelter = go.GetComponent<Smelter>();
      if (smelter != null && smelter.m_conversion != null)
        foreach (var c in smelter.m_conversion) AddConversion(c.m_from, c.m_to);
      var cooking = go.GetComponent<CookingStation>();
      if (cooking != null && cooking.m_conversion != null)
        foreach (var c in cooking.m_conversion) AddConversion(c.m_from, c.m_to);
      var fermenter = go.GetComponent<Fermenter>();
      if (fermenter != null && fermenter.m_conversion != null)
        foreach (var c in fermenter.m_conversion) AddConversion(c.m_from, c.m_to);
    }

    // Resolves every item now, which also fills the cache before the first sort.
    LogUnresolved();
  }

  static void AddConversion(ItemDrop from, ItemDrop to)
  {
    if (from != null && to != null) AddSource(to.gameObject.name, new[] { from.gameObject.name }, false);
  }

  static void AddSource(string item, string[] inputs, bool anyInput)
  {
    // A source without inputs would decide nothing and is dropped.
    if (inputs.Length == 0) return;
    if (!sources.TryGetValue(item, out var list)) sources[item] = list = new List<Source>();
    list.Add(new Source { Inputs = inputs, AnyInput = anyInput });
  }

  // A directly known item keeps its biome, any other item takes the earliest biome among its sources.
  static int Resolve(string name, HashSet<string> path)
  {
    if (resolved.TryGetValue(name, out var cached)) return cached;
    // Trophies are checked before the listed items, so a trophy also listed in raw takes its
    // trophy biome.
    var known = TrophyBiomes.Of(name);
    if (known == Unknown && !raw.TryGetValue(name, out known)) known = Unknown;
    if (known != Unknown) return resolved[name] = known;
    // path holds the items on the current chain. Meeting one again means a cycle, and that branch
    // gives Unknown.
    if (!path.Add(name)) return Unknown; // part of a cycle, and the other sources decide.

    var answer = Unknown;
    if (sources.TryGetValue(name, out var list))
      foreach (var source in list)
      {
        // Inputs still Unknown are ignored, so one unresolved ingredient does not hide the others.
        var biomes = source.Inputs.Select(input => Resolve(input, path)).Where(v => v != Unknown).ToList();
        if (biomes.Count == 0) continue;
        // Items used in all biomes only decide when no other input has a biome.
        if (biomes.Any(v => v != Everywhere)) biomes.RemoveAll(v => v == Everywhere);
        // A recipe that takes any one of its inputs takes the earliest of them, otherwise the latest
        // input decides.
        var b = source.AnyInput ? biomes.Min() : biomes.Max();
        // With several sources, the earliest one wins. For example, sources of biome 3 and biome 1
        // give 1.
        answer = Math.Min(answer, b);
      }

    path.Remove(name);
    // An item found inside a cycle may be cached as Unknown or as a partial answer that depends on
    // which item started the walk.
    return resolved[name] = answer;
  }

  static void LogUnresolved()
  {
    var unknown = new List<string>();
    foreach (var go in ObjectDB.instance.m_items)
      if (go != null && Resolve(go.gameObject.name, new HashSet<string>()) == Unknown)
        unknown.Add(go.gameObject.name);
    unknown.Sort(StringComparer.Ordinal);
    // The unresolved items are sorted ordinally so the log line is stable between runs.
    SortingTweaksPlugin.Log.LogInfo($"Items without a biome ({unknown.Count}): {string.Join(", ", unknown)}");
  }

  // Further directly known items.
  static void AddResearched(Action<int, string[]> add)
  {
    // Meadows.
    add(Meadows, new[] { "ArrowFire", "ArrowFlint", "Torch" });
    // Black Forest.
    add(BlackForest, new[] { "BronzeScrap", "Ectoplasm", "Pukeberries", "RoundLog" });
    // Swamp.
    add(Swamp, new[] { "ArrowIron", "ArrowPoison", "WrithanRoots" });
    // Mountain.
    add(Mountain, new[] { "ArrowFrost", "chest_hildir2",
      "Upgrader3Armor", "Upgrader3Weapon", "Upgrader4Armor", "Upgrader4Weapon",
      "WolfClaw", "WolfHairBundle" });
    // Plains.
    add(Plains, new[] { "chest_hildir3", "UndeadBjornRibcage", "YagluthDrop" });
    // Mistlands.
    add(Mistlands, new[] { "DvergrKeyFragment", "DvergrNeedle", "GiantBloodSack", "QueenDrop", "Wisp" });
    // Ashlands.
    add(Ashlands, new[] { "AsksvinCarrionNeck", "AsksvinCarrionPelvic", "AsksvinCarrionRibcage",
      "AsksvinCarrionSkull", "BellFragment", "Blackwood", "BonemawSerpentTooth", "CharcoalResin",
      "CharredBone", "CharredCogwheel", "Charredskull",
      "DyrnwynBladeFragment", "DyrnwynHiltFragment", "DyrnwynTipFragment",
      "GemstoneBlue", "GemstoneGreen", "GemstoneRed", "MoltenCore", "Pot_Shard_Green",
      "ProustitePowder", "SulfurStone", "VineberrySeeds" });
    // DeepNorth.
    add(DeepNorth, new[] { "BloodGoldKey", "CrownJewel", "FirConeFrost", "Frostwood",
      "FrozenKingDrop", "GlowWorm", "GoldOre", "Leatherstraps",
      "MoldArmorGoldChest", "MoldArmorGoldHelmet", "MoldArmorGoldLegs",
      "MoldArmorMageChest", "MoldArmorMageHelmet", "MoldArmorMageLegs",
      "MoldArmormediumChest", "MoldArmorMediumHelmet", "MoldArmorMediumLegs",
      "MoldAxe", "MoldBow", "MoldKeys", "MoldMace", "MoldSpear", "MoldSword",
      "OozeMork", "OrbFrostFire", "OrbThunderBlood", "Snowball",
      "Upgrader6Armor", "Upgrader6Weapon", "Upgrader7Armor", "Upgrader7Weapon" });
    // Everywhere.
    add(Everywhere, new[] { "ArmorDress10", "ArmorDress2", "ArmorDress3", "ArmorDress5",
      "ArmorDress6", "ArmorDress8", "ArmorDress9", "ArmorHarvester1", "ArmorHarvester2",
      "ArmorTunic10", "ArmorTunic2", "ArmorTunic3", "ArmorTunic5", "ArmorTunic6",
      "ArmorTunic8", "ArmorTunic9", "BlobVial", "CandleWick", "CuredSquirrelHamstring",
      "FireworksRocket_White", "FragrantBundle", "FreshSeaweed",
      "HelmetHat1", "HelmetHat10", "HelmetHat2", "HelmetHat3",
      "HelmetHat4", "HelmetHat5", "HelmetHat6", "HelmetHat7", "HelmetHat8", "HelmetHat9",
      "HelmetRootCrown", "HelmetStrawHat", "HelmetSweatBand",
      "Ironpit", "MeadTrollPheromones", "MushroomBzerker", "PowderedDragonEgg",
      "PungentPebbles", "ScytheHandle", "SpiceAshlands", "SpiceDeepNorth",
      "SpiceForests", "SpiceMistlands", "SpiceMountains", "SpiceOceans", "SpicePlains",
      "VineGreenSeeds" });
  }

  /// <summary>
  /// One way of producing an item: a recipe, or a single input to output conversion.
  /// </summary>
  sealed class Source
  {
    public string[] Inputs;
    public bool AnyInput; // true: any one of the inputs is enough.
  }
}
