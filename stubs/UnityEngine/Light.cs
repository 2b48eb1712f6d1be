// Stand-in for Unity's Light: what is set (kind, cone, reach, brightness); nothing shines.
namespace UnityEngine
{
    public enum LightType { Spot, Point }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float spotAngle { get; set; } = 30f;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
    }
}
