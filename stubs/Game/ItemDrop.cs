// Stand-in for the game's ItemDrop: an item prefab and its data (name, weight, icon, portal rules, the tool's build pieces).
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;

        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[0] : null;
    }

    public class SharedData
    {
        public string m_name = "";
        public bool m_teleportable = true;
        public int m_toolTier;
        public float m_weight = 1f;
        public Sprite[] m_icons = new Sprite[0];
        public PieceTable m_buildPieces;
    }

    public ItemData m_itemData = new ItemData();
}
