using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;

namespace SortingTweaks;

// Little tweaks of the inventory and the crafting menu:
//   - the Craft/Upgrade tab switch plays a single sound,
//   - mouse clicks on buttons play no extra select sound,
//   - with Quick Stack Store installed, per-container sorting,
//   - with Food Categories installed, the food tweaks.
[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
[BepInDependency(QuickStackStoreGuid, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(FoodCategoriesGuid, BepInDependency.DependencyFlags.SoftDependency)]
public class SortingTweaksPlugin : BaseUnityPlugin
{
  public const string PluginGuid = "sortingtweaks.valheim";
  public const string PluginName = "Sorting Tweaks";
  public const string PluginVersion = "1.1.0";

  internal const string QuickStackStoreGuid = "goldenrevolver.quick_stack_store";
  internal const string FoodCategoriesGuid = "branchofyore.foodcategories";

  internal static BepInEx.Logging.ManualLogSource Log;

  void Awake()
  {
    Log = Logger;
    var harmony = new Harmony(PluginGuid);

    TabSound.Init(this, harmony);

    // The soft dependencies only set the load order. These checks decide whether the extras are
    // patched at all.
    if (Chainloader.PluginInfos.ContainsKey(QuickStackStoreGuid))
      ContainerSort.Init(this, harmony);
    else
      Logger.LogInfo("Quick Stack Store is not installed, per-container sort is off.");

    if (Chainloader.PluginInfos.ContainsKey(FoodCategoriesGuid))
      FoodTweaks.Init(this, harmony);
    else
      Logger.LogInfo("Food Categories is not installed, the food tweaks are off.");
  }
}

// Tab switch sound: the Craft and Upgrade tabs share one sound. The game plays a click on the tab
// and another one through SetActiveGroup for the new group, the latter is muted within the tab
// handler.
static class TabSound
{
  static ConfigEntry<bool> quietTabSwitch;
  static ConfigEntry<bool> quietMouseClick;
  /// <summary>
  /// True only while a tab press handler runs, so SetActiveGroup is muted just for tab switches and
  /// not when it is called from elsewhere.
  /// </summary>
  static bool inTabHandler;

  internal static void Init(BaseUnityPlugin plugin, Harmony harmony)
  {
    quietTabSwitch = plugin.Config.Bind("Crafting", "QuietTabSwitch", true,
      "Play only the click sound when switching between the Craft and Upgrade tab, not the extra group change sound right after it.");
    quietMouseClick = plugin.Config.Bind("Interface", "QuietMouseClick", true,
      "Clicking a button with the mouse plays the select sound on press and the click sound on release. At a high frame rate both are audible as a double click, so skip the select sound for mouse clicks.");

    // If the method is not found, the mouse click tweak is skipped without a warning.
    var select = AccessTools.Method(typeof(ButtonSfx), "OnSelect");
    if (select != null)
      harmony.Patch(select, prefix: new HarmonyMethod(typeof(TabSound), nameof(SkipMouseSelect)));

    var setGroup = AccessTools.Method(typeof(InventoryGui), "SetActiveGroup", new[] { typeof(int), typeof(bool) });
    var tabCraft = AccessTools.Method(typeof(InventoryGui), "OnTabCraftPressed");
    var tabUpgrade = AccessTools.Method(typeof(InventoryGui), "OnTabUpgradePressed");
    if (setGroup == null || tabCraft == null || tabUpgrade == null)
    {
      SortingTweaksPlugin.Log.LogWarning("Tab switch methods not found (incompatible Valheim version?), the tab sound tweak is off.");
      return;
    }

    var enter = new HarmonyMethod(typeof(TabSound), nameof(EnterTabHandler));
    var leave = new HarmonyMethod(typeof(TabSound), nameof(LeaveTabHandler));
    // The finalizer runs even when the handler throws, so the flag cannot stay set and mute later
    // group changes.
    harmony.Patch(tabCraft, prefix: enter, finalizer: leave);
    harmony.Patch(tabUpgrade, prefix: enter, finalizer: leave);
    // The prefix changes the playSound argument before the original reads it. Its parameter name
    // must match the original's for Harmony to bind it.
    harmony.Patch(setGroup, prefix: new HarmonyMethod(typeof(TabSound), nameof(MuteGroupSound)));
  }

  // Skips the select sound of a button when the selection comes from the mouse.
  static bool SkipMouseSelect(UnityEngine.EventSystems.BaseEventData eventData) =>
    !quietMouseClick.Value || !(eventData is UnityEngine.EventSystems.PointerEventData);

  static void EnterTabHandler() => inTabHandler = true;
  static void LeaveTabHandler() => inTabHandler = false;
  /// <summary>
  /// The setting is read on every call, so changing it applies without a restart.
  /// </summary>
  static void MuteGroupSound(ref bool playSound)
  {
    if (inTabHandler && quietTabSwitch.Value)
      playSound = false;
  }
}

// Which biome a trophy belongs to, and its position among the trophies of that biome.
internal static class TrophyBiomes
{
  /// <summary>
  /// ItemBiomes.Resolve compares this with its own Unknown, so the two are one value.
  /// </summary>
  internal const int Unknown = ItemBiomes.Unknown;
  // Meadows, Black Forest, Swamp, Mountain, Plains, Mistlands, Ashlands, DeepNorth, Sea.
  static readonly string[][] biomes =
  {
    new[] { "TrophyBoar", "TrophyDeer", "TrophyNeck", "TrophyEikthyr" },                         // Meadows
    new[] { "TrophyGreydwarf", "TrophyGreydwarfBrute", "TrophyGreydwarfShaman", "TrophySkeletonPoison", "TrophySkeleton", "TrophyGhost", "TrophyFrostTroll", "TrophyBjorn", "TrophySkeletonHildir", "TrophyTheElder" },        // Black Forest
    new[] { "TrophyAbomination", "TrophyBlob", "TrophyDraugr", "TrophyDraugrElite", "TrophyLeech", "TrophySurtling", "TrophyWraith", "TrophyKvastur", "TrophyWrithan", "TrophyBonemass" },                                     // Swamp
    new[] { "TrophyCultist", "TrophyHatchling", "TrophyFenring", "TrophyBlob_Frost", "TrophySGolem", "TrophyUlv", "TrophyWolf", "TrophyCultist_Hildir", "TrophyDragonQueen" },                            // Mountain
    new[] { "TrophyDeathsquito", "TrophyGoblin", "TrophyGoblinBrute", "TrophyGoblinShaman", "TrophyGrowth", "TrophyLox", "TrophyBjornUndead", "TrophyGoblinBruteBrosShaman", "TrophyGoblinBruteBrosBrute", "TrophyGoblinKing" },  // Plains
    new[] { "TrophyDvergr", "TrophyHare", "TrophyGjall", "TrophySeeker", "TrophySeekerBrute", "TrophyTick", "TrophySeekerQueen" },                                                                               // Mistlands
    new[] { "TrophyAsksvin", "TrophyBonemawSerpent", "TrophyFallenValkyrie", "TrophyCharredArcher", "TrophyMorgen", "TrophyVolture", "TrophyCharredMage", "TrophyCharredMelee", "TrophyBlob_Lava", "TrophyFader" },       // Ashlands
    new[] { "TrophyBarka", "TrophyElaking", "TrophyMole", "TrophyJotunWitch", "TrophyJotunWarrior", "TrophyMoose", "TrophyBlob_Morkhalla", "TrophySeal" },                                                          // DeepNorth
    new[] { "TrophySerpent" },                                                                                                                                                                                 // Sea
  };

  /// <summary>
  /// Holds each trophy's index within its biome list. Build fills it, so it must be declared before
  /// byPrefab, which static initialization order respects.
  /// </summary>
  static readonly Dictionary<string, int> positions = new Dictionary<string, int>();
  static readonly Dictionary<string, int> byPrefab = Build();

  static Dictionary<string, int> Build()
  {
    var map = new Dictionary<string, int>();
    for (int b = 0; b < biomes.Length; b++)
      for (int i = 0; i < biomes[b].Length; i++)
      {
        // The outer index b is the biome number and has to follow the ItemBiomes constants, with
        // the Sea row at 8 matching Ocean.
        map[biomes[b][i]] = b;
        positions[biomes[b][i]] = i;
      }
    return map;
  }

  internal static bool PositionOf(string prefab, out int position)
  {
    position = 0;
    return prefab != null && positions.TryGetValue(prefab, out position);
  }

  internal static int Of(string prefab) =>
    prefab != null && byPrefab.TryGetValue(prefab, out var b) ? b : Unknown;
}

// Sort modes.
internal enum SortBy { Default = 0, Id = 1, Name = 2, Weight = 4, Type = 5, Biome = 6 }

internal enum ComboScore { Sum, Max }

internal struct SortSetting
{
  public SortBy By;
  public bool Ascending;
}
