// Stand-in for the game's FootStep: the ground material of a step, from the terrain's biome at the point.
using System.Runtime.CompilerServices;
using UnityEngine;

public class FootStep : MonoBehaviour
{
    public enum GroundMaterial { Default, Wood, Stone, Metal, Snow, DeepSnow, NonSlipSnow, SolidStone }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GroundMaterial GetGroundMaterial(Character character, Vector3 point)
    {
        Heightmap.Biome biome = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(point.x, point.z) : Heightmap.Biome.Meadows;
        return biome == Heightmap.Biome.DeepNorth ? GroundMaterial.DeepSnow : biome == Heightmap.Biome.Mountain ? GroundMaterial.Snow : GroundMaterial.Default;
    }
}
