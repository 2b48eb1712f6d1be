// Wood Swap: the tools, one piece and a whole building swapped to another wood, chests that pay, the Roof Swap carry-over.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using SolveRa;
using UnityEngine;
using Xunit;

public class WoodSwapTests : BuildWorld
{
    /// <summary>
    /// Config section name that every setting lookup in these tests uses; the Roof Swap test
    /// expects the old Roof Swap values to be copied into it.
    /// </summary>
    const string Section = "Wood Swap - Wood Swap";
    readonly ItemDrop _wood, _log;
    readonly Piece _wall, _logWall, _ashWall, _chest;
    readonly GameObject _bench;

    public WoodSwapTests()
    {
        _wood = Item("Wood");
        _log = Item("RoundLog");
        _bench = Prefab("piece_workbench");
        // The walls point their m_craftingStation at this station, and the "nobench" case expects
        // its name in "Needs a Workbench nearby".
        _bench.AddComponent<CraftingStation>().m_name = "Workbench";
        // The same 2 m wall: the wood one stands on its pivot, the log one is centred on it; the ash one has no matching points.
        _wall = Wall("woodwall", "Wood wall", _wood, 0f, new[] { -1f, 1f });
        // With bottom -1 the log wall's points sit at y -1 and 1 around its pivot, while the wood
        // wall's sit at 0 and 2, so a swap must shift the new piece for the world positions to
        // line up.
        _logWall = Wall("wood_wall_log", "Log wall", _log, -1f, new[] { -1f, 1f });
        // Its points make three columns instead of two, so no wall shape matches it; the "ashwood"
        // case expects "Nothing to change to Ashwood".
        _ashWall = Wall("ashwood_wall", "Ash wall", _wood, 0f, new[] { -1f, 0f, 1f });
        // The Container makes this prefab both a store that can pay for swaps and a target that
        // the "chest" case expects to be refused.
        _chest = PiecePrefab("piece_chest_wood", "Chest", (_wood, 10));
        _chest.gameObject.AddComponent<Container>();
    }

    /// <summary>
    /// Builds a wall costing 2 of the given item, with its collider centred 1 m above the bottom
    /// and a snap point at each x on both the bottom and top edge; for example, xs {-1, 1} and
    /// bottom 0 give (-1,0), (-1,2), (1,0) and (1,2).
    /// </summary>
    Piece Wall(string prefab, string name, ItemDrop cost, float bottom, float[] xs)
    {
        var piece = PiecePrefab(prefab, name, (cost, 2));
        piece.gameObject.GetComponent<BoxCollider>().center = new Vector3(0f, bottom + 1f, 0f);
        piece.gameObject.AddComponent<WearNTear>();
        piece.gameObject.AddComponent<ZNetView>();
        piece.m_craftingStation = _bench.GetComponent<CraftingStation>();
        foreach (float x in xs)
            foreach (float y in new[] { bottom, bottom + 2f })
            {
                // Piece.GetSnapPoints collects children tagged "snappoint", which is how the tests
                // read the points back.
                var point = new GameObject("snappoint") { tag = "snappoint" };
                point.transform.SetParent(piece.transform, false);
                point.transform.localPosition = new Vector3(x, y, 0f);
            }
        return piece;
    }

    /// <summary>Started, with the log wall known, a workbench by the player and a Wood Swap tool in hand.</summary>
    ItemDrop.ItemData Ready(bool known = true, bool bench = true)
    {
        Start();
        // Runs the startup frames before the player's recipes or hand are changed.
        Frames.Run();
        // Writes straight into the private recipe set; passing known false leaves Log wall locked
        // for the "unknown" case.
        if (known) AccessTools.FieldRefAccess<Player, HashSet<string>>("m_knownRecipes")(Player).Add("Log wall");
        if (bench) Object.Instantiate(_bench, Vector3.zero, Quaternion.identity);
        var hammer = new ItemDrop.ItemData();
        // Durability is switched on so the test can check the wear a swap causes.
        hammer.m_shared.m_useDurability = true;
        Player.m_rightItem = hammer;
        return hammer;
    }

    Container Chest(Vector3 at, int logs)
    {
        var chest = Build(_chest, at).GetComponent<Container>();
        Give(chest.GetInventory(), _log, logs);
        return chest;
    }

