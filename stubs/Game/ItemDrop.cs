// Stand-in for the game's ItemDrop: an item prefab or an item lying in the world, to be picked up, and its data (name, weight, icon, portal rules, durability, the tool's build pieces, the drop prefab).
using UnityEngine;

public class ItemDrop : MonoBehaviour, Hoverable
{
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public float m_durability = 100f;
        public GameObject m_dropPrefab;

        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[0] : null;
        public float GetWeight(int worldLevel = -1) => m_shared.m_weight * m_stack;
    }

    public class SharedData
    {
        public string m_name = "";
        public bool m_teleportable = true;
        public int m_toolTier;
        public float m_weight = 1f;
        public Sprite[] m_icons = new Sprite[0];
        public PieceTable m_buildPieces;
        public bool m_useDurability;
        public float m_useDurabilityDrain = 1f;
    }

    public ItemData m_itemData = new ItemData();
    public bool m_autoPickup = true;

    public bool IsPiece() => GetComponent<Piece>() != null;
    public bool CanPickup(bool autoPickupDelay = true) => true;
    public void RequestOwn() { }
    public void Load() { }
    public float GetHoverOffset() => 0f;
}
