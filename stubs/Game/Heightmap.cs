// Stand-in for the game's Heightmap: its biomes.
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    public enum Biome { None, Meadows, Swamp, Mountain, BlackForest, Plains, AshLands, DeepNorth, Ocean, Mistlands }
}
