// Stand-in for the game's ZoneSystem: the world's global keys and the ground height (the top of the terrain colliders).
using System.Collections.Generic;
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public HashSet<GlobalKeys> m_globalKeys = new HashSet<GlobalKeys>();

    private void Awake() => instance = this;
    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key);

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        bool hit = Physics.Raycast(new Vector3(p.x, 10000f, p.z), Vector3.down, out RaycastHit ground, 20000f, LayerMask.GetMask("terrain"));
        height = hit ? ground.point.y : 0f;
        return hit;
    }
}
