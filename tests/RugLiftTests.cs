using System.IO;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class RugLiftTests : BuildGame
{
    static readonly string[] Variants = { "", "_x2", "_x3", "_wall", "_wall_side" };
    CraftingStation _bench;
    TelvoRo.Plugin _host;

    /// <summary>Loads with Nordic Rugs, then the game scene comes up (ObjectDB and ZNetScene): Jotunn registers the pieces into the hammer.</summary>
    PieceTable Game(string cfg = "")
    {
        File.WriteAllText(CfgPath, cfg);
        _host = Start(typeof(NordicRugs.Plugin).Assembly);
        _bench = Prefab<CraftingStation>("piece_workbench");
        var hammer = Prefab<ItemDrop>("Hammer");
        var table = hammer.m_itemData.m_shared.m_buildPieces = Prefab<PieceTable>("_HammerPieceTable");
        table.m_pieces.Add(Prefab<Piece>("wood_floor").gameObject);
        var other = Prefab<Piece>("piece_other").gameObject;
        PieceManager.Instance.AddPiece(new CustomPiece(other, false, new PieceConfig { PieceTable = "Hammer" }));
        var game = new GameObject("_GameMain");
        game.SetActive(false);
        game.AddComponent<ObjectDB>().m_items.AddRange(new[] { "WolfPelt", "LinenThread", "Coal" }.Select(n => Prefab<ItemDrop>(n).gameObject).Append(hammer.gameObject));
        game.AddComponent<ZNetScene>().m_prefabs.Add(_bench.gameObject);
        game.SetActive(true);
        return table;
    }

    static Piece Rug(PieceTable table, string name) => table.m_pieces.Single(p => p.name == name).GetComponent<Piece>();
    static Transform Mesh(Piece piece) => piece.transform.Find("NordicRugMesh");

    static void At(GameObject ghost, Vector3 position, float yaw)
    {
        Assert.True(ghost.transform.position == position, ghost.transform.position.ToString());
        Assert.True(Quaternion.Angle(ghost.transform.rotation, Quaternion.Euler(0f, yaw, 0f)) < 0.01f, ghost.transform.eulerAngles.ToString());
    }

    [Fact]
    public void WallAndLargeRugsCopyTheRug()
    {
        var table = Game();
        var wall = Rug(table, "nr_rug_parnu_100_wall");
        Assert.Equal(("Parnu rug (wall)", "$nr_description", Piece.PieceCategory.Furniture, _bench), (wall.m_name, wall.m_description, wall.m_category, wall.m_craftingStation));
        Assert.Equal(new[] { ("LinenThread", 5), ("Coal", 1) }, wall.m_resources.Select(r => (r.m_resItem.name, r.m_amount)));
        Assert.Equal(Quaternion.Euler(-90f, 0f, 0f), Mesh(wall).localRotation);
        Assert.Equal(new Vector3(2f, 3f, 0.02f), wall.GetComponent<BoxCollider>().size);
        Assert.Equal(new Vector3(3f, 2f, 0.02f), Rug(table, "nr_rug_parnu_100_wall_side").GetComponent<BoxCollider>().size);
        var large = Rug(table, "nr_rug_parnu_100_x3");
        Assert.Equal(("Parnu rug (3x)", new Vector3(3f, 1f, 3f)), (large.m_name, large.transform.localScale));
        Assert.Equal(new[] { 45, 9 }, large.m_resources.Select(r => r.m_amount));
        Assert.Equal("$nr_fur_description", Rug(table, "nr_rug_wolf_x2").m_description);
    }

    [Theory]
    [InlineData("", "_x2,_x3,_wall,_wall_side")]
    [InlineData("[Rug Lift - Wall rugs]\nAdd sideways wall versions = false\n", "_x2,_x3,_wall")]
    [InlineData("[Rug Lift - Wall rugs]\nAdd wall versions = false\n", "_x2,_x3")]
    [InlineData("[Rug Lift - Large rugs]\nAdd large versions = false\n", "_wall,_wall_side")]
    public void SettingsChooseTheVersions(string cfg, string made)
    {
        var table = Game(cfg);
        foreach (var rug in NordicRugs.RugCatalog.All)
            foreach (var suffix in Variants.Skip(1))
                Assert.Equal(made.Split(',').Contains(suffix), table.m_pieces.Any(p => p.name == rug.PrefabName + suffix));
    }

    [Fact]
    public void RugsStandTogetherInTheHammer()
    {
        var table = Game();
        var rugs = new[] { "nr_rug_aurora", "nr_rug_wolf", "nr_rug_parnu_100" }.SelectMany(r => Variants.Select(v => r + v));
        Assert.Equal(rugs.Prepend("wood_floor").Append("piece_other"), table.m_pieces.Select(p => p.name));
    }

    [Fact]
    public void FloorRugsAreLifted()
    {
        var table = Game();
        var rug = Object.Instantiate(Rug(table, "nr_rug_wolf").gameObject).GetComponent<Piece>();
        var large = Object.Instantiate(Rug(table, "nr_rug_wolf_x2").gameObject).GetComponent<Piece>();
        var wall = Object.Instantiate(Rug(table, "nr_rug_wolf_wall").gameObject).GetComponent<Piece>();
        Assert.Equal(0.03f, Mesh(rug).localPosition.y, 5);
        Set(_host, "Rug Lift - General", "Lift (m)", 0.08f);
        Assert.Equal(new[] { 0.08f, 0.08f }, new[] { Mesh(rug).localPosition.y, Mesh(large).localPosition.y });
        Assert.Equal(new Vector3(0f, 0f, -0.005f), Mesh(wall).localPosition);
    }

    [Fact]
    public void WallRugGhostHangsOffTheWall()
    {
        var table = Game();
        var player = Builder(Prefab<Piece>("wood_wall").gameObject);
        var wall = new GameObject("wall").AddComponent<BoxCollider>();
        (wall.transform.position, wall.size) = (new Vector3(3f, 1.5f, 0f), new Vector3(0.2f, 4f, 4f));
        Set(_host, "Rug Lift - Wall rugs", "Gap from wall (m)", 0.1f);
        Aim(new Vector3(0f, 1.5f, 0f), Quaternion.Euler(0f, 90f, 0f));
        player.UpdatePlacementGhost(false);
        At(Ghost(player), new Vector3(2.9f, 1.5f, 0f), 0f);

        Object.Destroy(Ghost(player));
        player.m_buildPieces = table;
        table.m_selectedPiece = Rug(table, "nr_rug_aurora_wall_side");
        player.UpdatePlacementGhost(false);
        At(Ghost(player), new Vector3(2.8f, 1.5f, 0f), 90f);
        Aim(new Vector3(1f, 5f, 1f), Quaternion.Euler(90f, 0f, 0f));
        player.UpdatePlacementGhost(false);
        At(Ghost(player), new Vector3(1f, 0.1f, 1f), 0f);
    }
}
