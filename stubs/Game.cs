// Stand-in for the game: the inventory and crafting screen, containers and their inventories, items,
// recipes, crafting stations and their conversions, the object database, the world's name, the
// translations and the player, reduced to what the mod, the other stand-ins and the host use. Nothing is
// drawn or heard: the screen is a tree of plain objects and each sound is recorded by name in Sfx.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public static class Sfx
{
    /// <summary>The names of the sounds played, in order, until the host clears them.</summary>
    public static readonly List<string> Played = new List<string>();

    public static void Play(string name) => Played.Add(name);
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public RectTransform m_container;
    public Button m_takeAllButton;
    public Button m_tabCraft;
    public Button m_tabUpgrade;
    public RectTransform m_recipeListRoot;
    public float m_recipeListSpace = 32f;

    internal readonly List<RecipeEntry> m_availableRecipes = new List<RecipeEntry>();
    private Container m_currentContainer;
    private bool m_visible;
    private bool m_craftTab = true;

    public static bool IsVisible() => instance != null && instance.m_visible;

    public bool InCraftTab() => m_craftTab;

    /// <summary>Opens the inventory, with the container beside it if one is given.</summary>
    public void Show(Container container)
    {
        m_visible = true;
        m_currentContainer = container;
        SetActiveGroup(0, true);
    }

    public void Hide()
    {
        m_visible = false;
        m_currentContainer = null;
    }

    private void Awake()
    {
        instance = this;
        m_container = Panel("Container", transform);
        m_takeAllButton = NewButton("TakeAll", m_container, "Take All");
        m_takeAllButton.gameObject.AddComponent<UIGamePad>();
        m_takeAllButton.onClick.AddListener(OnTakeAll);
        RectTransform crafting = Panel("Crafting", transform);
        m_tabCraft = NewButton("TabCraft", crafting, "Craft");
        m_tabCraft.GetComponent<Image>().color = new Color(1f, 0.8f, 0.5f, 1f);
        m_tabCraft.onClick.AddListener(OnTabCraftPressed);
        m_tabUpgrade = NewButton("TabUpgrade", crafting, "Upgrade");
        m_tabUpgrade.GetComponent<Image>().color = new Color(0.6f, 0.6f, 0.6f, 1f);
        m_tabUpgrade.onClick.AddListener(OnTabUpgradePressed);
        m_recipeListRoot = Panel("RecipeList", crafting);
    }

    // The container panel shows while a container is open.
    private void Update()
    {
        m_container.gameObject.SetActive(m_visible && m_currentContainer != null);
    }

    private void OnTabCraftPressed()
    {
        m_craftTab = true;
        SetActiveGroup(0, true);
    }

    private void OnTabUpgradePressed()
    {
        m_craftTab = false;
        SetActiveGroup(0, true);
    }

    // The stand-in keeps its recipes in one group: choosing it refreshes the list.
    private void SetActiveGroup(int index, bool playSound)
    {
        if (playSound)
        {
            Sfx.Play("group change");
        }

        UpdateCraftingPanel();
    }

    // The craft tab lists the recipes of the station the player is at, and those that need none; the
    // stand-in has nothing to upgrade.
    private void UpdateCraftingPanel()
    {
        CraftingStation station = Player.m_localPlayer.GetCurrentCraftingStation();
        UpdateRecipeList(ObjectDB.instance.m_recipes
            .Where(r => m_craftTab && r.m_enabled && (r.m_craftingStation == null || r.m_craftingStation.name == station?.name))
            .ToList());
    }

    private void UpdateRecipeList(List<Recipe> recipes)
    {
        foreach (RecipeEntry entry in m_availableRecipes)
        {
            Destroy(entry.InterfaceElement);
        }

        m_availableRecipes.Clear();
        foreach (Recipe recipe in recipes)
        {
            bool canCraft = Player.m_localPlayer.HaveRequirements(recipe);
            RectTransform element = Panel(recipe.name, m_recipeListRoot);
            element.gameObject.AddComponent<Image>();
            element.anchoredPosition = new Vector2(0f, -m_availableRecipes.Count * m_recipeListSpace);
            TMP_Text label = Label(element, recipe.m_item.m_itemData.m_shared.m_name);
            // What cannot be crafted now is greyed out.
            label.color = canCraft ? Color.white : new Color(1f, 1f, 1f, 0.5f);
            m_availableRecipes.Add(new RecipeEntry(recipe, null, element.gameObject, canCraft));
        }

        m_recipeListRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, recipes.Count * m_recipeListSpace);
    }

    private void OnTakeAll()
    {
        Inventory inventory = m_currentContainer.GetInventory();
        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
        {
            Player.m_localPlayer.GetInventory().AddItem(item);
        }

        inventory.GetAllItems().Clear();
    }

    private static RectTransform Panel(string name, Transform parent)
    {
        GameObject panel = new GameObject(name, typeof(RectTransform));
        panel.transform.SetParent(parent);
        return (RectTransform)panel.transform;
    }

    private static TMP_Text Label(Transform parent, string text)
    {
        TMP_Text label = Panel("Text", parent).gameObject.AddComponent<TMP_Text>();
        label.text = Localization.instance.Localize(text);
        return label;
    }

    // A button of the game: an image, its sounds, and a text label as its child.
    private static Button NewButton(string name, Transform parent, string text)
    {
        RectTransform rect = Panel(name, parent);
        rect.sizeDelta = new Vector2(104f, 30f);
        rect.gameObject.AddComponent<Image>();
        rect.gameObject.AddComponent<ButtonSfx>();
        Label(rect, text);
        return rect.gameObject.AddComponent<Button>();
    }

    /// <summary>One row of the recipe list; ItemData is set only for an item to upgrade.</summary>
    public sealed record RecipeEntry(Recipe Recipe, ItemDrop.ItemData ItemData, GameObject InterfaceElement, bool CanCraft);
}

