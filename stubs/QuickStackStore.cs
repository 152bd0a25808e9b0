// Stand-in for the Quick Stack Store mod: its plug-in, and its sort module, which sorts a container's
// items by its own order (the category of the item type, then the name) and lays them out again in grid
// order.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using ItemType = ItemDrop.ItemData.ItemType;

namespace QuickStackStore;

[BepInPlugin("goldenrevolver.quick_stack_store", "Quick Stack Store", "1.0.0")]
public class QuickStackStorePlugin : BaseUnityPlugin
{
}

public static class SortModule
{
    // Item type -> category: weapons and gear first, then food, materials and the rest.
    public static int[] TypeToCategory = Categories(ItemType.OneHandedWeapon, ItemType.Bow, ItemType.Shield,
        ItemType.Helmet, ItemType.Chest, ItemType.Legs, ItemType.Ammo, ItemType.Torch, ItemType.Consumable,
        ItemType.Fish, ItemType.Material, ItemType.Trophy, ItemType.Misc, ItemType.None);

    public static void SortContainer(Container container) => SortInternal(container.GetInventory());

    public static void SortInternal(Inventory inventory)
    {
        List<ItemDrop.ItemData> items = inventory.GetAllItems();
        // OrderBy keeps the order of items that compare equal.
        List<ItemDrop.ItemData> sorted = items.OrderBy(i => i, Comparer<ItemDrop.ItemData>.Create(SortCompare)).ToList();
        items.Clear();
        items.AddRange(sorted);
        for (int i = 0; i < items.Count; i++)
        {
            items[i].m_gridPos = new Vector2i(i % inventory.GetWidth(), i / inventory.GetWidth());
        }
    }

    public static int SortCompare(ItemDrop.ItemData a, ItemDrop.ItemData b)
    {
        int compare = TypeToCategory[(int)a.m_shared.m_itemType].CompareTo(TypeToCategory[(int)b.m_shared.m_itemType]);
        return compare != 0 ? compare : string.CompareOrdinal(a.m_shared.m_name, b.m_shared.m_name);
    }

    private static int[] Categories(params ItemType[] order)
    {
        int[] table = new int[Enum.GetValues<ItemType>().Length];
        for (int i = 0; i < order.Length; i++)
        {
            table[(int)order[i]] = i;
        }

        return table;
    }
}
