// Build Materials: the hammer tool, the materials window of a clicked building, search and sort.
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using SolveRa;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>A small game world: prefabs, the hammer with its repair tool, a player, built pieces and chests.</summary>
public abstract class BuildWorld : GameTest
{
    protected readonly GameObject Prefabs = new GameObject("Prefabs");
    protected readonly ZNetScene Scene;
    protected readonly PieceTable Hammer;
    protected readonly Player Player;

    protected BuildWorld()
    {
        // Templates live under this inactive object so they stay out of activeInHierarchy-filtered
        // lookups such as the physics queries, while the clones Build makes, with no parent, are
        // live.
        Prefabs.SetActive(false);
        var world = new GameObject("World");
        Scene = world.AddComponent<ZNetScene>();
        world.AddComponent<ZoneSystem>();
        var hammer = Prefab("Hammer");
        Hammer = hammer.AddComponent<PieceTable>();
        // The Hammer item carries the table in its shared data, and ObjectDB lists the item.
        hammer.AddComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = Hammer;
        world.AddComponent<ObjectDB>().m_items.Add(hammer);
        var repair = Prefab("piece_repair").AddComponent<Piece>();
        repair.m_repairPiece = true;
        // The hammer starts with only the repair piece, so the tests can tell the module's own
        // tool apart from it by m_repairPiece.
        Hammer.m_pieces.Add(repair.gameObject);
        Player = new GameObject("Player").AddComponent<Player>();
    }

    protected GameObject Prefab(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(Prefabs.transform, false);
        return go;
    }

    protected ItemDrop Item(string name)
    {
        var item = Prefab(name).AddComponent<ItemDrop>();
        item.m_itemData.m_shared.m_name = name;
        return item;
    }

    /// <summary>A building piece prefab, 2 m wide, known to the scene.</summary>
    protected Piece PiecePrefab(string prefab, string name, params (ItemDrop item, int amount)[] cost)
    {
        var go = Prefab(prefab);
        go.layer = LayerMask.NameToLayer("piece");
        // Each piece is 2 m wide along x, so pieces built 2 m apart have touching bounds (the one
        // at 0 spans −1 to 1, the next 1 to 3), which connects them; 20 m apart they stay
        // separate.
        go.AddComponent<BoxCollider>().size = new Vector3(2f, 2f, 0.2f);
        var piece = go.AddComponent<Piece>();
        piece.m_name = name;
        piece.m_resources = cost.Select(c => new Piece.Requirement { m_resItem = c.item, m_amount = c.amount }).ToArray();
        Scene.m_prefabs.Add(go);
        return piece;
    }

    protected Piece Build(Piece prefab, Vector3 at, bool byPlayer = true)
    {
        var piece = Object.Instantiate(prefab.gameObject, at, Quaternion.identity).GetComponent<Piece>();
        // Only pieces with the player's ID as creator count as player-built; byPlayer false leaves
        // the creator unset.
        if (byPlayer) piece.SetCreator(Player.GetPlayerID());
        return piece;
    }

    /// <summary>
    /// Adds a stack straight to the inventory's item list, sharing the template's shared data, so
    /// no stack merging takes place.
    /// </summary>
    protected static void Give(Inventory inventory, ItemDrop item, int amount) =>
        inventory.GetAllItems().Add(new ItemDrop.ItemData { m_shared = item.m_itemData.m_shared, m_stack = amount });

    protected ConfigEntry<T> Setting<T>(string section, string key) => (ConfigEntry<T>)Chainloader().Config[new ConfigDefinition(section, key)];
    /// <summary>
    /// The host plugin is found in Chainloader.PluginInfos by its Guid, so Setting works only after
    /// Start.
    /// </summary>
    static TelvoRo.Plugin Chainloader() => (TelvoRo.Plugin)BepInEx.Bootstrap.Chainloader.PluginInfos[TelvoRo.Plugin.Guid].Instance;

    protected GameObject Tool(string name) => Hammer.m_pieces.FirstOrDefault(p => p != null && p.name == name);
    /// <summary>
    /// Reads Player's private m_knownRecipes set through a HarmonyLib field accessor.
    /// </summary>
    protected bool Known(string name) => AccessTools.FieldRefAccess<Player, HashSet<string>>("m_knownRecipes")(Player).Contains(name);