    /// <summary>
    /// Only player-placed copies are counted, so the prefab templates never match.
    /// </summary>
    static List<Piece> Built(string prefab) =>
        Object.FindObjectsByType<Piece>(FindObjectsSortMode.None).Where(p => p.IsPlacedByPlayer() && Utils.GetPrefabName(p.gameObject) == prefab).ToList();
    /// <summary>
    /// Sums stacks on the ground by their shared item name, which is how the wood refunded from a
    /// swapped wall is counted.
    /// </summary>
    static int Dropped(string item) =>
        Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(d => d.m_itemData.m_shared.m_name == item).Sum(d => d.m_itemData.m_stack);

    [Fact]
    public void ToolsStandInTheHammerUntilSwitchedOff()
    {
        Ready();
        var tools = Hammer.m_pieces.Where(p => p.name.StartsWith("piece_woodswap_")).Select(p => p.GetComponent<Piece>()).ToList();
        // Expects eight tools; the Thatch one must have an icon, no cost and not act as a repair
        // piece, and every tool must already be known.
        Assert.Equal(8, tools.Count);
        Assert.Contains(tools, t => t.m_name == "Wood Swap: Thatch" && t.m_icon != null && t.m_resources.Length == 0 && !t.m_repairPiece);
        Assert.All(tools, t => Assert.True(Known(t.m_name)));

        // Switching the module off must remove the tools from the hammer straight away.
        Setting<bool>(FentetorPlugin.ModulesSection, "Wood Swap").Value = false;
        Assert.DoesNotContain(Hammer.m_pieces, p => p.name.StartsWith("piece_woodswap_"));
    }

    [Fact]
    public void OnePieceBecomesTheSameShapeInTheOtherWoodAndIsPaid()
    {
        var hammer = Ready();
        var old = Build(_wall, new Vector3(3f, 0f, 3f));
        // The wall is turned 90 degrees, so the new piece's snap points match only if the rotation
        // is carried over too.
        old.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
        var points = new List<Transform>();
        old.GetSnapPoints(points);
        var want = points.Select(p => p.position).ToList();
        // The swap needs 2 logs: 1 comes from the player and 1 from the chest, which leaves it 4;
        // the old wall's 2 wood is dropped on the ground.
        Give(Player.GetInventory(), _log, 1);
        var chest = Chest(new Vector3(0f, 0f, 10f), 5);

        // Click returns false and the old wall is destroyed, which Unity's bool check reports as
        // false.
        Assert.False(Click("piece_woodswap_corewood", old));
        Assert.False(old);
        var now = Assert.Single(Built("wood_wall_log"));
        points.Clear();
        now.GetSnapPoints(points);
        Assert.All(want, w => Assert.Contains(points, p => (p.position - w).magnitude < 0.01f));
        Assert.Equal(2, Dropped("Wood"));
        Assert.Equal(0, Player.GetInventory().CountItems("RoundLog"));
        Assert.Equal(4, chest.GetInventory().CountItems("RoundLog"));
        Assert.Equal(90f, Player.GetStamina());
        Assert.Equal(99f, hammer.m_durability);
        Assert.Equal("Wood wall is Core wood now", Player.m_messages.Last());
    }

    [Theory]
    [InlineData("chest", "Wood Swap: Chest has no other wood types")]
    [InlineData("wood", "Wood wall is Wood already")]
    [InlineData("darkwood", "There is no Dark wood version of Wood wall")]
    [InlineData("ashwood", "Nothing to change to Ashwood")]
    [InlineData("unknown", "You have not unlocked Log wall yet")]
    [InlineData("nobench", "Needs a Workbench nearby")]
    [InlineData("ward", "You have no access to change this here")]
    [InlineData("poor", "Not enough for 1 piece(s): RoundLog 1/2")]
    public void RefusedWithTheReason(string why, string message)
    {
        // Each case breaks exactly one condition and keeps the rest as in a working swap.
        Ready(known: why != "unknown", bench: why != "nobench");
        var old = Build(_wall, Vector3.zero);
        // "poor" holds 1 log against the 2 needed, which gives the "RoundLog 1/2" text.
        Give(Player.GetInventory(), _log, why == "poor" ? 1 : 2);
        if (why == "ward") new GameObject("ward").AddComponent<PrivateArea>();
        string tool = why == "wood" || why == "darkwood" || why == "ashwood" ? why : "corewood";

        // Only the "chest" case targets a chest; every other case clicks the wood wall.
        Click("piece_woodswap_" + tool, why == "chest" ? Build(_chest, new Vector3(9f, 0f, 0f)) : old);
        Assert.Equal(message, Player.m_messages.Last());
        // A refused swap must leave the old wall standing and build nothing.
        Assert.True(old);
        Assert.Empty(Built("wood_wall_log"));
    }