/// <summary>A button's sounds: one when it is selected, one when it is clicked.</summary>
public class ButtonSfx : MonoBehaviour, ISelectHandler, IPointerClickHandler, ISubmitHandler
{
    public string m_sfxPrefab = "click";
    public string m_selectSfxPrefab = "select";

    public void OnSelect(BaseEventData eventData) => Sfx.Play(m_selectSfxPrefab);

    public void OnPointerClick(PointerEventData eventData) => Click();

    public void OnSubmit(BaseEventData eventData) => Click();

    // A greyed out button makes no click.
    private void Click()
    {
        if (GetComponent<Selectable>()?.interactable != false)
        {
            Sfx.Play(m_sfxPrefab);
        }
    }
}

/// <summary>Shows a button's gamepad key; the stand-in has no gamepad, so it only marks the button.</summary>
public class UIGamePad : MonoBehaviour
{
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    private void Awake()
    {
        m_itemData.m_dropPrefab = gameObject;
    }

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;

        // A copy shares the item's shared data, as every item of one kind does.
        public ItemData Clone() => (ItemData)MemberwiseClone();

        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Legs, Ammo, Trophy, Torch, Misc, Fish }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
            public float m_weight = 1f;
            public int m_maxStackSize = 1;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
        }
    }
}

public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_width;
    private readonly int m_height;

    public Inventory(int width, int height)
    {
        m_width = width;
        m_height = height;
    }

    public int GetWidth() => m_width;

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

    /// <summary>Fills the stacks of the same item and quality first, then the free slots in grid order.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        int left = item.m_stack;
        foreach (ItemDrop.ItemData stack in m_inventory.Where(i => i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality))
        {
            int moved = Math.Min(left, stack.m_shared.m_maxStackSize - stack.m_stack);
            stack.m_stack += moved;
            left -= moved;
        }

        for (int slot = 0; left > 0 && slot < m_width * m_height; slot++)
        {
            Vector2i position = new Vector2i(slot % m_width, slot / m_width);
            if (m_inventory.All(i => i.m_gridPos.x != position.x || i.m_gridPos.y != position.y))
            {
                ItemDrop.ItemData placed = item.Clone();
                placed.m_stack = Math.Min(left, item.m_shared.m_maxStackSize);
                placed.m_gridPos = position;
                left -= placed.m_stack;
                m_inventory.Add(placed);
            }
        }

        return left == 0;
    }
}

public class Container : MonoBehaviour
{
    private readonly Inventory m_inventory = new Inventory(6, 4);

    /// <summary>The player id of the one who holds the container.</summary>
    public long m_owner;

    public Inventory GetInventory() => m_inventory;

    public bool IsOwner() => Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() == m_owner;
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;

    public long m_playerID;

    private readonly Inventory m_inventory = new Inventory(8, 4);
    private CraftingStation m_currentStation;

    public Inventory GetInventory() => m_inventory;

    public long GetPlayerID() => m_playerID;

    public CraftingStation GetCurrentCraftingStation() => m_currentStation;

    public void SetCraftingStation(CraftingStation station) => m_currentStation = station;

    /// <summary>Whether the player holds every ingredient, or any one of them where one is enough.</summary>
    public bool HaveRequirements(Recipe recipe)
    {
        Func<Piece.Requirement, bool> have = r => m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.m_amount;
        return recipe.m_requireOnlyOneIngredient ? recipe.m_resources.Any(have) : recipe.m_resources.All(have);
    }

    private void Awake()
    {
        m_localPlayer = this;
    }
}

public class CraftingStation : MonoBehaviour
{
}

public class Recipe : UnityEngine.Object
{
    public ItemDrop m_item;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
    public bool m_requireOnlyOneIngredient;
}

public class Piece : MonoBehaviour
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }
}

/// <summary>One item that a station turns into another.</summary>
public class ItemConversion
{
    public ItemDrop m_from;
    public ItemDrop m_to;
}

public class Smelter : MonoBehaviour
{
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
}

public class CookingStation : MonoBehaviour
{
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
}

public class Fermenter : MonoBehaviour
{
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i.name == name);

    private void Awake()
    {
        instance = this;
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake()
    {
        instance = this;
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    public string m_worldName;

    public string GetWorldName() => m_worldName;

    private void Awake()
    {
        instance = this;
    }
}

public class Localization
{
    private readonly Dictionary<string, string> words = new Dictionary<string, string>();

    public static Localization instance { get; } = new Localization();

    public void AddWord(string key, string text) => words[key] = text;

    /// <summary>Puts each $token's word in its place; a token without a word shows in brackets.</summary>
    public string Localize(string text) =>
        Regex.Replace(text, @"\$(\w+)", m => words.TryGetValue(m.Groups[1].Value, out string word) ? word : "[" + m.Groups[1].Value + "]");
}
