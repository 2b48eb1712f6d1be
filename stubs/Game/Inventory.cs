// Stand-in for the game's Inventory: its items, counted by name, their weight, room for more, and whether they may go through a portal.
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

    public int CountItems(string name)
    {
        int n = 0;
        foreach (var item in m_inventory) if (item.m_shared.m_name == name) n += item.m_stack;
        return n;
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1) => true;
    public float GetTotalWeight() => m_inventory.Sum(i => i.GetWeight());
}