    /// <summary>Clicks with a hammer tool while aiming at a piece, as the game's placement does.</summary>
    protected bool Click(string tool, Piece aim)
    {
        // The hovered piece is what the tool click aims at; null aims at nothing.
        Player.m_hoveringPiece = aim;
        // The result is whether a piece was placed; the materials tool places none, so the tests
        // see false.
        return Player.TryPlacePiece(Tool(tool).GetComponent<Piece>());
    }

    /// <summary>
    /// Null while the window is closed.
    /// </summary>
    protected static Transform Window => GameObject.Find("DrabeDex Window")?.transform;
    protected static string[] Texts(Transform t) => t.GetComponentsInChildren<TextMeshProUGUI>().Select(x => x.text).ToArray();
    /// <summary>
    /// Each row's texts joined by |, such as "Wood|5|3|2" for a material (needed, had, short, with
    /// - for none) or "Wood wall|2" for a piece and its count.
    /// </summary>
    protected static List<string> Rows() => Window.Find("Panel/List/Content").Cast<Transform>()
        .Where(r => r.name == "Row").Select(r => string.Join("|", Texts(r))).ToList();
    protected static void Press(string button) =>
        Window.GetComponentsInChildren<Button>().First(b => b.name == button).onClick.Invoke();
}

public class BuildMaterialsTests : BuildWorld
{
    const string ToolName = "piece_buildmaterials_tool";
    readonly ItemDrop _wood, _stone;
    readonly Piece _wall, _floor, _chestPrefab;

    public BuildMaterialsTests()
    {
        _wood = Item("Wood");
        _stone = Item("Stone");
        _wall = PiecePrefab("wood_wall", "Wood wall", (_wood, 2));
        _floor = PiecePrefab("stone_floor", "Stone floor", (_stone, 4), (_wood, 1));
        _chestPrefab = PiecePrefab("piece_chest_wood", "Chest", (_wood, 10));
        _chestPrefab.gameObject.AddComponent<Container>();
        // The chest gets an icon so the test can check that the tool's icon is a different sprite.
        _chestPrefab.m_icon = Sprite.Create(new Texture2D(2, 2), new Rect(0, 0, 2, 2), Vector2.zero);
    }

    [Fact]
    public void ToolStandsInTheHammerUntilSwitchedOff()
    {
        var host = Start();
        Frames.Run();
        var tool = Tool(ToolName).GetComponent<Piece>();
        Assert.Equal("Build Materials", tool.m_name);
        Assert.Empty(tool.m_resources);
        Assert.False(tool.m_repairPiece);
        Assert.NotNull(tool.m_icon);
        Assert.NotSame(_chestPrefab.m_icon, tool.m_icon);
        Assert.True(Known("Build Materials"));

        // Switching the module off in the modules section takes the tool out of the hammer at
        // once.
        Setting<bool>(FentetorPlugin.ModulesSection, "Build Materials").Value = false;
        Assert.Null(Tool(ToolName));
    }

