/*
 * Checks the Stability Meter, which starts switched off. Once on, with a Hud crosshair, a player
 * holding a piece table and a hovered WearNTear, each frame must put a TextMeshProUGUI under the
 * crosshair. It shows support as a percent of the maximum, adds a collapse line below the minimum,
 * and shows the raw values when asked. Without a build table, or with the module off, no text may
 * show.
 */
using BepInEx.Configuration;
using SolveRa;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class StabilityMeterTests : GameTest
{
    [Fact]
    public void ShowsTheAimedPiecesStabilityWhileTheHammerIsOut()
    {
        var host = Start();
        var meterSwitch = (ConfigEntry<bool>)host.Config[new ConfigDefinition(FentetorPlugin.ModulesSection, "Stability Meter")];
        Assert.False(meterSwitch.Value);
        meterSwitch.Value = true;

        var hud = new GameObject("hud").AddComponent<Hud>();
        hud.m_crosshair = new GameObject("crosshair").AddComponent<Image>();
        var player = new GameObject("player").AddComponent<Player>();
        player.m_buildPieces = new GameObject("hammer").AddComponent<PieceTable>();
        var wall = new GameObject("wood_wall");
        player.m_hoveringPiece = wall.AddComponent<Piece>();
        var wear = wall.AddComponent<WearNTear>();
        (wear.m_support, wear.m_maxSupport, wear.m_minSupport) = (50f, 100f, 10f);

        // Runs one frame and then reads the label; null when none exists.
        string Shown()
        {
            Frames.Run();
            var text = hud.m_crosshair.GetComponentInChildren<TextMeshProUGUI>();
            return text != null ? text.text : null;
        }

        Assert.Equal("Stability 50%", Shown());
        // 5 of 100 is 5 %, under the minimum of 10, so the collapse line appears.
        wear.m_support = 5f;
        Assert.Equal("Stability 5%\nWill collapse", Shown());
        ((ConfigEntry<bool>)host.Config[new ConfigDefinition("Stability Meter - Stability Meter", "Show support value")]).Value = true;
        Assert.Equal("Stability 5% (support 5 of 100, needs 10)\nWill collapse", Shown());

        player.m_buildPieces = null;
        Assert.Null(Shown());
        player.m_buildPieces = hud.gameObject.AddComponent<PieceTable>();
        Assert.NotNull(Shown());
        meterSwitch.Value = false;
        Assert.Null(Shown());
    }
}
