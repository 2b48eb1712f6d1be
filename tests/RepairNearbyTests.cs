/*
 * Tests the Repair Nearby module. Pieces and spawners are placed on the x axis around a local
 * player at the origin, a numpad plus press is simulated, and health values and the player's
 * messages are checked. Piece health is written straight into WearNTear's private field. Spawner
 * health lives in the ZDO under the hashed "health" key. Biomes come from a WorldGenerator whose
 * m_biomeAt delegate each test replaces.
 */
using System.IO;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;

public class RepairNearbyTests : GameTest
{
    /// <summary>
    /// The same stable hash is used for both writing and reading spawner health, so the module and
    /// the test agree on the key.
    /// </summary>
    static readonly int Health = "health".GetStableHashCode();

    /// <summary>
    /// A SpawnArea child marks the object as a spawner; with spawner false it is just a
    /// destructible object.
    /// </summary>
    static ZNetView Spawner(float x, float health, bool spawner = true)
    {
        var go = new GameObject("spawner");
        go.transform.position = new Vector3(x, 0f, 0f);
        var view = go.AddComponent<ZNetView>();
        go.AddComponent<Destructible>();
        if (spawner) new GameObject("spawn").AddComponent<SpawnArea>().transform.SetParent(go.transform);
        view.GetZDO().Set(Health, health);
        return view;
    }

    static float HealthOf(ZNetView v) => v.GetZDO().GetFloat(Health);

    /// <summary>
    /// Gives by-ref access to the private m_healthNow, so the test can both set and read piece
    /// health.
    /// </summary>
    static readonly AccessTools.FieldRef<WearNTear, float> HealthNow = AccessTools.FieldRefAccess<WearNTear, float>("m_healthNow");

    static WearNTear Piece(float x, float health)
    {
        var piece = new GameObject("piece").AddComponent<WearNTear>();
        piece.transform.position = new Vector3(x, 0f, 0f);
        HealthNow(piece) = health;
        return piece;
    }

    static void Set<T>(TelvoRo.Plugin host, string section, string key, T value) =>
        ((ConfigEntry<T>)host.Config[new ConfigDefinition("Repair Nearby - " + section, key)]).Value = value;

    static Player Me()
    {
        Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
        return Player.m_localPlayer;
    }

    static void Press()
    {
        Input.SetKey(KeyCode.KeypadPlus, true);
        Frames.Run();
        Input.SetKey(KeyCode.KeypadPlus, false);
        // Extra frames after the release, before the asserts.
        Frames.Run(30);
    }

    [Fact]
    public void KeyRepairsDamagedPiecesInRadius()
    {
        Start();
        var me = Me();
        // Pieces at 10 m, at exactly 100 m, at 150 m, and one already at full health.
        WearNTear near = Piece(10f, 40f), edge = Piece(-100f, 99f), far = Piece(150f, 40f), whole = Piece(5f, 100f);
        Press();
        // The piece at 100 m is healed, so the radius is inclusive; the piece at 150 m stays at
        // 40.
        Assert.Equal(new[] { 100f, 100f, 40f, 100f }, new[] { HealthNow(near), HealthNow(edge), HealthNow(far), HealthNow(whole) });
        Press();
        // Only the two damaged pieces in range are counted, and the second press finds nothing
        // left to repair.
        Assert.Equal(new[] { "Repaired 2 building pieces within 100 m", "Nothing to repair within 100 m" }, me.m_messages);
    }

    [Theory]
    [InlineData("off")]
    [InlineData("chat")]
    [InlineData("console")]
    [InlineData("text")]
    [InlineData("menu")]
    [InlineData("search")]
    public void KeyDoesNothingWhileTypingPausedOrOff(string state)
    {
        var host = Start();
        var me = Me();
        WearNTear piece = Piece(0f, 40f);
        var ui = new GameObject("Hud").AddComponent<Hud>();
        ui.m_buildUi = new GameObject("BuildUi").AddComponent<BuildUi>();
        // "off" uses the module's own Enabled entry instead of an open UI.
        if (state == "off") Set(host, "General", "Enabled", false);
        if (state == "chat") new GameObject("Chat").AddComponent<Chat>();
        if (state == "console") new GameObject("Console").AddComponent<Console>();
        if (state == "text") new GameObject("TextInput").AddComponent<TextInput>();
        if (state == "menu") new GameObject("Menu").AddComponent<Menu>();
        if (state == "search") ui.m_buildUi.SearchFieldFocused = true;
        Press();
        Assert.Empty(me.m_messages);
        Assert.Equal(40f, HealthNow(piece));
    }

