// Stand-in for the game's Humanoid: its inventory and the item in its right hand, put away by HideHandItems.
using UnityEngine;

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory();
    public ItemDrop.ItemData m_rightItem;

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetRightItem() => m_rightItem;
    public void HideHandItems() { m_rightItem = null; }
}
