// Stand-in for the game's Container: a chest's inventory and its access check.
using UnityEngine;

public class Container : MonoBehaviour
{
    public bool m_allowAccess = true;
    private Inventory m_inventory = new Inventory();

    public Inventory GetInventory() => m_inventory;
    private bool CheckAccess(long playerID) => m_allowAccess;
}