    [Fact]
    public void ClickShowsTheMaterialsOfTheConnectedBuilding()
    {
        Start();
        Frames.Run();
        var first = Build(_wall, Vector3.zero);
        Build(_wall, new Vector3(2f, 0f, 0f));
        Build(_floor, new Vector3(4f, 0f, 0f));
        Build(_wall, new Vector3(20f, 0f, 0f));                  // apart: another building
        Build(_wall, new Vector3(6f, 0f, 0f), byPlayer: false);  // touches, but not built by a player
        Give(Player.GetInventory(), _wood, 2);
        var near = Build(_chestPrefab, new Vector3(0f, 0f, 30f)).GetComponent<Container>();
        Give(near.GetInventory(), _wood, 1);
        Give(near.GetInventory(), _stone, 9);
        var locked = Build(_chestPrefab, new Vector3(0f, 0f, -30f)).GetComponent<Container>();
        locked.m_allowAccess = false;
        Give(locked.GetInventory(), _wood, 50);
        Give(Build(_chestPrefab, new Vector3(0f, 0f, 60f)).GetComponent<Container>().GetInventory(), _wood, 50); // too far
        Give(Build(_chestPrefab, new Vector3(0f, 0f, 10f), byPlayer: false).GetComponent<Container>().GetInventory(), _wood, 50);

        // Connected and player-built: the walls at 0 and 2 and the floor at 4, three pieces; the
        // wall at 20 is apart and the one at 6 has no creator. Needed: wood 2 + 2 + 1 = 5, stone
        // 4. Had: wood 2 carried + 1 in the chest at 30 m = 3, stone 9; the locked chest, the one
        // at 60 m and the one no player built add nothing. So wood is short by 2 and stone by
        // none: 1 of 2 materials.
        Assert.False(Click(ToolName, first));
        Assert.Contains("3 pieces, connected to the Wood wall you clicked", Texts(Window));
        Assert.Contains("Short of 1 of 2 materials", Texts(Window));
        var controller = Player.gameObject.AddComponent<PlayerController>();
        // The open window takes input away from the player's controller.
        Assert.False(controller.TakeInput());
        Assert.Equal(new[] { "Stone floor|1", "Stone|4|9|-", "Wood wall|2", "Wood|5|3|2" }, Rows().OrderBy(r => r));

        // Only the inventory counts with no chest range; a click while the window is open does nothing.
        Setting<float>("Build Materials - Build Materials", "Chest range (m)").Value = 0f;
        Click(ToolName, first);
        Assert.Contains("Wood|5|3|2", Rows());
        Press("Button Close");
        Click(ToolName, first);
        // After closing, the new click counts only the 2 wood carried, short by 3, and stone, with
        // no chest in range, is short too.
        Assert.Contains("Wood|5|2|3", Rows());
        Assert.Contains("Short of 2 of 2 materials", Texts(Window));
        Press("Button Close");
        Assert.Null(Window);
        // Closing gives input back to the player.
        Assert.True(controller.TakeInput());
    }

    [Fact]
    public void ClickAwayFromABuildingSaysSo()
    {
        Start();
        Frames.Run();
        // Aiming at nothing and at a piece with no creator both give the same message and open no
        // window.
        Click(ToolName, null);
        Click(ToolName, Build(_wall, Vector3.zero, byPlayer: false));
        Assert.Null(Window);
        Assert.Equal(new[] { "Aim at a piece of the building", "Aim at a piece of the building" }, Player.m_messages);
    }

    [Fact]
    public void SearchFiltersAndHeadersSort()
    {
        Start();
        Frames.Run();
        // Floor and wall need stone 4 and wood 1 + 2 = 3, exactly what is carried, hence no
        // shortage.
        var first = Build(_floor, Vector3.zero);
        Build(_wall, new Vector3(2f, 0f, 0f));
        Give(Player.GetInventory(), _stone, 4);
        Give(Player.GetInventory(), _wood, 3);
        Click(ToolName, first);
        Assert.Contains("You have everything", Texts(Window));

        Press("Column Material");
        // After sorting by material, the first press on Have sorts high to low, marked by a v in
        // the header; the second press reverses it. Material rows stay above piece rows either
        // way.
        Press("Column Have");
        Assert.Equal(new[] { "Stone|4|4|-", "Wood|3|3|-", "Stone floor|1", "Wood wall|1" }, Rows());
        Assert.Contains("Have <size=70%>v</size>", Texts(Window));
        Press("Column Have");
        Assert.Equal(new[] { "Wood|3|3|-", "Stone|4|4|-", "Stone floor|1", "Wood wall|1" }, Rows());

        // The search ignores case, so "stone" keeps both the Stone material and the Stone floor
        // piece.
        Window.GetComponentInChildren<TMP_InputField>().text = "stone";
        Assert.Equal(new[] { "Stone|4|4|-", "Stone floor|1" }, Rows());
        // A search with no match empties the list and shows a note instead.
        Window.GetComponentInChildren<TMP_InputField>().text = "brick";
        Assert.Empty(Rows());
        Assert.Contains("nothing matches", Texts(Window));
    }
}
