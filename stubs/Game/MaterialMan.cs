// Stand-in for the game's MaterialMan: per-object shader values, data only; nothing is drawn.
using UnityEngine;

public class MaterialMan
{
    public static MaterialMan instance = new MaterialMan();

    public void SetValue(GameObject go, int nameID, Color value) { }
}
