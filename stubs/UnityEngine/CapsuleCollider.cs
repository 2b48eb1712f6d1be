// Stand-in for Unity's CapsuleCollider.
namespace UnityEngine
{
    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public int direction = 1;
        public float radius = 0.5f;
        public float height = 2f;
        public override Bounds bounds => WorldBounds(transform, new Bounds(center, Size));
        Vector3 Size { get { var s = Vector3.one * radius * 2f; s[direction] = Mathf.Max(height, radius * 2f); return s; } }
    }
}
