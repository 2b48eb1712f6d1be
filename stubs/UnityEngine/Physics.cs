// Stand-in for Unity's Physics and LayerMask: casts and overlaps over the world bounds of the live colliders, by layer mask.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore }

    public struct LayerMask
    {
        /// <summary>The one fixed table of the layer names the code uses; a name's index is its layer.</summary>
        static readonly string[] Names = { "Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "item", "ghost" };

        public static int NameToLayer(string layerName) => System.Array.IndexOf(Names, layerName);
        public static int GetMask(params string[] layerNames) =>
            layerNames.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (m, l) => m | 1 << l);
    }

    public static class Physics
    {
        static IEnumerable<Collider> Live(int layerMask, QueryTriggerInteraction q) =>
            GameObject.All.Where(g => g && g.activeInHierarchy && (layerMask & 1 << g.layer) != 0)
                .SelectMany(g => g.GetComponents<Collider>())
                .Where(c => c.enabled && !(c.isTrigger && q == QueryTriggerInteraction.Ignore)).ToList();

        /// <summary>Where a ray enters the box (0 when it starts inside), or null when it misses within maxDistance.</summary>
        static float? Enter(Bounds b, Vector3 origin, Vector3 dir, float maxDistance, out Vector3 normal)
        {
            float near = 0f, far = maxDistance;
            normal = -dir;
            for (int a = 0; a < 3; a++)
            {
                if (Mathf.Abs(dir[a]) < 1e-9f)
                {
                    if (origin[a] < b.min[a] || origin[a] > b.max[a]) return null;
                    continue;
                }
                float t1 = (b.min[a] - origin[a]) / dir[a], t2 = (b.max[a] - origin[a]) / dir[a];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > near) { near = t1; normal = Vector3.zero; normal[a] = -Mathf.Sign(dir[a]); }
                far = Mathf.Min(far, t2);
                if (near > far) return null;
            }
            return near;
        }

        /// <summary>
        /// Each collider counts as its world box grown by radius on every side (Expand takes the
        /// full added size, hence radius * 2), so a sphere cast sweeps a point through that bigger
        /// box, where Unity tests the sphere against the collider's actual shape.
        /// </summary>
        static List<RaycastHit> Cast(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            Vector3 dir = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (Collider c in Live(layerMask, q))
            {
                Bounds b = c.bounds;
                b.Expand(radius * 2f);
                float? t = Enter(b, origin, dir, maxDistance, out Vector3 normal);
                if (t.HasValue)
                    hits.Add(new RaycastHit { collider = c, distance = t.Value, normal = normal, point = origin + dir * t.Value - normal * radius });
            }
            // Results come sorted nearest first here, where Unity's SphereCastNonAlloc fills its
            // array in no set order.
            return hits.OrderBy(h => h.distance).ToList();
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction).FirstOrDefault();
            return hitInfo.collider != null;
        }

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Cast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction), results);

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation = default, int mask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            if (orientation.Equals(default(Quaternion))) orientation = Quaternion.identity;
            var box = new Bounds(center, Vector3.zero);
            // The turned box is replaced by the axis-aligned box around its eight corners, so it
            // catches more than Unity's oriented overlap test.
            for (int i = 0; i < 8; i++)
                box.Encapsulate(center + orientation * new Vector3((i & 1) != 0 ? halfExtents.x : -halfExtents.x, (i & 2) != 0 ? halfExtents.y : -halfExtents.y, (i & 4) != 0 ? halfExtents.z : -halfExtents.z));
            return Fill(Live(mask, queryTriggerInteraction).Where(c => c.bounds.Intersects(box)).ToList(), results);
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Live(layerMask, queryTriggerInteraction).Where(c => c.bounds.SqrDistance(position) <= radius * radius).ToList(), results);

        static int Fill<T>(List<T> found, T[] results)
        {
            int n = Mathf.Min(found.Count, results.Length);
            found.CopyTo(0, results, 0, n);
            return n;
        }
    }
}
