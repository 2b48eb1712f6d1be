// Stand-in for the game's Humanoid: its inventory.
using UnityEngine;

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory();

    public Inventory GetInventory() => m_inventory;
}
