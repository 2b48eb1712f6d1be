/*
 * Checks that snow layers under cover are cut down or hidden. Piece builds a piece the way a
 * placed one wakes, optionally with a child renderer holding the 4 x 4 m Grid. Begin installs a
 * world generator with a biome function, plus a local player. Kept reads back whichever snow mesh
 * is assigned now. After running frames, the tests expect covered triangles to be cut out of a new
 * mesh and fully covered layers to be disabled. Painted-snow materials must lose their snow only
 * in the mountains. Switching the module off must hand back the original meshes and materials.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using SolveRa;
using UnityEngine;
using Xunit;

public class SnowUnderRoofsTests : GameTest
{
    const string Section = "Snow Under Roofs - General";
    /// <summary>
    /// Shader property id looked up once; the painted-snow test sets and reads it on materials.
    /// </summary>
    static readonly int AddSnow = Shader.PropertyToID("_AddSnow");

    /// <summary>
    /// Shared with SnowToggleTests. The cast fails if the entry's stored type is not T.
    /// </summary>
    internal static ConfigEntry<T> Entry<T>(TelvoRo.Plugin host, string section, string key) =>
        (ConfigEntry<T>)host.Config[new ConfigDefinition(section, key)];

    /// <summary>A flat 4 x 4 m snow layer of 1 m quads: 32 triangles.</summary>
    static Mesh Grid()
    {
        var v = new List<Vector3>();
        var t = new List<int>();
        // 5 x 5 vertices from -2 to 2 m on X and Z, where vertex (x, z) has index x * 5 + z.
        for (int x = 0; x <= 4; x++)
            for (int z = 0; z <= 4; z++)
                v.Add(new Vector3(x - 2, 0, z - 2));
        // Each cell gives two triangles; cell (0,0) gives 0,1,5 and 1,6,5. So 16 cells make 32
        // triangles and 96 indices.
        for (int x = 0; x < 4; x++)
            for (int z = 0; z < 4; z++)
                t.AddRange(new[] { x * 5 + z, x * 5 + z + 1, x * 5 + z + 5, x * 5 + z + 1, x * 5 + z + 6, x * 5 + z + 5 });
        var mesh = new Mesh { vertices = v.ToArray() };
        mesh.SetTriangles(t, 0);
        return mesh;
    }

    /// <summary>A building piece (on the "piece" layer, with a box collider), woken as the game wakes a placed one.</summary>
    internal static WearNTear Piece(string name, Vector3 at, Vector3 size, bool snow = false, params Material[] painted)
    {
        // Created inactive on the piece layer, so WearNTear wakes at SetActive(true) with its
        // view, collider and child already in place.
        var go = new GameObject(name) { layer = LayerMask.NameToLayer("piece") };
        go.SetActive(false);
        go.transform.position = at;
        go.AddComponent<ZNetView>();
        var wear = go.AddComponent<WearNTear>();
        go.AddComponent<BoxCollider>().size = size;
        // A child is made for snow or for painted materials. Only a snow child becomes m_snow; a
        // model child carries the painted materials.
        if (snow || painted.Length > 0)
        {
            var child = new GameObject(snow ? "snow" : "model");
            child.transform.SetParent(go.transform, false);
            child.AddComponent<MeshFilter>().sharedMesh = Grid();
            var r = child.AddComponent<MeshRenderer>();
            r.sharedMaterials = painted;
            if (snow) { wear.m_snow = r; wear.m_snowBuildup = 1f; }
        }
        go.SetActive(true);
        return wear;
    }

    TelvoRo.Plugin Begin(System.Func<float, float, Heightmap.Biome> biome = null)
    {
        // Biome defaults to Meadows everywhere. The painted test passes a function that puts x <
        // 50 in the Mountain biome.
        WorldGenerator.instance = new WorldGenerator { m_biomeAt = biome ?? ((x, z) => Heightmap.Biome.Meadows) };
        var host = Start();
        Player.m_localPlayer = new GameObject("player").AddComponent<Player>();
        return host;
    }

    static Vector3[] Kept(WearNTear wear, out int[] tris)
    {
        // Reads the mesh on the filter now, which after a cut is a different mesh from the one
        // Piece assigned.
        Mesh mesh = wear.m_snow.GetComponent<MeshFilter>().sharedMesh;
        tris = mesh.GetTriangles(0);
        return mesh.vertices;
    }

    [Fact]
    public void RoofCutsTheCoveredSnowAndPieceChangesAreRechecked()
    {
        Begin();
        // This roof spans x -2 to 0 at 3 m, over the floor's left half.
        Piece("roof", new Vector3(-1, 3, 0), new Vector3(2, 0.2f, 6));
        var floor = Piece("wood_floor", Vector3.zero, new Vector3(4, 0.2f, 4), snow: true);
        Mesh original = floor.m_snow.GetComponent<MeshFilter>().sharedMesh;
        Frames.Run(5);
        // Half under the roof: only the 16 outside triangles stay (its own collider is no cover).
        var v = Kept(floor, out int[] tris);
        // 48 indices are 16 triangles, all with x >= 0. The original still holds all 96, so the
        // cut went into a new mesh.
        Assert.Equal(48, tris.Length);
        Assert.All(tris, i => Assert.True(v[i].x >= 0f));
        Assert.True(floor.m_snow.enabled);
        Assert.Equal(96, original.GetTriangles(0).Length);

        // A roof piece over the other half is taken in after a second of quiet: nothing left.
        var roof2 = Piece("roof", new Vector3(1, 3, 0), new Vector3(2, 0.2f, 6), snow: true);
        // 20 frames later the layer is still on; only after 40 more is it off.
        Frames.Run(20);
        Assert.True(floor.m_snow.enabled);
        Frames.Run(40);
        Assert.False(floor.m_snow.enabled);
        // A hidden layer gets its original mesh back.
        Assert.Same(original, floor.m_snow.GetComponent<MeshFilter>().sharedMesh);

        // Removed again: back to the half.
        Object.Destroy(roof2.gameObject);
        Frames.Run(60);
        Kept(floor, out tris);
        Assert.Equal(48, tris.Length);

        // A rock over the rest is no piece: only the sweep around the player sees it.
        new GameObject("rock") { layer = LayerMask.NameToLayer("static_solid") }.AddComponent<BoxCollider>().size = new Vector3(6, 20, 6);
        Frames.Run(5);
        Assert.True(floor.m_snow.enabled);
        // Plain frames do not hide the layer; it goes off only after this call with the extra
        // argument.
        Frames.Run(2, 16f);
        Assert.False(floor.m_snow.enabled);
    }

    [Fact]
    public void CutSettingOffHidesHalfCoveredLayersAndSwitchOffRestores()
    {
        var host = Begin();
        Piece("roof", new Vector3(-1, 3, 0), new Vector3(2, 0.2f, 6));
        var half = Piece("wood_floor", Vector3.zero, new Vector3(4, 0.2f, 4), snow: true);
        // A roof 1 m wide at 38.5 covers x 38 to 39. On the floor spanning 38 to 42, that leaves
        // 24 of 32 triangles: 72 indices.
        Piece("roof", new Vector3(38.5f, 3, 0), new Vector3(1, 0.2f, 6));
        var quarter = Piece("wood_floor", new Vector3(40, 0, 0), new Vector3(4, 0.2f, 4), snow: true);
        Mesh halfMesh = half.m_snow.GetComponent<MeshFilter>().sharedMesh, quarterMesh = quarter.m_snow.GetComponent<MeshFilter>().sharedMesh;
        Frames.Run(5);
        Kept(quarter, out int[] tris);
        Assert.Equal(72, tris.Length);

        // With cutting off, the half-covered layer is hidden, while the quarter-covered one stays
        // on with its original mesh.
        Entry<bool>(host, Section, "Cut snow at the roof edge").Value = false;
        Frames.Run(5);
        Assert.False(half.m_snow.enabled);
        Assert.True(quarter.m_snow.enabled);
        Assert.Same(quarterMesh, quarter.m_snow.GetComponent<MeshFilter>().sharedMesh);

        Entry<bool>(host, Section, "Cut snow at the roof edge").Value = true;
        Frames.Run(5);
        Assert.True(half.m_snow.enabled);
        // The module switch off restores both original meshes and re-enables the hidden layer at
        // once, without a frame.
        Entry<bool>(host, FentetorPlugin.ModulesSection, "Snow Under Roofs").Value = false;
        Assert.Same(halfMesh, half.m_snow.GetComponent<MeshFilter>().sharedMesh);
        Assert.Same(quarterMesh, quarter.m_snow.GetComponent<MeshFilter>().sharedMesh);
        Assert.True(half.m_snow.enabled);
    }

    [Fact]
    public void PaintedSnowComesOffCoveredPiecesInTheMountainsOnly()
    {
        // Left of x 50 is Mountain: the wall at 0 is in the mountains, and the wall at 100 is in
        // Meadows.
        var host = Begin((x, z) => x < 50 ? Heightmap.Biome.Mountain : Heightmap.Biome.Meadows);
        Material Painted(string name)
        {
            var m = new Material((Shader)null) { name = name, shaderKeywords = new[] { "_ADDSNOW_ON" } };
            m.SetFloat(AddSnow, 1f);
            return m;
        }
        // The two materials differ only in name; the asserts treat the one ending in "(Instance)"
        // as the renderer's own.
        Material stone = Painted("stone"), iron = Painted("iron (Instance)");
        Piece("roof", new Vector3(0, 3, 0), new Vector3(5, 0.2f, 5));
        Piece("roof", new Vector3(100, 3, 0), new Vector3(5, 0.2f, 5));
        var wall = Piece("stone_wall", Vector3.zero, new Vector3(4, 0.2f, 4), false, stone, iron).GetComponentInChildren<MeshRenderer>();
        var meadow = Piece("stone_wall", new Vector3(100, 0, 0), new Vector3(4, 0.2f, 4), false, stone).GetComponentInChildren<MeshRenderer>();
        Frames.Run(5);

        // The shared stone gets a copy without snow (others keep theirs); the renderer's own iron is edited in place.
        Material copy = wall.sharedMaterials[0];
        Assert.NotSame(stone, copy);
        Assert.DoesNotContain("_ADDSNOW_ON", copy.shaderKeywords);
        Assert.Equal(0f, copy.GetFloat(AddSnow));
        Assert.Contains("_ADDSNOW_ON", stone.shaderKeywords);
        Assert.Same(iron, wall.sharedMaterials[1]);
        Assert.Empty(iron.shaderKeywords);
        Assert.Equal(0f, iron.GetFloat(AddSnow));
        Assert.Same(stone, meadow.sharedMaterials[0]);

        var paint = Entry<bool>(host, Section, "Painted snow too");
        paint.Value = false;
        Frames.Run(5);
        // Painted snow off puts stone back in slot 0 and restores iron's keyword and its value of
        // 1.
        Assert.Equal(new[] { stone, iron }, wall.sharedMaterials);
        Assert.Contains("_ADDSNOW_ON", iron.shaderKeywords);
        Assert.Equal(1f, iron.GetFloat(AddSnow));

        paint.Value = true;
        Frames.Run(5);
        Assert.NotSame(stone, wall.sharedMaterials[0]);
        // With the module off, the originals are back without running a frame.
        Entry<bool>(host, FentetorPlugin.ModulesSection, "Snow Under Roofs").Value = false;
        Assert.Equal(new[] { stone, iron }, wall.sharedMaterials);
        Assert.Contains("_ADDSNOW_ON", iron.shaderKeywords);
    }

    [Theory]
    [InlineData(WearNTear.MaterialType.HardWood, FootStep.GroundMaterial.Wood)]
    [InlineData(WearNTear.MaterialType.Marble, FootStep.GroundMaterial.Stone)]
    [InlineData(WearNTear.MaterialType.Iron, FootStep.GroundMaterial.Metal)]
    public void FloorsOverDeepSnowDoNotSlowAndSoundOfTheirMaterial(WearNTear.MaterialType material, FootStep.GroundMaterial sound)
    {
        // DeepNorth everywhere, so the character stands in a deep-snow biome wherever it goes.
        Begin((x, z) => Heightmap.Biome.DeepNorth);
        Piece("wood_floor", Vector3.zero, new Vector3(4, 0.2f, 4)).m_materialType = material;
        var go = new GameObject("wolf");
        var c = go.AddComponent<Character>();
        var steps = go.AddComponent<FootStep>();
        c.m_body = go.AddComponent<Rigidbody>();
        c.m_deepSnowSlowMax = 0.6f;
        c.m_lastBiome = Heightmap.Biome.DeepNorth;
        c.m_body.velocity = Vector3.forward;

        // 0.1 m over the 4 x 4 floor: no slow, velocity unchanged, m_deepSnowSlowMax kept, and
        // footsteps sound of the floor's material.
        go.transform.position = new Vector3(1, 0.1f, 1);
        c.UpdateWalking(0.02f);
        Assert.Equal(0f, c.m_deepSnowSlow);
        Assert.Equal(Vector3.forward, c.m_body.velocity);
        Assert.Equal(0.6f, c.m_deepSnowSlowMax);
        Assert.Equal(sound, steps.GetGroundMaterial(c, go.transform.position));

        // A throwing update still gets its slow back.
        c.m_body = null;
        // A null body makes the update throw, and m_deepSnowSlowMax must still read 0.6
        // afterwards.
        Assert.Throws<System.NullReferenceException>(() => c.UpdateGroundContact(0.02f));
        Assert.Equal(0f, c.m_deepSnowSlow);
        Assert.Equal(0.6f, c.m_deepSnowSlowMax);

        // On bare snow nothing changes.
        c.m_body = go.GetComponent<Rigidbody>();
        // At x 10 the floor is out of reach: the slow reaches its maximum of 0.6, and footsteps
        // report DeepSnow.
        go.transform.position = new Vector3(10, 0.1f, 1);
        c.UpdateGroundContact(0.02f);
        Assert.Equal(0.6f, c.m_deepSnowSlow);
        Assert.Equal(FootStep.GroundMaterial.DeepSnow, steps.GetGroundMaterial(c, go.transform.position));
    }
}
