// Stand-in for Unity's SphereCollider.
namespace UnityEngine
{
    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public override Bounds bounds => WorldBounds(transform, new Bounds(center, Vector3.one * radius * 2f));
    }
}
