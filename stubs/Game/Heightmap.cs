// Stand-in for the game's Heightmap: its biomes; one square tile of ground with the heights the world made and the current ones, found by position.
using System.Collections.Generic;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    /// <summary>
    /// The game's Biome is a flag set (Meadows 1, Swamp 2, Mountain 4 and so on, with an Ocean
    /// member too); here the values simply count up, so they neither combine nor match the game's
    /// numbers.
    /// </summary>
    public enum Biome { None, Meadows, Swamp, Mountain, BlackForest, Plains, AshLands, DeepNorth, Mistlands }
    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    public int m_width = 64;
    public float m_scale = 1f;
    /// <summary>Per vertex, (m_width + 1) a row, rows along z, local to the tile: the world's heights and the current ones.</summary>
    public float[] m_baseHeights, m_heights;
    private TerrainComp m_terrainCompiler;

    private void Awake()
    {
        m_baseHeights = new float[(m_width + 1) * (m_width + 1)];
        m_heights = new float[m_baseHeights.Length];
        s_heightmaps.Add(this);
    }

    private void OnDestroy() => s_heightmaps.Remove(this);

    public static Heightmap FindHeightmap(Vector3 point) => s_heightmaps.Find(h => h.Reaches(point, 0f));
    public static void FindHeightmap(Vector3 point, float radius, List<Heightmap> heightmaps) => heightmaps.AddRange(s_heightmaps.FindAll(h => h.Reaches(point, radius)));

    private bool Reaches(Vector3 point, float radius)
    {
        float half = m_width * m_scale / 2f + radius;
        return Mathf.Abs(point.x - transform.position.x) <= half && Mathf.Abs(point.z - transform.position.z) <= half;
    }

    public void WorldToVertex(Vector3 worldPos, out int x, out int y)
    {
        x = Mathf.FloorToInt((worldPos.x - transform.position.x) / m_scale + 0.5f) + m_width / 2;
        y = Mathf.FloorToInt((worldPos.z - transform.position.z) / m_scale + 0.5f) + m_width / 2;
    }

    public void WorldToVertexMask(Vector3 worldPos, out int x, out int y) => WorldToVertex(worldPos, out x, out y);

    public float GetHeight(int x, int y) => m_heights[y * (m_width + 1) + x];

    public bool GetWorldHeight(Vector3 worldPos, out float height)
    {
        WorldToVertex(worldPos, out int x, out int y);
        bool inside = x >= 0 && y >= 0 && x <= m_width && y <= m_width;
        height = inside ? transform.position.y + GetHeight(x, y) : 0f;
        return inside;
    }

    public TerrainComp GetAndCreateTerrainCompiler()
    {
        if (m_terrainCompiler != null) return m_terrainCompiler;
        var compiler = new GameObject("_TerrainCompiler", typeof(ZNetView));
        compiler.transform.position = transform.position;
        return m_terrainCompiler = compiler.AddComponent<TerrainComp>();
    }
}
