// Stand-in for the game's Vagon (carts, the battering ram and the catapult): what it is attached to.
using UnityEngine;

public class Vagon : MonoBehaviour
{
    private GameObject m_attachedTo;

    public void AttachTo(GameObject go) => m_attachedTo = go;
    public bool IsAttached() => m_attachedTo != null;
}
