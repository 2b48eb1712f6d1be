// Stand-in for the game's Player: the local player, known pieces, the hovered piece, placing (a patch hooks TryPlacePiece) and its messages (kept, stand-in only, in m_messages).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : Humanoid
{
    public static Player m_localPlayer;
    /// <summary>Stand-in only: every message shown to this player.</summary>
    public List<string> m_messages = new List<string>();
    private HashSet<string> m_knownRecipes = new HashSet<string>();
    private long m_playerID = 1;
    /// <summary>The piece under the crosshair; a test aims by setting it.</summary>
    public Piece m_hoveringPiece;

    private void Awake() { if (m_localPlayer == null) m_localPlayer = this; }
    private void OnDestroy() { if (m_localPlayer == this) m_localPlayer = null; }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) => m_messages.Add(msg);
    public long GetPlayerID() => m_playerID;
    public Piece GetHoveringPiece() => m_hoveringPiece;
    private void UpdateKnownRecipesList() { }
    private void UpdateAvailablePiecesList() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece) => false;
}
