// Stand-in for the game's Container: a chest's inventory, its cart, whether it is in use, and its access check (a patch hooks Awake).
using System.Runtime.CompilerServices;
using UnityEngine;

public class Container : MonoBehaviour
{
    public bool m_allowAccess = true;
    public bool m_inUse;
    public Vagon m_wagon;
    private Inventory m_inventory = new Inventory();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }

    public Inventory GetInventory() => m_inventory;
    public bool IsOwner() => true;
    public bool IsInUse() => m_inUse;
    private bool CheckAccess(long playerID) => m_allowAccess;
}
