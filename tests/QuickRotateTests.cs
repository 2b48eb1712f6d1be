/*
 * Drives the Quick Rotate module through simulated input. Hold builds a local player holding a
 * build tool with a selected piece and a visible ghost. Press holds keys and optionally the Hide
 * button for one frame, then releases them for another. Each test changes settings through the
 * host's config entries first, then reads the player's placement rotation or right-hand item.
 */
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

public class QuickRotateTests : GameTest
{
    /// <summary>
    /// All of the module's keys live in the "Quick Rotate - General" section; the type argument
    /// must match the bound type.
    /// </summary>
    static void Set<T>(TelvoRo.Plugin host, string key, T value) =>
        ((ConfigEntry<T>)host.Config[new ConfigDefinition("Quick Rotate - General", key)]).Value = value;

    /// <summary>The local player with a build tool in hand, one piece selected and its ghost shown (aimed at nothing).</summary>
    static Player Hold(string tool, bool canRotate = true)
    {
        new GameObject("Camera").AddComponent<GameCamera>();
        var me = new GameObject("Player").AddComponent<Player>();
        Player.m_localPlayer = me;
        var table = new GameObject(tool).AddComponent<PieceTable>();
        var piece = new GameObject("piece").AddComponent<Piece>();
        piece.m_canRotate = canRotate;
        table.m_selectedPiece = piece;
        // The drop prefab's name tells the module which tool is held, for example "Hammer" versus
        // "Hoe".
        me.m_rightItem = new ItemDrop.ItemData { m_dropPrefab = new GameObject(tool) };
        // The same PieceTable is set on both the item and the player, so the selected piece is
        // found either way.
        me.m_rightItem.m_shared.m_buildPieces = me.m_buildPieces = table;
        // The ghost is active when created, and the "noghost" case deactivates it.
        me.m_placementGhost = new GameObject("ghost");
        return me;
    }

    static void Press(bool hide, params KeyCode[] keys)
    {
        // One frame with keys down and a second with them up, so both the press and the release
        // are seen.
        foreach (KeyCode key in keys) Input.SetKey(key, true);
        ZInput.SetButton("Hide", hide);
        Frames.Run();
        foreach (KeyCode key in keys) Input.SetKey(key, false);
        ZInput.SetButton("Hide", false);
        Frames.Run();
    }

    /// <summary>
    /// m_placeRotation counts steps of 22.5 degrees: 90 gives 4 steps, and 180 gives 8, with Shift
    /// turning the opposite way.
    /// </summary>
    [Theory]
    [InlineData(90, false, 4)]
    [InlineData(180, true, -8)]
    public void KeyTurnsByTheSetAngle(int degrees, bool shift, int steps)
    {
        var host = Start();
        Set(host, "Rotate by (degrees)", degrees);
        var me = Hold("Hammer");
        if (shift) Press(false, KeyCode.R, KeyCode.LeftShift); else Press(false, KeyCode.R);
        Assert.Equal(steps, me.m_placeRotation);
    }

    [Theory]
    [InlineData("menu")]
    [InlineData("search")]
    [InlineData("chat")]
    [InlineData("console")]
    [InlineData("text")]
    [InlineData("map")]
    [InlineData("fixed")]
    [InlineData("noghost")]
    public void KeyDoesNothingWhileTypingOrMenuOpenOrPieceFixed(string state)
    {
        Start();
        // "fixed" marks the piece as not rotatable, which alone must block the key.
        var me = Hold("Hammer", canRotate: state != "fixed");
        var hud = new GameObject("Hud").AddComponent<Hud>();
        hud.m_buildUi = new GameObject("BuildUi").AddComponent<BuildUi>();
        // The build menu counts as open only while its object is active.
        hud.m_buildUi.gameObject.SetActive(state == "menu");
        hud.m_buildUi.SearchFieldFocused = state == "search";
        if (state == "chat") new GameObject("Chat").AddComponent<Chat>();
        if (state == "console") new GameObject("Console").AddComponent<Console>();
        if (state == "text") new GameObject("TextInput").AddComponent<TextInput>();
        if (state == "map") new GameObject("Minimap").AddComponent<Minimap>().m_inTextInput = true;
        if (state == "noghost") me.m_placementGhost.SetActive(false);
        Press(false, KeyCode.R);
        Assert.Equal(0, me.m_placeRotation);
    }

    /// <summary>
    /// Hide keeps the Hammer only when the setting is on. A Hoe is kept only while R is held and
    /// the piece can rotate.
    /// </summary>
    [Theory]
    [InlineData("Hammer", true, false, true, true)]
    [InlineData("Hammer", false, false, true, false)]
    [InlineData("Hoe", true, false, true, false)]
    [InlineData("Hoe", true, true, true, true)]
    [InlineData("Hoe", true, true, false, false)]
    public void HideKeepsHammerOrTurningToolInHand(string tool, bool keepHammer, bool rHeld, bool canRotate, bool kept)
    {
        var host = Start();
        Set(host, "Hide key keeps the hammer out", keepHammer);
        var me = Hold(tool, canRotate);
        if (rHeld) Press(true, KeyCode.R); else Press(true);
        // A kept tool means the right-hand item is still set after Hide.
        Assert.Equal(kept, me.m_rightItem != null);
    }
}
