// Stand-in for the game's Inventory: its items, counted and taken by name, their weight, room for more, and whether they may go through a portal.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

public class Inventory
{
    private List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    /// <summary>Items that may not teleport block it; a portal that allows all items is still blocked by tool tier 1000 and up.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsTeleportable(bool allowAllItems) =>
        !m_inventory.Exists(i => allowAllItems ? i.m_shared.m_toolTier >= 1000 : !i.m_shared.m_teleportable);

    public void RemoveItem(string name, int amount)
    {
        foreach (var item in m_inventory.FindAll(i => i.m_shared.m_name == name))
        {
            int take = System.Math.Min(amount, item.m_stack);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack == 0) m_inventory.Remove(item);
        }
    }

    public int CountItems(string name)
    {
        int n = 0;
        foreach (var item in m_inventory) if (item.m_shared.m_name == name) n += item.m_stack;
        return n;
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1) => true;
    public float GetTotalWeight() => m_inventory.Sum(i => i.GetWeight());
}
