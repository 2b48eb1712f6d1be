// Stand-in for Unity's ParticleSystemForceField: its shape and ranges, data only.
namespace UnityEngine
{
    public enum ParticleSystemForceFieldShape { Sphere }

    public class ParticleSystemForceField : Behaviour
    {
        public ParticleSystemForceFieldShape shape { get; set; }
        public float startRange { get; set; }
        public float endRange { get; set; }
        public float gravityFocus { get; set; }
    }
}
