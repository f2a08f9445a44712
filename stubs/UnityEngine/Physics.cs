// Stands in for Unity's physics: box colliders as axis-aligned boxes, ray and sphere casts against
// them, and a CharacterController that stands on their tops.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }
        public Transform transform { get; internal set; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        // The box from the transform's position and lossyScale; rotation is not taken into account.
        internal void Bounds(out Vector3 min, out Vector3 max)
        {
            Vector3 s = transform.lossyScale;
            Vector3 half = Vector3.Scale(size, new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z))) * .5f;
            Vector3 c = transform.position + Vector3.Scale(center, s);
            min = c - half; max = c + half;
        }
    }

    public static class Physics
    {
        internal static IEnumerable<BoxCollider> Boxes(QueryTriggerInteraction q) =>
            UnityPlayer.objects.Where(g => g && g.activeInHierarchy).SelectMany(g => g.components)
                .OfType<BoxCollider>().Where(b => b && b.enabled && !(b.isTrigger && q == QueryTriggerInteraction.Ignore));

        // Slab test of a ray against a box grown by radius; false when the ray starts inside it.
        static bool Cast(Vector3 o, Vector3 d, Vector3 min, Vector3 max, float radius, out float enter)
        {
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            float[] os = { o.x, o.y, o.z }, ds = { d.x, d.y, d.z }, lo = { min.x, min.y, min.z }, hi = { max.x, max.y, max.z };
            for (int i = 0; i < 3; i++)
            {
                float a = lo[i] - radius, b = hi[i] + radius;
                if (Mathf.Abs(ds[i]) < 1e-9f) { if (os[i] < a || os[i] > b) { enter = 0; return false; } continue; }
                float t0 = (a - os[i]) / ds[i], t1 = (b - os[i]) / ds[i];
                if (t0 > t1) (t0, t1) = (t1, t0);
                near = Mathf.Max(near, t0); far = Mathf.Min(far, t1);
            }
            enter = near;
            return near <= far && near >= 0;
        }

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance,
                                                 int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Vector3 d = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (var box in Boxes(queryTriggerInteraction))
            {
                box.Bounds(out var min, out var max);
                // layerMask is ignored here, unlike Unity, which only hits colliders on layers in
                // the mask. The point is the ray's position at entry, which for a nonzero radius
                // is the sphere's center, where Unity gives the contact point on the collider's
                // surface.
                if (Cast(origin, d, min, max, radius, out float t) && t <= maxDistance)
                    hits.Add(new RaycastHit { point = origin + d * t, distance = t, transform = box.transform });
            }
            return hits.ToArray();
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
                                              QueryTriggerInteraction queryTriggerInteraction) =>
            SphereCastAll(origin, 0, direction, maxDistance, layerMask, queryTriggerInteraction);
    }

    /// <summary>Takes its transform's position as its feet: a move down stops on the top of a box under it.</summary>
    public class CharacterController : Collider
    {
        public bool isGrounded { get; private set; }

        public void Move(Vector3 motion)
        {
            Vector3 from = transform.position, to = from + motion;
            isGrounded = false;
            foreach (var box in Physics.Boxes(QueryTriggerInteraction.Ignore))
            {
                box.Bounds(out var min, out var max);
                // Only the tops of boxes stop the controller, and only at its feet position.
                // Unity's controller also collides sideways and upward with its capsule.
                if (to.x < min.x || to.x > max.x || to.z < min.z || to.z > max.z || from.y < max.y - 1e-3f) continue;
                if (to.y <= max.y + 1e-3f) { to.y = Mathf.Max(to.y, max.y); isGrounded = true; }
            }
            transform.position = to;
        }
    }
}
