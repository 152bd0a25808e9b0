using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using FoodCategories;
using QuickStackStore;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Example;

/// <summary>
/// The host: plays BepInEx and the game around the plug-ins. It loads the plug-ins found beside it, builds
/// the world, then carries out the actions given, one frame each, and prints after each what the player
/// would see and hear.
/// </summary>
internal static class Program
{
    private const string WithoutOption = "--without=";
    private const string QuickStackStoreGuid = "goldenrevolver.quick_stack_store";

    private static World world;
    private static Container open;

    private static void Main(string[] args)
    {
        Paths.ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
        string[] without = args.Where(a => a.StartsWith(WithoutOption)).Select(a => a[WithoutOption.Length..]).ToArray();
        // The plug-ins load before any game code runs, as in the game, so that no caller is compiled with
        // an inlined copy of a method that they patch.
        Chainloader.Load(PluginTypes(without));
        world = new World();
        MethodInfo update = typeof(InventoryGui).GetMethod("Update", BindingFlags.Instance | BindingFlags.NonPublic);
        foreach (string action in args.Where(a => !a.StartsWith("--")))
        {
            Console.WriteLine("> " + action);
            Act(action.Split(':'));
            update.Invoke(InventoryGui.instance, null);
            Show();
        }
    }

    /// <summary>
    /// The types with a BepInPlugin attribute in the assemblies beside the host, as BepInEx finds plug-ins,
    /// with those that another one depends on first, as BepInEx orders them.
    /// </summary>
    private static List<Type> PluginTypes(string[] without)
    {
        List<Type> plugins = new List<Type>();
        foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
        {
            try
            {
                plugins.AddRange(Assembly.LoadFrom(file).GetTypes()
                    .Where(t => t.GetCustomAttribute<BepInPlugin>() is BepInPlugin p && !without.Contains(p.GUID)));
            }
            catch (ReflectionTypeLoadException)
            {
                // An assembly whose types cannot all be read holds no plug-in of ours.
            }
        }

        HashSet<string> needed = plugins.SelectMany(t => t.GetCustomAttributes<BepInDependency>())
            .Select(d => d.DependencyGUID).ToHashSet();
        return plugins.OrderBy(t => needed.Contains(t.GetCustomAttribute<BepInPlugin>().GUID) ? 0 : 1).ToList();
    }

    private static void Act(string[] action)
    {
        switch (action[0])
        {
            case "open":
                GameObject place = world.Places[action[1]];
                open = place.GetComponent<Container>();
                Player.m_localPlayer.SetCraftingStation(place.GetComponent<CraftingStation>());
                InventoryGui.instance.Show(open);
                break;
            case "close":
                open = null;
                InventoryGui.instance.Hide();
                break;
            case "put":
                open.GetInventory().AddItem(world.NewItem(action[1], int.Parse(action[2]), action.Length > 3 ? int.Parse(action[3]) : 1));
                break;
            case "click":
            case "key":
                Press(action[1], action[0] == "click");
                break;
            case "sort":
                // Quick Stack Store's sort key sorts the open container, when the mod is there.
                if (Chainloader.PluginInfos.ContainsKey(QuickStackStoreGuid))
                {
                    SortModule.SortContainer(open);
                }

                break;
            case "set":
                Set(action[1]);
                break;
            default:
                Console.WriteLine("unknown action: " + string.Join(":", action));
                break;
        }
    }

    /// <summary>
    /// The mouse selects the button with a pointer event, then clicks it; the keyboard or gamepad selects it
    /// with a plain event, then submits it. A greyed out button cannot be selected.
    /// </summary>
    private static void Press(string name, bool mouse)
    {
        GameObject target = Tree(InventoryGui.instance.transform).Select(t => t.gameObject)
            .FirstOrDefault(g => g.name == name && g.activeInHierarchy && g.GetComponent<Button>() != null);
        if (target == null)
        {
            Console.WriteLine("no button " + name);
            return;
        }

        PointerEventData pointer = new PointerEventData();
        BaseEventData data = mouse ? pointer : new BaseEventData();
        if (target.GetComponent<Button>().interactable)
        {
            foreach (ISelectHandler handler in target.GetComponents<ISelectHandler>())
            {
                handler.OnSelect(data);
            }
        }

        if (mouse)
        {
            foreach (IPointerClickHandler handler in target.GetComponents<IPointerClickHandler>())
            {
                handler.OnPointerClick(pointer);
            }
        }
        else
        {
            foreach (ISubmitHandler handler in target.GetComponents<ISubmitHandler>())
            {
                handler.OnSubmit(data);
            }
        }
    }

