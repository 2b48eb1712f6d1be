/*
 * Drives the Snow Toggle module through its config entries and its toggle key, reusing Piece and
 * Entry from SnowUnderRoofsTests. Hiding must switch off the snow child's GameObject on roof-named
 * pieces, or on all pieces when Pieces is AllPieces. The hidden state must survive the game's
 * UpdateSnowVisual and be undone when the setting or the module switch goes off.
 */
using UnityEngine;
using Xunit;
using static SnowUnderRoofsTests;

public class SnowToggleTests : GameTest
{
    const string Section = "Snow Toggle - General";

    [Fact]
    public void HidesRoofSnowOrAllAndShowsItBack()
    {
        var host = Start();
        var roof = Piece("wood_roof_45", Vector3.zero, new Vector3(2, 0.2f, 2), snow: true).m_snow.gameObject;
        // wood_wall is not roof-named, so it keeps its snow until Pieces covers all pieces.
        var wall = Piece("wood_wall", new Vector3(10, 0, 0), new Vector3(2, 2, 0.2f), snow: true).m_snow.gameObject;
        var hide = Entry<bool>(host, Section, "Hide snow");
        hide.Value = true;
        Assert.False(roof.activeSelf);
        Assert.True(wall.activeSelf);
        // The game's own refresh keeps it hidden.
        roof.transform.parent.GetComponent<WearNTear>().UpdateSnowVisual();
        Assert.False(roof.activeSelf);

        Entry<SnowToggle.Plugin.Pieces>(host, Section, "Pieces").Value = SnowToggle.Plugin.Pieces.AllPieces;
        Assert.False(wall.activeSelf);
        hide.Value = false;
        Assert.True(roof.activeSelf);
        Assert.True(wall.activeSelf);

        hide.Value = true;
        // Module switch off while Hide snow is still true: both layers must come back.
        Entry<bool>(host, SolveRa.FentetorPlugin.ModulesSection, "Snow Toggle").Value = false;
        Assert.True(roof.activeSelf);
        Assert.True(wall.activeSelf);
    }

    [Fact]
    public void ToggleKeyFlipsHideSnowButNotWhileAMenuIsOpen()
    {
        var host = Start();
        var player = Player.m_localPlayer = new GameObject("player").AddComponent<Player>();
        var roof = Piece("wood_roof", Vector3.zero, new Vector3(2, 0.2f, 2), snow: true).m_snow.gameObject;
        Entry<BepInEx.Configuration.KeyboardShortcut>(host, Section, "Toggle key").Value = new BepInEx.Configuration.KeyboardShortcut(KeyCode.F7);
        // One full press: key down for a frame, then up for a frame, so the next Press starts from
        // a released key.
        void Press() { Input.SetKey(KeyCode.F7, true); Frames.Run(); Input.SetKey(KeyCode.F7, false); Frames.Run(); }

        Press();
        Assert.True(Entry<bool>(host, Section, "Hide snow").Value);
        Assert.False(roof.activeSelf);
        // Each toggle leaves its state as the local player's newest message.
        Assert.Equal("Roof snow hidden", player.m_messages[^1]);

        // While a Menu exists, the key must leave Hide snow true; once the menu is destroyed, the
        // next press flips it.
        var menu = new GameObject("menu").AddComponent<Menu>();
        Press();
        Assert.True(Entry<bool>(host, Section, "Hide snow").Value);
        Object.Destroy(menu.gameObject);
        Press();
        Assert.False(Entry<bool>(host, Section, "Hide snow").Value);
        Assert.True(roof.activeSelf);
        Assert.Equal("Roof snow shown", player.m_messages[^1]);
    }
}
