// Stand-in for the game's WorldGenerator: the biome of a point, from a map a test sets (stand-in only).
using System;

public class WorldGenerator
{
    public static WorldGenerator instance;
    /// <summary>Stand-in only: the biome at (x, z).</summary>
    public Func<float, float, Heightmap.Biome> m_biomeAt = (x, z) => Heightmap.Biome.Meadows;

    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.05f, bool waterAlwaysOcean = false) => m_biomeAt(wx, wy);
}
