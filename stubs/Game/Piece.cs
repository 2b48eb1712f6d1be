// Stand-in for the game's Piece: name, icon, category, costs, station, tool flags, whether it turns, comfort group, target flags, the creator that marks a player-built piece, its snap points (children tagged "snappoint"), the live pieces and comfort pieces, the drop of its materials, placing data (effect, enabled, DLC, free-build key), removal and the ghost's invalid look.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public enum ComfortGroup { None, Fire, Bed, Banner, Chair, Table, Rug, Display, Decor, Garland, Lantern, Leisure }

    internal static HashSet<Piece> s_allComfortPieces = new HashSet<Piece>();
    internal static int s_ghostLayer = 23;
    private static List<Piece> s_allPieces = new List<Piece>();
    public bool m_inCeilingOnly;
    public int m_comfort;
    public ComfortGroup m_comfortGroup;
    public bool m_primaryTarget;
    public bool m_randomTarget;
    private long m_creator;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        s_allPieces.Add(this);
        m_nview = GetComponent<ZNetView>();
        if (m_comfort > 0) s_allComfortPieces.Add(this);
    }

    private void OnDestroy() { s_allPieces.Remove(this); s_allComfortPieces.Remove(this); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCreator(long uid) { m_creator = uid; }

    public enum PieceCategory { Misc, BuildingWorkbench, Furniture }

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    public bool m_repairPiece;
    public bool m_removePiece;
    public bool m_canBeRemoved = true;
    /// <summary>A ghost drawn as invalid.</summary>
    public bool m_invalidPlacementHeightlight;
    public bool m_canRotate = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanBeRemoved() => true;

    public void SetInvalidPlacementHeightlight(bool enabled) => m_invalidPlacementHeightlight = enabled;
    public GlobalKeys FreeBuildKey() => GlobalKeys.NoBuildCost;

    public bool IsPlacedByPlayer() => m_creator != 0;
    private ZNetView m_nview;
    public EffectList m_placeEffect = new EffectList();
    public bool m_enabled = true;
    public string m_dlc = "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetSnapPoints(List<Transform> points)
    {
        for (int i = 0; i < transform.childCount; i++)
            if (transform.GetChild(i).CompareTag("snappoint")) points.Add(transform.GetChild(i));
    }

    /// <summary>The snap points of every piece within radius, the placement ghost left out.</summary>
    public static void GetSnapPoints(Vector3 point, float radius, List<Transform> points, List<Piece> pieces)
    {
        foreach (var piece in s_allPieces)
            if (piece.gameObject.layer != s_ghostLayer && Vector3.Distance(point, piece.transform.position) < radius)
            {
                piece.GetSnapPoints(points);
                pieces.Add(piece);
            }
    }

    /// <summary>The recoverable materials fall out where the piece stood, one stack each.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropResources()
    {
        foreach (Requirement req in m_resources)
        {
            if (req.m_resItem == null || !req.m_recover || req.m_amount <= 0) continue;
            ItemDrop drop = Instantiate(req.m_resItem.gameObject, transform.position + Vector3.up, Quaternion.identity).GetComponent<ItemDrop>();
            drop.m_itemData.m_stack = req.m_amount;
        }
    }
    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces) =>
        pieces.AddRange(s_allPieces.FindAll(piece => piece.gameObject.layer != s_ghostLayer && Vector3.Distance(p, piece.transform.position) < radius));
}
