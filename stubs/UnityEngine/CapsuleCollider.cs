// Stand-in for Unity's CapsuleCollider.
namespace UnityEngine
{
    public class CapsuleCollider : Collider
    {
        public float radius = 0.5f;
        public float height = 2f;
    }
}
