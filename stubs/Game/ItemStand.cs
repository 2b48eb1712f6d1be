// Stand-in for the game's ItemStand: how it stands and where its item hangs.
using UnityEngine;

public class ItemStand : MonoBehaviour
{
    public enum Orientation { Vertical, Standing }

    public Orientation m_orientationType;
    public Transform m_attachOther;
}
