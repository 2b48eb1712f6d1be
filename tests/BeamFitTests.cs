/*
 * Checks the Beam Fit module: PlacedZ places a beam 0.15 m off the middle of a 2 × 2 × 0.4 m wall,
 * returns the z where its clone lands and removes both, so each call starts clear. Only
 * ashwood_beam_2 on piece_grausten_wall_2x2 is pulled to z 0, and only while the module's config
 * entry is on; every other pair keeps the 0.15.
 */
using BepInEx.Configuration;
using SolveRa;
using UnityEngine;
using Xunit;

public class BeamFitTests : GameTest
{
    /// <summary>A 2 x 2 m wall, 0.4 m thick, at the origin facing z; and where a beam placed 0.15 m off its middle ends up.</summary>
    static float PlacedZ(Player player, string wallName, string beamName)
    {
        var wall = new GameObject(wallName);
        wall.AddComponent<WearNTear>();
        var box = wall.AddComponent<BoxCollider>();
        box.size = new Vector3(2f, 2f, 0.4f);
        var beam = new GameObject(beamName).AddComponent<Piece>();
        player.PlacePiece(beam, new Vector3(0f, 1f, 0.15f), Quaternion.identity, false, false);
        // The placed copy is found by the name Instantiate gives it, the prefab's name plus
        // "(Clone)".
        var placed = GameObject.Find(beamName + "(Clone)");
        float z = placed.transform.position.z;
        Object.Destroy(wall);
        Object.Destroy(placed);
        return z;
    }

    [Fact]
    public void AshwoodBeamsGoOntoTheMiddleOfGraustenWalls()
    {
        var host = Start();
        var player = new GameObject("player").AddComponent<Player>();

        Assert.Equal(0f, PlacedZ(player, "piece_grausten_wall_2x2", "ashwood_beam_2"), 3);
        Assert.Equal(0.15f, PlacedZ(player, "piece_grausten_wall_2x2", "wood_beam"), 3);
        Assert.Equal(0.15f, PlacedZ(player, "stone_wall_2x1", "ashwood_beam_2"), 3);

        ((ConfigEntry<bool>)host.Config[new ConfigDefinition(FentetorPlugin.ModulesSection, "Beam Fit")]).Value = false;
        Assert.Equal(0.15f, PlacedZ(player, "piece_grausten_wall_2x2", "ashwood_beam_2"), 3);
    }
}
