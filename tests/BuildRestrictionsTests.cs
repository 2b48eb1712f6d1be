using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>The building tests' world: prefabs kept inactive, a player with the hammer out aiming down at a floor.</summary>
public abstract class BuildGame : GameTest
{
    private readonly GameObject _prefabs = new GameObject("Prefabs");

    protected T Prefab<T>(string name) where T : Component
    {
        _prefabs.SetActive(false);
        var go = new GameObject(name);
        go.transform.SetParent(_prefabs.transform, false);
        return go.AddComponent<T>();
    }

    protected Player Builder(params GameObject[] pieces)
    {
        new GameObject("floor").AddComponent<BoxCollider>().size = new Vector3(40f, 0.2f, 40f);
        Aim(new Vector3(1f, 5f, 1f), Quaternion.Euler(90f, 0f, 0f));
        var table = Prefab<PieceTable>("_HammerPieceTable");
        table.m_pieces.AddRange(pieces);
        table.m_selectedPiece = pieces[0].GetComponent<Piece>();
        var player = new GameObject("Player").AddComponent<Player>();
        player.m_buildPieces = table;
        return player;
    }

    protected static void Aim(Vector3 from, Quaternion look)
    {
        var camera = GameCamera.instance != null ? GameCamera.instance : new GameObject("camera").AddComponent<GameCamera>();
        camera.transform.SetPositionAndRotation(from, look);
    }

    protected static GameObject Ghost(Player player) => Traverse.Create(player).Field<GameObject>("m_placementGhost").Value;
    protected static void Set(TelvoRo.Plugin host, string section, string key, object value) => host.Config[new ConfigDefinition(section, key)].BoxedValue = value;
    protected static int Placed() => Object.FindObjectsByType<Piece>(FindObjectsSortMode.None).Count(p => p.IsPlacedByPlayer());
}

public class BuildRestrictionsTests : BuildGame
{
    const string Rules = "Build Restrictions - Restrictions";

    [Theory]
    [InlineData("Ignore invalid placement", Player.PlacementStatus.Invalid)]
    [InlineData("Ignore player in the way", Player.PlacementStatus.BlockedbyPlayer)]
    [InlineData("Ignore no-build zones", Player.PlacementStatus.NoBuildZone)]
    [InlineData("Ignore space needed", Player.PlacementStatus.MoreSpace)]
    [InlineData("Ignore teleport areas", Player.PlacementStatus.NoTeleportArea)]
    [InlineData("Ignore extension without station", Player.PlacementStatus.ExtensionMissingStation)]
    [InlineData("Ignore biome restrictions", Player.PlacementStatus.WrongBiome)]
    [InlineData("Ignore cultivated ground", Player.PlacementStatus.NeedCultivated)]
    [InlineData("Ignore dirt requirement", Player.PlacementStatus.NeedDirt)]
    [InlineData("Ignore dungeon restrictions", Player.PlacementStatus.NotInDungeon)]
    public void IgnoredRuleTurnsTheGhostValid(string rule, Player.PlacementStatus status)
    {
        var host = Start();
        var floor = Prefab<Piece>("wood_floor");
        var player = Builder(floor.gameObject);
        player.m_spotStatus = status;
        Set(host, Rules, rule, false);
        player.UpdatePlacementGhost(false);
        Assert.True(Ghost(player).GetComponent<Piece>().m_invalidPlacementHeightlight);
        Assert.False(player.TryPlacePiece(floor));

        Set(host, Rules, rule, true);
        player.UpdatePlacementGhost(false);
        Assert.False(Ghost(player).GetComponent<Piece>().m_invalidPlacementHeightlight);
        Assert.True(player.TryPlacePiece(floor));

        Set(host, Rules, rule, false);
        Set(host, Rules, "Ignore all restrictions", true);
        Assert.True(player.TryPlacePiece(floor));
        Assert.Equal(2, Placed());
    }

    [Fact]
    public void StatusWithoutRuleStaysInvalid()
    {
        var host = Start();
        var floor = Prefab<Piece>("wood_floor");
        var player = Builder(floor.gameObject);
        player.m_spotStatus = Player.PlacementStatus.PrivateZone;
        Set(host, Rules, "Ignore all restrictions", true);
        Assert.False(player.TryPlacePiece(floor));
        Assert.Equal(0, Placed());
    }

    [Fact]
    public void NoBuildZoneIsNoLongerOne()
    {
        var host = Start();
        new GameObject("Vendor_BlackForest").AddComponent<Location>();
        var floor = Prefab<Piece>("wood_floor");
        var player = Builder(floor.gameObject);
        Assert.True(Location.IsInsideNoBuildLocation(Vector3.one));
        Assert.False(player.TryPlacePiece(floor));

        Set(host, Rules, "Ignore no-build zones", true);
        Assert.False(Location.IsInsideNoBuildLocation(Vector3.one));
        Assert.True(player.TryPlacePiece(floor));
    }

    [Fact]
    public void MissingWorkbenchIsStoodInFor()
    {
        var host = Start();
        var bench = Prefab<CraftingStation>("piece_workbench");
        bench.m_name = "$piece_workbench";
        var chair = Prefab<Piece>("piece_chair");
        chair.m_craftingStation = bench;
        var player = Builder(chair.gameObject);
        Assert.Null(CraftingStation.HaveBuildStationInRange(bench.m_name, Vector3.zero));
        Assert.False(player.TryPlacePiece(chair));

        Set(host, Rules, "Ignore missing workbench", true);
        Assert.NotNull(CraftingStation.HaveBuildStationInRange(bench.m_name, Vector3.zero));
        Assert.True(player.TryPlacePiece(chair));
    }
}