    // Section.Key=VALUE, as a configuration manager changes a setting while the game runs.
    private static void Set(string setting)
    {
        int dot = setting.IndexOf('.');
        int equals = setting.IndexOf('=');
        ConfigEntryBase entry = Chainloader.PluginInfos.Values
            .Select(p => p.Instance.Config[setting[..dot], setting[(dot + 1)..equals]])
            .FirstOrDefault(e => e != null);
        if (entry == null)
        {
            Console.WriteLine("no setting " + setting[..equals]);
            return;
        }

        entry.SetSerializedValue(setting[(equals + 1)..]);
    }

    private static void Show()
    {
        Console.WriteLine("sounds: " + (Sfx.Played.Count > 0 ? string.Join(", ", Sfx.Played) : "none"));
        Sfx.Played.Clear();
        InventoryGui gui = InventoryGui.instance;
        if (!InventoryGui.IsVisible())
        {
            Console.WriteLine("inventory: closed");
        }

        if (gui.m_container.gameObject.activeInHierarchy)
        {
            Console.WriteLine("buttons: " + string.Join(" | ", Shown(gui.m_container).Where(t => t.GetComponent<Button>() != null).Select(Describe)));
            IEnumerable<string> items = open.GetInventory().GetAllItems()
                .OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x)
                .Select(i => Localization.instance.Localize(i.m_shared.m_name) + " x" + i.m_stack + (i.m_quality > 1 ? " q" + i.m_quality : ""));
            Console.WriteLine("items: " + string.Join(", ", items));
        }

        if (Plugin.Bars.TryGetValue(gui, out Plugin.FilterBar bar))
        {
            Console.WriteLine("filters: " + (bar.Root.gameObject.activeSelf ? string.Join(" ", Shown(bar.Root).Select(Filter)) : "hidden"));
        }

        if (InventoryGui.IsVisible() && Player.m_localPlayer.GetCurrentCraftingStation() != null)
        {
            IEnumerable<string> rows = Shown(gui.m_recipeListRoot).Cast<RectTransform>()
                .OrderByDescending(r => r.anchoredPosition.y)
                .Select(r => (r.anchoredPosition.y, label: Label(r)))
                .Select(r => r.y + " " + r.label.text + (r.label.color.a < 1f ? " (greyed)" : ""));
            Console.WriteLine("rows: " + string.Join(" | ", rows));
        }
    }

    private static string Describe(Transform button)
    {
        RectTransform rect = (RectTransform)button;
        return $"\"{Label(button).text}\" at {rect.anchoredPosition} from corner {rect.anchorMin} size {rect.sizeDelta}"
            + (button.GetComponent<Button>().interactable ? "" : " (greyed)");
    }

    // A filter in brackets is outlined; an icon drawn as an eye is open or slashed, the slash crossing the
    // top left corner that the open eye leaves clear.
    private static string Filter(Transform button)
    {
        string name = button.GetComponent<Outline>()?.enabled == true ? "[" + button.name + "]" : button.name;
        Sprite icon = button.Find("Valheim Food Icon")?.GetComponent<Image>().sprite;
        return icon == null ? name : name + (icon.texture.GetPixels32()[54 * icon.texture.width + 9].a > 0 ? " (slashed)" : " (open)");
    }

    private static TMP_Text Label(Transform parent) =>
        Shown(parent).Select(t => t.GetComponent<TMP_Text>()).First(t => t != null);

    private static IEnumerable<Transform> Shown(Transform parent) => parent.Cast<Transform>().Where(t => t.gameObject.activeSelf);

    private static IEnumerable<Transform> Tree(Transform root) => new[] { root }.Concat(root.Cast<Transform>().SelectMany(Tree));
}
