// Stand-in for the game's MessageHud: where a message shows.
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft, Center }
// Stand-in for the game's MessageHud: where a message is shown.
public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}
