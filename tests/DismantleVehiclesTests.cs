using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class DismantleVehiclesTests : BuildGame
{
    const string General = "Dismantle Vehicles - General";

    /// <summary>A vehicle prefab as the game has it: not removable, 20 wood, a ship or a wagon part.</summary>
    Piece Vehicle(string name)
    {
        var piece = Prefab<Piece>(name);
        piece.m_canBeRemoved = false;
        piece.gameObject.AddComponent<WearNTear>();
        piece.m_resources = new[] { new Piece.Requirement { m_resItem = Prefab<ItemDrop>("Wood"), m_amount = 20 } };
        var part = new GameObject(name == "Karve" ? "ship" : "wagon");
        part.transform.SetParent(piece.transform, false);
        if (name == "Karve") part.AddComponent<Ship>(); else part.AddComponent<Vagon>();
        return piece;
    }

    static Piece Place(Player player, Piece prefab)
    {
        player.PlacePiece(prefab, Vector3.zero, Quaternion.identity, true, false);
        return Object.FindObjectsByType<Piece>(FindObjectsSortMode.None).Last(p => p.IsPlacedByPlayer());
    }

    [Theory]
    [InlineData("Karve", "Ships")]
    [InlineData("Cart", "Carts")]
    [InlineData("BatteringRam", "Siege engines")]
    [InlineData("Catapult", "Siege engines")]
    public void OwnVehiclesFollowTheirSetting(string name, string setting)
    {
        var host = Start();
        var prefab = Vehicle(name);
        var player = new GameObject("Player").AddComponent<Player>();
        var wild = Object.Instantiate(prefab.gameObject).GetComponent<Piece>();
        var built = Place(player, prefab);
        Assert.True(built.m_canBeRemoved);
        Assert.False(wild.m_canBeRemoved);
        foreach (var other in new[] { "Ships", "Carts", "Siege engines" }.Where(s => s != setting)) Set(host, General, other, false);
        Assert.True(built.m_canBeRemoved);
        Set(host, General, setting, false);
        Assert.False(built.m_canBeRemoved);
        Set(host, General, setting, true);
        Assert.True(built.m_canBeRemoved);
        Assert.False(wild.m_canBeRemoved);
    }

    [Fact]
    public void LoadedRemovedAndSwitchedOff()
    {
        var host = Start();
        var prefab = Vehicle("Karve");
        var player = new GameObject("Player").AddComponent<Player>();
        Set(host, General, "Ships", false);
        var saved = Object.Instantiate(prefab.gameObject, prefab.transform.parent).GetComponent<Piece>();
        saved.SetCreator(player.GetPlayerID());
        Set(host, General, "Ships", true);
        var loaded = Object.Instantiate(saved.gameObject).GetComponent<Piece>();
        Assert.True(loaded.m_canBeRemoved);
        var free = Object.Instantiate(prefab.gameObject).GetComponent<Piece>();
        free.m_canBeRemoved = true;

        var built = Place(player, prefab);
        player.m_hoveringPiece = built;
        Assert.True(player.RemovePiece());
        Frames.Run();
        Assert.False(built);
        Assert.Equal(20, Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Single().m_itemData.m_stack);

        Set(host, "0 - Sub-mods", "Dismantle Vehicles", false);
        Assert.False(loaded.m_canBeRemoved);
        Assert.True(free.m_canBeRemoved);
    }

    [Fact]
    public void InUseVehiclesStay()
    {
        Start();
        var player = new GameObject("Player").AddComponent<Player>();
        var ship = Place(player, Vehicle("Karve"));
        var cart = Place(player, Vehicle("Cart"));
        ship.GetComponentInChildren<Ship>().m_players.Add(player);
        cart.GetComponentInChildren<Vagon>().AttachTo(player.gameObject);
        Assert.False(ship.CanBeRemoved());
        Assert.False(cart.CanBeRemoved());
        player.m_hoveringPiece = ship;
        Assert.False(player.RemovePiece());
        ship.GetComponentInChildren<Ship>().m_players.Clear();
        Assert.True(ship.CanBeRemoved());
    }
}