    [Fact]
    public void WholeBuildingKeySwapsTheConnectedPiecesOfThatWoodUpToTheMax()
    {
        Ready();
        // Walls 2 m apart share their end points at x = 2i ± 1, so they form one chain; the wall
        // at 40 m only reaches 39 to 41, while the chain ends at 23.
        var walls = Enumerable.Range(0, 12).Select(i => Build(_wall, new Vector3(2f * i, 0f, 0f))).ToList();
        var apart = Build(_wall, new Vector3(40f, 0f, 0f));
        Give(Player.GetInventory(), _log, 30);
        Setting<int>(Section, "Max pieces per whole-building swap").Value = 10;

        // The key is held only while clicking, so the whole-building path is picked when the click
        // is made.
        Input.SetKey(KeyCode.LeftShift, true);
        Click("piece_woodswap_corewood", walls[0]);
        Input.SetKey(KeyCode.LeftShift, false);
        Frames.Run();
        Assert.Equal(10, Built("wood_wall_log").Count);
        Assert.True(walls[10] && walls[11] && apart);
        // Ten swaps at 2 logs each take 20 of the 30 logs; walls 10 and 11 stay because of the
        // cap.
        Assert.Equal(10, Player.GetInventory().CountItems("RoundLog"));
        Assert.Equal("10 pieces are Core wood now", Player.m_messages.Last());
    }

    [Fact]
    public void ChestsPayNearestFirstButNotCartsShipsOrLockedOnes()
    {
        Ready();
        var old = Build(_wall, Vector3.zero);
        // The player holds no logs, so the 2 logs come from the chests: 1 from the nearest, which
        // empties it, then 1 from the next, which leaves 4.
        var near = Chest(new Vector3(10f, 0f, 0f), 1);
        var next = Chest(new Vector3(20f, 0f, 0f), 5);
        var others = new[] { Chest(new Vector3(5f, 0f, 0f), 9), Chest(new Vector3(0f, 0f, 5f), 9), Chest(new Vector3(-5f, 0f, 0f), 9),
            Chest(new Vector3(0f, 0f, -5f), 9), Chest(new Vector3(60f, 0f, 0f), 9) };
        // Each of these chests is nearer than the paying ones or, for the last, farther away; none
        // of them may pay, so all keep 9.
        others[0].m_wagon = new GameObject("cart").AddComponent<Vagon>();
        others[1].gameObject.AddComponent<Ship>();
        others[2].m_inUse = true;
        others[3].m_allowAccess = false;

        Click("piece_woodswap_corewood", old);
        Assert.Single(Built("wood_wall_log"));
        Assert.Equal(0, near.GetInventory().CountItems("RoundLog"));
        Assert.Equal(4, next.GetInventory().CountItems("RoundLog"));
        Assert.All(others, c => Assert.Equal(9, c.GetInventory().CountItems("RoundLog")));
    }

    [Fact]
    public void RoofSwapSettingsComeOverOnce()
    {
        // The old Roof Swap section is written before Start so the copy happens while the plugin
        // loads.
        File.WriteAllText(CfgPath, "[Roof Swap - Roof Swap]\n\nWhole roof key = LeftControl\nMax pieces per whole-roof swap = 50\nChest range (m) = 30\n");
        Start();
        Assert.Equal(KeyCode.LeftControl, Setting<BepInEx.Configuration.KeyboardShortcut>(Section, "Whole building key").Value.MainKey);
        Assert.Equal(50, Setting<int>(Section, "Max pieces per whole-building swap").Value);
        Assert.Equal(30f, Setting<float>(Section, "Chest range (m)").Value);

        // After a value changes, switching the module off and on must not copy the Roof Swap
        // values over it again.
        Setting<float>(Section, "Chest range (m)").Value = 70f;
        Setting<bool>(FentetorPlugin.ModulesSection, "Wood Swap").Value = false;
        Setting<bool>(FentetorPlugin.ModulesSection, "Wood Swap").Value = true;
        Assert.Equal(70f, Setting<float>(Section, "Chest range (m)").Value);
    }
}
