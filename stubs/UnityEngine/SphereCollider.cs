// Stand-in for Unity's SphereCollider.
namespace UnityEngine
{
    public class SphereCollider : Collider
    {
        public float radius = 0.5f;
    }
}
