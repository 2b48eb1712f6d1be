// Stand-in for the game's TerrainComp: the height and paint changes of one heightmap tile (level, raise, smooth, paint within a radius, the total held within ±8 m), re-baked into its heights; clicks go to the owner as an RPC.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class TerrainComp : MonoBehaviour
{
    private Heightmap m_hmap;
    private int m_width;
    private float[] m_levelDelta, m_smoothDelta;
    private bool[] m_modifiedHeight, m_modifiedPaint;
    private int m_operations;
    private Vector3 m_lastOpPoint;
    private float m_lastOpRadius;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_hmap = Heightmap.FindHeightmap(transform.position);
        m_width = m_hmap.m_width;
        int count = (m_width + 1) * (m_width + 1);
        m_levelDelta = new float[count];
        m_smoothDelta = new float[count];
        m_modifiedHeight = new bool[count];
        m_modifiedPaint = new bool[m_width * m_width]; // the paint mask: m_width cells a row
        m_nview.Register<ZPackage>("RPC_ApplyOperation", RPC_ApplyOperation);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyOperation(TerrainOp modifier)
    {
        var pkg = new ZPackage();
        pkg.Write(modifier.transform.position);
        pkg.Write(modifier.m_settings.m_rotation);
        if (modifier.m_settings.m_rotation) pkg.Write(modifier.transform.forward);
        modifier.m_settings.Serialize(pkg, modifier.gameObject);
        m_nview.InvokeRPC("RPC_ApplyOperation", pkg);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_ApplyOperation(long sender, ZPackage pkg)
    {
        if (!m_nview.IsOwner()) return;
        Vector3 pos = pkg.ReadVector3(), fwd = pkg.ReadBool() ? pkg.ReadVector3() : Vector3.zero;
        // The settings are looked up by the hash Serialize wrote, where the game's RPC rebuilds
        // them by deserializing every field from the package.
        if (ObjectDB.instance.TryGetTerrainOp(pkg.ReadInt(), out TerrainOp op)) DoOperation(pos, fwd, op.m_settings);
    }

    private void DoOperation(Vector3 pos, Vector3 fwd, TerrainOp.Settings modifier)
    {
        // Changes stay only in these arrays here; the game's TerrainComp also saves them to its
        // ZDO after each operation and pokes the heightmap to rebuild.
        InternalDoOperation(pos, modifier);
        ApplyToHeightmap();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InternalDoOperation(Vector3 pos, TerrainOp.Settings modifier)
    {
        if (modifier.m_level) LevelTerrain(pos + Vector3.up * modifier.m_levelOffset, modifier.m_levelRadius, modifier.m_square);
        if (modifier.m_raise) RaiseTerrain(pos, modifier.m_raiseRadius, modifier.m_raiseDelta, modifier.m_square);
        ApplyToHeightmap(); // smoothing works on the levelled and raised ground
        if (modifier.m_smooth) SmoothTerrain(pos + Vector3.up * modifier.m_levelOffset, modifier.m_smoothRadius, modifier.m_square, modifier.m_smoothPower);
        if (modifier.m_paintCleared) PaintCleared(pos, Vector3.up, modifier);
        m_operations++;
        m_lastOpPoint = pos;
        m_lastOpRadius = modifier.GetRadius();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LevelTerrain(Vector3 worldPos, float radius, bool square)
    {
        m_hmap.WorldToVertex(worldPos, out int cx, out int cy);
        float target = worldPos.y - transform.position.y, r = radius / m_hmap.m_scale;
        int n = Mathf.CeilToInt(r);
        for (int y = Math.Max(0, cy - n); y <= Math.Min(m_width, cy + n); y++)
            for (int x = Math.Max(0, cx - n); x <= Math.Min(m_width, cx + n); x++)
            {
                if (!square && Vector2.Distance(new Vector2(cx, cy), new Vector2(x, y)) > r) continue;
                int i = y * (m_width + 1) + x;
                m_levelDelta[i] = Mathf.Clamp(m_levelDelta[i] + m_smoothDelta[i] + target - m_hmap.GetHeight(x, y), -8f, 8f);
                m_smoothDelta[i] = 0f;
                m_modifiedHeight[i] = true;
            }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RaiseTerrain(Vector3 worldPos, float radius, float delta, bool square)
    {
        m_hmap.WorldToVertex(worldPos, out int cx, out int cy);
        float r = radius / m_hmap.m_scale;
        int n = Mathf.CeilToInt(r);
        for (int y = Math.Max(0, cy - n); y <= Math.Min(m_width, cy + n); y++)
            for (int x = Math.Max(0, cx - n); x <= Math.Min(m_width, cx + n); x++)
            {
                if (!square && Vector2.Distance(new Vector2(cx, cy), new Vector2(x, y)) > r) continue;
                int i = y * (m_width + 1) + x;
                m_levelDelta[i] = Mathf.Clamp(m_levelDelta[i] + m_smoothDelta[i] + delta, -8f, 8f);
                m_smoothDelta[i] = 0f;
                m_modifiedHeight[i] = true;
            }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SmoothTerrain(Vector3 worldPos, float radius, bool square, float power)
    {
        m_hmap.WorldToVertex(worldPos, out int cx, out int cy);
        float target = worldPos.y - transform.position.y, r = radius / m_hmap.m_scale;
        int n = Mathf.CeilToInt(r);
        for (int y = Math.Max(0, cy - n); y <= Math.Min(m_width, cy + n); y++)
            for (int x = Math.Max(0, cx - n); x <= Math.Min(m_width, cx + n); x++)
            {
                float d = Vector2.Distance(new Vector2(cx, cy), new Vector2(x, y));
                if (!square && d > r) continue;
                int i = y * (m_width + 1) + x;
                float h = m_hmap.GetHeight(x, y);
                m_smoothDelta[i] = Mathf.Clamp(m_smoothDelta[i] + Mathf.Lerp(h, target, 1f - Mathf.Pow(d / r, power)) - h, -1f, 1f);
                m_modifiedHeight[i] = true;
            }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PaintCleared(Vector3 worldPos, Vector3 normal, TerrainOp.Settings modifier)
    {
        m_hmap.WorldToVertexMask(worldPos, out int cx, out int cy);
        float r = modifier.m_paintRadius / m_hmap.m_scale;
        int n = Mathf.CeilToInt(r);
        for (int y = Math.Max(0, cy - n); y <= Math.Min(m_width - 1, cy + n); y++)
            for (int x = Math.Max(0, cx - n); x <= Math.Min(m_width - 1, cx + n); x++)
                if (modifier.m_square || Vector2.Distance(new Vector2(cx, cy), new Vector2(x, y)) <= r) m_modifiedPaint[y * m_width + x] = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ApplyToHeightmap()
    {
        for (int i = 0; i < m_levelDelta.Length; i++)
            m_hmap.m_heights[i] = m_hmap.m_baseHeights[i] + (m_modifiedHeight[i] ? Mathf.Clamp(m_levelDelta[i] + m_smoothDelta[i], -8f, 8f) : 0f);
    }
}
