// Stand-in for Unity's shadow casting modes.
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}