    [Fact]
    public void KeyHealsSpawnersOfSwitchedBiomes()
    {
        var host = Start();
        var me = Me();
        Set(host, "Repair spawners", "Swamp", true);
        // The biome is Swamp for x below 50 and Meadows beyond, so only the spawner at 10 m is in
        // a switched-on biome.
        WorldGenerator.instance = new WorldGenerator { m_biomeAt = (x, z) => x < 50f ? Heightmap.Biome.Swamp : Heightmap.Biome.Meadows };
        ZNetView swamp = Spawner(10f, 0.5f), meadow = Spawner(60f, 0.5f);
        // The 20 m object has no SpawnArea, and the 30 m spawner is at 0 health, which is treated
        // as destroyed.
        ZNetView rock = Spawner(20f, 0.5f, false), broken = Spawner(30f, 0f);
        // Another peer owns the swamp spawner, and the module must take ownership before writing
        // its health.
        swamp.GetZDO().m_owner = 2;
        Press();
        // Only the swamp spawner is healed, from 0.5 to 1; the others keep their health.
        Assert.Equal(new[] { 1f, 0.5f, 0.5f, 0f }, new[] { HealthOf(swamp), HealthOf(meadow), HealthOf(rock), HealthOf(broken) });
        Assert.True(swamp.IsOwner());
        Assert.Equal("Repaired 1 spawners within 100 m", Assert.Single(me.m_messages));
    }

    /// <summary>
    /// A hit of 0.25 on full health leaves 0.75 unless the target is a spawner in a protected
    /// biome, in which case it stays at 1. Both the direct Damage path and the RPC path are
    /// checked.
    /// </summary>
    [Theory]
    [InlineData("Damage", true, true, 1f)]
    [InlineData("RPC_Damage", true, true, 1f)]
    [InlineData("Damage", false, true, 0.75f)]
    [InlineData("Damage", true, false, 0.75f)]
    public void ProtectedSpawnersTakeNoDamage(string method, bool protect, bool spawner, float left)
    {
        var host = Start();
        Set(host, "Protect spawners", "Ashlands", protect);
        WorldGenerator.instance = new WorldGenerator { m_biomeAt = (x, z) => Heightmap.Biome.AshLands };
        ZNetView view = Spawner(0f, 1f, spawner);
        var target = view.GetComponent<Destructible>();
        var hit = new HitData { m_damage = 0.25f };
        if (method == "Damage") target.Damage(hit); else target.RPC_Damage(7L, hit);
        Assert.Equal(left, HealthOf(view));
    }

    [Fact]
    public void OldTotemSwitchesCarryOverToEveryBiome()
    {
        // Writes the old single section with two switches, whose values must spread to every
        // per-biome switch.
        File.WriteAllText(CfgPath, "[Repair Nearby - Spawn totems]\n\nRepair spawn totems = true\nProtect spawn totems = false\n");
        var host = Start();
        foreach (string biome in new[] { "Meadows", "Black Forest", "Swamp", "Mountains", "Plains", "Mistlands", "Ashlands", "Deep North" })
        {
            Assert.True(((ConfigEntry<bool>)host.Config[new ConfigDefinition("Repair Nearby - Repair spawners", biome)]).Value);
            Assert.False(((ConfigEntry<bool>)host.Config[new ConfigDefinition("Repair Nearby - Protect spawners", biome)]).Value);
        }
        // After migration, the old section is gone from the saved file.
        Assert.DoesNotContain("Spawn totems", File.ReadAllText(CfgPath));
    }
}
