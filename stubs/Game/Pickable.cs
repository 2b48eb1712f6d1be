// Stand-in for the game's Pickable: a plant or thing to pick, hoverable.
using UnityEngine;

public class Pickable : MonoBehaviour, Hoverable
{
    public float GetHoverOffset() => 0f;
}
