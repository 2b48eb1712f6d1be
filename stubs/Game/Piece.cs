// Stand-in for the game's Piece: name, icon, category, costs, station, tool flags, comfort group, target flags, the creator that marks a player-built piece, the live comfort pieces.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public enum ComfortGroup { None, Fire, Bed, Banner, Chair, Table, Rug, Display, Decor, Garland, Lantern, Leisure }

    internal static HashSet<Piece> s_allComfortPieces = new HashSet<Piece>();
    internal static int s_ghostLayer = 23;
    public int m_comfort;
    public ComfortGroup m_comfortGroup;
    public bool m_primaryTarget;
    public bool m_randomTarget;
    private long m_creator;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() { if (m_comfort > 0) s_allComfortPieces.Add(this); }

    private void OnDestroy() { s_allComfortPieces.Remove(this); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCreator(long uid) { m_creator = uid; }

    public enum PieceCategory { Misc, Crafting, BuildingWorkbench, BuildingStonecutter, Furniture }

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    public bool m_repairPiece;
    public bool m_removePiece;

    public long GetCreator() => m_creator;
    public bool IsPlacedByPlayer() => m_creator != 0;
}
