// Stand-in for the game's MessageHud: where a message shows.
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft, Center }
}
