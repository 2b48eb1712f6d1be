/*
 * Checks the Terrain Tools module on one 65 x 65 Heightmap tile sampled from a height function.
 * The hoe PieceTable holds level, raise and cultivate pieces whose TerrainOp settings are filled
 * in Prefab. Click selects a piece and places it at ground height through Player.PlacePiece, and H
 * reads back the world height. Press and Wheel hold a key for one frame, with Wheel also
 * scrolling. The tests set Terrain Tools entries and compare heights at fixed points, the player's
 * last message, the hoe's pieces and the outline.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using SolveRa;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class TerrainToolsTests : GameTest
{
    TelvoRo.Plugin _host;
    Player _player;
    PieceTable _hoe;
    /// <summary>
    /// Filled by World and read by Click, Tool and the asserts.
    /// </summary>
    Piece _level, _raise, _cultivate;

    /// <summary>The plugin and a world: a tile of ground at the origin shaped by height(x, z), the hoe with Level
    /// ground (level 2 m, smooth 4 m), a raise piece and a cultivate piece, and the local player.</summary>
    void World(Func<float, float, float> height)
    {
        _host = Start();
        Tile(0f, height);
        var prefabs = new GameObject("prefabs");
        // The parent is inactive, so the templates under it never wake as live objects.
        prefabs.SetActive(false);
        _level = Prefab(prefabs, "mud_road_v2", s => { s.m_level = s.m_smooth = s.m_paintCleared = true; s.m_smoothRadius = 4f; });
        _raise = Prefab(prefabs, "raise_v2", s => { s.m_raise = true; s.m_raiseDelta = 3f; });
        _cultivate = Prefab(prefabs, "cultivate_v2", s => { s.m_smooth = s.m_paintCleared = true; s.m_smoothRadius = 3f; s.m_paintType = TerrainModifier.PaintType.Cultivate; });
        var hoe = new GameObject("Hoe");
        hoe.transform.SetParent(prefabs.transform);
        _hoe = hoe.AddComponent<PieceTable>();
        _hoe.m_pieces.AddRange(new[] { _level.gameObject, _raise.gameObject, _cultivate.gameObject });
        // The table is reachable both through the hoe item listed in ObjectDB and as the player's
        // m_buildPieces.
        hoe.AddComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = _hoe;
        new GameObject("ObjectDB").AddComponent<ObjectDB>().m_items.Add(hoe);
        new GameObject("ZNetScene").AddComponent<ZNetScene>();
        _player = new GameObject("Player").AddComponent<Player>();
        _player.m_buildPieces = _hoe;
        _hoe.m_selectedPiece = _level;
        Frames.Run();
    }

    static Heightmap Tile(float x, Func<float, float, float> height)
    {
        var tile = new GameObject("tile").AddComponent<Heightmap>();
        tile.transform.position = new Vector3(x, 0f, 0f);
        // Index j * 65 + i maps to local x = i - 32 and z = j - 32. So a 0.2 z slope gives heights
        // from -6.4 to 6.4. Base and current heights are equal, so no cell starts out changed.
        for (int j = 0; j <= 64; j++)
            for (int i = 0; i <= 64; i++)
                tile.m_baseHeights[j * 65 + i] = tile.m_heights[j * 65 + i] = height(i - 32, j - 32);
        return tile;
    }

    static Piece Prefab(GameObject parent, string name, Action<TerrainOp.Settings> settings)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform);
        var piece = go.AddComponent<Piece>();
        piece.m_name = name;
        new GameObject("net").AddComponent<ZNetView>().transform.SetParent(go.transform);
        settings(go.AddComponent<TerrainOp>().m_settings);
        return piece;
    }

    static float H(float x, float z)
    {
        var p = new Vector3(x, 0f, z);
        // FindHeightmap picks the tile under the point; the bool result of GetWorldHeight is
        // ignored.
        Heightmap.FindHeightmap(p).GetWorldHeight(p, out float h);
        return h;
    }

    void Click(Piece piece, float x, float z)
    {
        _hoe.m_selectedPiece = piece;
        _player.PlacePiece(piece, new Vector3(x, H(x, z), z), Quaternion.identity, true, false);
    }

    static void Press(KeyCode key)
    {
        // The key is released without running another frame, so the next frame sees it up.
        Input.SetKey(key, true);
        Frames.Run();
        Input.SetKey(key, false);
    }

    static void Wheel(KeyCode key, float notches)
    {
        Input.SetKey(key, true);
        ZInput.SetMouseScrollWheel(notches);
        Frames.Run();
        Input.SetKey(key, false);
    }

    void Set(string section, string key, object value) =>
        _host.Config[new ConfigDefinition("Terrain Tools - " + section, key)].BoxedValue = value;

    /// <summary>
    /// The added pieces are found by the prefab name prefix fentetor_terrain_ plus the id.
    /// </summary>
    Piece Tool(string id) => _hoe.m_pieces.Single(p => p.name == "fentetor_terrain_" + id).GetComponent<Piece>();

    /// <summary>
    /// The ground rises 0.2 m per metre of z. It becomes 0 inside the 2 m level radius and keeps
    /// its 1 m at z 5, past the 4 m smooth radius. Strength 0 gives 0.253 at 3 m and the untouched
    /// 0.8 at 4 m; 50 halves both, and 100 flattens the ring to 0.
    /// </summary>
    [Theory]
    [InlineData(0, 0.253125f, 0.8f)]
    [InlineData(50, 0.1265625f, 0.4f)]
    [InlineData(100, 0f, 0f)]
    public void LevelGroundFlattensItsRingByTheStrength(int strength, float atThree, float atFour)
    {
        World((x, z) => 0.2f * z);
        Set("Level ground", "Level strength", strength);
        Click(_level, 0f, 0f);
        Assert.Equal(0f, H(0f, 2f), 4);
        Assert.Equal(atThree, H(0f, 3f), 4);
        Assert.Equal(atFour, H(0f, 4f), 4);
        Assert.Equal(1f, H(0f, 5f), 4);
    }

    /// <summary>
    /// The cultivator smooths within 3 m. Excluded, z 2 keeps a smoothed 0.1185; included, strength
    /// 100 flattens it to 0.
    /// </summary>
    [Theory]
    [InlineData(false, 0.1185185f)]
    [InlineData(true, 0f)]
    public void TheCultivatorLevelsOnlyWhenIncluded(bool include, float atTwo)
    {
        World((x, z) => 0.2f * z);
        Set("Level ground", "Level strength", 100);
        Set("Level ground", "Include cultivator", include);
        Click(_cultivate, 0f, 0f);
        Assert.Equal(atTwo, H(0f, 2f), 4);
    }

    /// <summary>
    /// Three clicks of step 3, read 1 m from the centre. A limit of 8 stops the third click at 8,
    /// while with 20 the full 9 or -9 is reached.
    /// </summary>
    [Theory]
    [InlineData(8f, 3f, 8f)]
    [InlineData(20f, 3f, 9f)]
    [InlineData(20f, -3f, -9f)]
    public void RaisingAndDiggingStopAtTheHeightLimit(float limit, float step, float after)
    {
        World((x, z) => 0f);
        Set("Level ground", "Max height change (m)", limit);
        _raise.GetComponent<TerrainOp>().m_settings.m_raiseDelta = step;
        for (int i = 0; i < 3; i++) Click(_raise, 0f, 0f);
        Assert.Equal(after, H(0f, 1f), 4);
    }

    [Fact]
    public void TheSizeKeyAndWheelResizeTheHeldTool()
    {
        World((x, z) => 0.2f * z);
        Set("Tools", "Max radius (m)", 5f);
        Input.SetKey(KeyCode.LeftShift, true);
        ZInput.SetMouseScrollWheel(1f);
        Frames.Run();
        // While Shift is down, the scroll is held back (0), and it reads 1 again after release.
        Assert.Equal(0f, ZInput.GetMouseScrollWheel());
        Input.SetKey(KeyCode.LeftShift, false);
        Assert.Equal(1f, ZInput.GetMouseScrollWheel());
        // Each notch adds 0.5 m to the 4 m radius, capped by the 5 m maximum: 4.5, then 5, then
        // still 5. The downward notch leaves 4.5 for the click.
        Assert.Equal("mud_road_v2: 4.5 m", _player.m_messages.Last());
        Wheel(KeyCode.LeftShift, 1f);
        Wheel(KeyCode.LeftShift, 1f);
        Assert.Equal("mud_road_v2: 5 m", _player.m_messages.Last());
        Wheel(KeyCode.LeftShift, -1f);

        Click(_level, 0f, 0f);
        Wheel(KeyCode.LeftShift, -1f);
        Assert.Equal("mud_road_v2: 4 m", _player.m_messages.Last());
        // The click used 4.5 m, so 4 m from the centre is partly smoothed rather than the
        // untouched 0.8. Shrinking to 4 afterwards does not undo it.
        Assert.Equal(0f, H(0f, 2f), 4);
        Assert.InRange(H(0f, 4f), 0.1f, 0.79f);
        Assert.Equal(1f, H(0f, 5f), 4);
    }

    [Fact]
    public void TheSquareKeyMakesEveryToolSquareOnTheGrid()
    {
        World((x, z) => 0.2f * z);
        // The square click at (0.3, 0.2) sits on the grid. (2, 2), 2.83 m out, reads 0 inside the
        // level square, and (3, 3) gets 0.253. After G again, x 20 is round, so (23, 3), 4.24 m
        // out, keeps 0.6.
        Press(KeyCode.G);
        Assert.Equal("Square", _player.m_messages.Last());
        Click(_level, 0.3f, 0.2f);
        Press(KeyCode.G);
        Assert.Equal("Round", _player.m_messages.Last());
        Click(_level, 20f, 0f);

        Assert.Equal(0f, H(2f, 2f), 4);
        Assert.Equal(0.253125f, H(3f, 3f), 4);
        Assert.Equal(0.6f, H(23f, 3f), 4);
    }

    [Fact]
    public void TheSteadyOutlineSitsOnTheGroundAroundTheGhost()
    {
        World((x, z) => 0.2f * z);
        var ghost = new GameObject("ghost");
        ghost.transform.position = new Vector3(0.4f, 0f, 0.2f);
        var sparks = new GameObject("sparks").AddComponent<ParticleSystemRenderer>();
        sparks.transform.SetParent(ghost.transform);
        var ghostOnly = new GameObject("_GhostOnly");
        ghostOnly.transform.SetParent(ghost.transform);
        ghostOnly.AddComponent<ParticleSystem>();
        new GameObject("camera").AddComponent<GameCamera>();
        // m_placementGhost is private and is set by reflection, so the next frame sees a ghost.
        Traverse.Create(_player).Field("m_placementGhost").SetValue(ghost);
        Frames.Run();

        var line = Object.FindObjectOfType<LineRenderer>();
        Assert.True(line.enabled);
        Assert.False(sparks.enabled);
        // 48 points around the 4 m radius. Point 0 lies on z 0, where ground is 0, and point 12, a
        // quarter turn on, lies where the slope gives 0.8; both sit 0.08 above the ground.
        Assert.Equal(48, line.positionCount);
        Assert.Equal(new Vector3(4f, 0.08f, 0f), line.GetPosition(0));
        Assert.Equal(0.88f, line.GetPosition(12).y, 4);

        Set("Tools", "Steady outline", false);
        Frames.Run();
        Assert.False(line.enabled);
        // Switched off, the outline hides and the ghost's particle renderer is enabled again.
        Assert.True(sparks.enabled);
    }

    [Fact]
    public void TheNewPiecesStandInTheHoeTableUntilSwitchedOff()
    {
        World((x, z) => 0f);
        var ids = new[] { "smooth", "slope", "raise", "lower", "reset" };
        // The five added pieces carry icons and names, and the raise copy keeps no ZNetView. The
        // module off shrinks the hoe to its three pieces.
        Assert.All(ids, id => Assert.NotNull(Tool(id).m_icon));
        Assert.Equal(new[] { "Smooth", "Slope", "Raise", "Lower", "Reset" }, ids.Select(id => Tool(id).m_name));
        Assert.Empty(Tool("raise").GetComponentsInChildren<ZNetView>(true));

        _host.Config[new ConfigDefinition(FentetorPlugin.ModulesSection, "Terrain Tools")].BoxedValue = false;
        Assert.Equal(3, _hoe.m_pieces.Count);
    }

    [Fact]
    public void TheNewToolsDoWhatTheirNamesSay()
    {
        // Ground is 1 on the band |x| <= 8 for z >= 0 and on one spike at (-20, 0), and 0
        // elsewhere.
        World((x, z) => x == -20 && z == 0 ? 1f : Math.Abs(x) <= 8 && z >= 0 ? 1f : 0f);
        Click(Tool("smooth"), -20f, 0f);
        Assert.InRange(H(-20f, 0f), 0.1f, 0.9f);
        Assert.InRange(H(-19f, 0f), 0.01f, 0.9f);

        Click(Tool("slope"), 0f, 0f);
        // Slope must rise strictly from z -2 to z 1 across the band's edge at z 0, staying between
        // 0 and 1.
        Assert.True(0f < H(0f, -2f) && H(0f, -2f) < H(0f, -1f) && H(0f, -1f) < H(0f, 0f) && H(0f, 0f) < H(0f, 1f) && H(0f, 1f) < 1f);

        Click(Tool("raise"), 20f, 0f);
        // Raise adds 0.25 at (21, 1). Ctrl and the wheel change the step to 0.3, so lowering gives
        // 0.25 - 0.3 = -0.05.
        Assert.Equal(0.25f, H(21f, 1f), 4);
        Wheel(KeyCode.LeftControl, 1f);
        Assert.Equal("Step: 0.3 m", _player.m_messages.Last());
        Click(Tool("lower"), 20f, 0f);
        Assert.Equal(-0.05f, H(21f, 1f), 4);

        Click(_level, 20f, 0f);
        // The paint array is read once and checked again after reset, so reset must clear it in
        // place.
        bool[] paint = AccessTools.FieldRefAccess<TerrainComp, bool[]>("m_modifiedPaint")(Heightmap.FindHeightmap(Vector3.zero).GetAndCreateTerrainCompiler());
        Assert.Contains(true, paint);
        Click(Tool("reset"), 20f, 0f);
        Assert.Equal(0f, H(21f, 1f), 4);
        Assert.DoesNotContain(true, paint);
    }

    [Fact]
    public void AClickOnTerrainOwnedElsewhereChangesTheOwnersTerrainTheSameWay()
    {
        World((x, z) => 0.2f * z);
        Tile(100f, (x, z) => 0.2f * z);
        TerrainComp client = Heightmap.FindHeightmap(new Vector3(100f, 0f, 0f)).GetAndCreateTerrainCompiler();
        var view = client.GetComponent<ZNetView>();
        view.m_ownerCopy = Object.Instantiate(client.gameObject).GetComponent<ZNetView>();
        // The second tile's terrain belongs to owner 2 and has an owner copy.
        view.GetZDO().m_owner = 2;
        Press(KeyCode.G);
        Wheel(KeyCode.LeftShift, 1f);
        foreach (float x in new[] { 0f, 100f })
        {
            Click(_level, x, 0f);
            Click(Tool("raise"), x, -10f);
        }
        _hoe.m_selectedPiece = _level;
        Wheel(KeyCode.LeftShift, -1f);
        Press(KeyCode.G);

        // Square clicks at the wider radius must shape both tiles identically. (104, 4) leaves
        // 0.8, and raise at z -10 turns -2 into -1.75.
        for (int z = -12; z <= 5; z++)
            for (int x = -5; x <= 5; x++)
                Assert.Equal(H(x, z), H(100f + x, z), 4);
        Assert.NotEqual(0.8f, H(104f, 4f), 3);
        Assert.Equal(-1.75f, H(100f, -10f), 4);
    }

    [Fact]
    public void WithAnotherTerrainModOnlyLevelStrengthAndTheLimitRun()
    {
        // With another plugin's info registered, the size key does nothing and no pieces are
        // added, but level strength still flattens 4 m.
        Chainloader.PluginInfos["terrahoe"] = new PluginInfo();
        World((x, z) => 0.2f * z);
        Wheel(KeyCode.LeftShift, 1f);
        Assert.Empty(_player.m_messages);
        Assert.Equal(3, _hoe.m_pieces.Count);
        Set("Level ground", "Level strength", 100);
        Click(_level, 0f, 0f);
        Assert.Equal(0f, H(0f, 4f), 4);
    }

    [Fact]
    public void LevelStrengthSettingsComeOverOnceOnTheFirstStart()
    {
        // A config written before the first Start has a section named Level Strength - Level
        // ground. Its three values appear under Terrain Tools - Level ground.
        System.IO.File.WriteAllText(CfgPath, "[Level Strength - Level ground]\n\nLevel strength = 40\nMax height change (m) = 20\nInclude cultivator = true\n");
        _host = Start();
        ConfigEntryBase Entry(string key) => _host.Config[new ConfigDefinition("Terrain Tools - Level ground", key)];
        Assert.Equal(new object[] { 40, 20f, true }, new[] { "Level strength", "Max height change (m)", "Include cultivator" }.Select(k => Entry(k).BoxedValue));

        Entry("Level strength").BoxedValue = 10;
        // Destroys every root object, inactive ones included, and resets the chainloader, so the
        // second Start runs on an empty scene.
        foreach (var t in Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            if (t && t.parent == null) Object.DestroyImmediate(t.gameObject);
        Chainloader.Reset();
        _host = Start();
        // The stored 10 survives the restart, so the values are copied over only once.
        Assert.Equal(10, Entry("Level strength").BoxedValue);
    }
}
