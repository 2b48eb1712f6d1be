// Stand-in for Unity's Rigidbody: its velocity, data only.
namespace UnityEngine
{
    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
    }
}
