// Stand-in for the game's ItemDrop: an item and its shared data.
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
    }

    public class SharedData
    {
        public string m_name = "";
        public bool m_teleportable = true;
        public int m_toolTier;
    }
}
