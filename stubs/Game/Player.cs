// Stand-in for the game's Player: the local player and its messages (kept, stand-in only, in m_messages).
using System.Collections.Generic;
using UnityEngine;

public class Player : Humanoid
{
    public static Player m_localPlayer;
    /// <summary>Stand-in only: every message shown to this player.</summary>
    public List<string> m_messages = new List<string>();

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) => m_messages.Add(msg);
}
