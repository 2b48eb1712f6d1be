using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

public class BuildMenuMemoryTests : GameTest
{
    static readonly AccessTools.FieldRef<BuildUi, int> Tab = AccessTools.FieldRefAccess<BuildUi, int>("m_currentPieceList");
    static readonly AccessTools.FieldRef<BuildUi, int> Tag = AccessTools.FieldRefAccess<BuildUi, int>("m_currentTagId");

    static Player Me(Dictionary<string, string> data = null)
    {
        Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
        if (data != null) Player.m_localPlayer.m_customData = data;
        return Player.m_localPlayer;
    }

    static PieceTable Tool(string name, params string[][] tabs)
    {
        var tool = new GameObject(name).AddComponent<PieceTable>();
        tool.m_folders.AddRange(tabs);
        return tool;
    }

    static BuildUi Ui() => new GameObject("BuildUi").AddComponent<BuildUi>();

    /// <summary>Clicks the folder button of that name.</summary>
    static int Open(BuildUi ui, string folder)
    {
        int id = ui.GetComponentsInChildren<BuildUiTagButton>().First(b => b.m_displayName == folder).m_tagId;
        AccessTools.Method(typeof(BuildUi), "OnSelectTag").Invoke(ui, new object[] { id });
        return id;
    }

    [Fact]
    public void EachToolReopensOnItsLastTab()
    {
        Start();
        Me();
        var ui = Ui();
        PieceTable hammer = Tool("Hammer", new string[0], new string[0], new string[0]), hoe = Tool("Hoe", new string[0], new string[0]);
        ui.OpenBuildMenu(hammer);
        ui.SelectPieceList(2, false);
        ui.OpenBuildMenu(hoe);
        Assert.Equal(0, Tab(ui));
        ui.SelectPieceList(1, false);
        ui.OpenBuildMenu(hammer);
        Assert.Equal(2, Tab(ui));
        ui.OpenBuildMenu(hoe);
        Assert.Equal(1, Tab(ui));
    }

    [Fact]
    public void EachTabReopensItsFolderAlsoAfterRestart()
    {
        Start();
        var me = Me();
        var ui = Ui();
        PieceTable hammer = Tool("Hammer", new[] { "Roofs", "Walls" }, new[] { "Doors" }, new[] { "Beams", "Favorites" }), hoe = Tool("Hoe", new string[0], new string[0]);
        ui.OpenBuildMenu(hoe);
        ui.SelectPieceList(1, false);
        ui.OpenBuildMenu(hammer);
        ui.SelectPieceList(2, false);
        int favorites = Open(ui, "Favorites");
        ui.SelectPieceList(1, false);
        Assert.Equal(-1, Tag(ui));
        ui.SelectPieceList(0, false);
        int walls = Open(ui, "Walls");
        ui.SelectPieceList(1, false);
        ui.SelectPieceList(0, false);
        Assert.Equal(walls, Tag(ui));
        ui.SelectPieceList(2, false);
        Assert.Equal(favorites, Tag(ui));

        // A restart: a new character object with the saved data, a new menu, and one more folder before Favorites.
        Object.DestroyImmediate(me.gameObject);
        Object.DestroyImmediate(ui.gameObject);
        Me(new Dictionary<string, string>(me.m_customData));
        hammer.m_folders[2] = new[] { "Beams", "New", "Favorites" };
        hoe.m_folders.RemoveAt(1);
        ui = Ui();
        ui.OpenBuildMenu(hoe);
        Assert.Equal(0, Tab(ui));
        ui.OpenBuildMenu(hammer);
        Assert.Equal((2, 2), (Tab(ui), Tag(ui)));

        // Another character has none of it.
        Me();
        ui = Ui();
        ui.OpenBuildMenu(hammer);
        Assert.Equal((0, -1), (Tab(ui), Tag(ui)));
    }
}
