// Stand-in for the game's ShaderProps: shader property ids.
using UnityEngine;

public static class ShaderProps
{
    public static readonly int _EmissionColor = Shader.PropertyToID("_EmissionColor");
}
