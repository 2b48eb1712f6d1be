// Stand-in for the game's TerrainOp: a placed terrain piece that, on waking, has the ground under it changed by its settings, then goes.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class TerrainOp : MonoBehaviour
{
    public static bool m_forceDisableTerrainOps;
    public Settings m_settings = new Settings();
    public GameObject m_spawnOnPlaced;

    public class Settings
    {
        public float m_levelOffset;
        public bool m_level;
        public float m_levelRadius = 2f;
        public bool m_square;
        public bool m_raise;
        public float m_raiseRadius = 2f;
        public float m_raiseDelta;
        public bool m_smooth;
        public float m_smoothRadius = 2f;
        public float m_smoothPower = 3f;
        public bool m_paintCleared;
        public TerrainModifier.PaintType m_paintType;
        public float m_paintRadius = 2f;
        public bool m_rotation;

        public float GetRadius() => Mathf.Max(m_level ? m_levelRadius : 0f, m_raise ? m_raiseRadius : 0f, m_smooth ? m_smoothRadius : 0f, m_paintCleared ? m_paintRadius : 0f);

        /// <summary>Which piece this is: the hash of its prefab's name.</summary>
        public void Serialize(ZPackage pkg, GameObject go) => pkg.Write(Hash(go));
    }

    /// <summary>
    /// Only this name hash goes out; the game's Settings.Serialize writes each setting field itself
    /// and takes no GameObject.
    /// </summary>
    internal static int Hash(GameObject go) => go.name.Replace("(Clone)", "").GetHashCode();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        if (m_forceDisableTerrainOps) return;
        var heightmaps = new List<Heightmap>();
        Heightmap.FindHeightmap(transform.position, m_settings.GetRadius(), heightmaps);
        foreach (Heightmap heightmap in heightmaps) heightmap.GetAndCreateTerrainCompiler().ApplyOperation(this);
        OnPlaced();
        Destroy(gameObject);
    }

    private void OnPlaced()
    {
        if (m_spawnOnPlaced != null) Instantiate(m_spawnOnPlaced, transform.position, Quaternion.identity);
    }
}
