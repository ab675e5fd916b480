// Stand-in for the Unity engine's physics: queries over sphere and box colliders, worked out analytically,
// honouring layer masks, isTrigger and QueryTriggerInteraction. A ray that starts inside a collider does not hit it.
// A trigger collider's first overlap with another collider calls OnTriggerEnter on both objects.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
        public Transform transform => collider?.transform;
    }

    public abstract class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public abstract Vector3 ClosestPoint(Vector3 position);
        internal abstract bool Ray(Vector3 origin, Vector3 dir, float grow, out float distance, out Vector3 normal);
        internal abstract bool Inside(Vector3 point);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public float radius = 0.5f;
        internal Vector3 WorldCenter => transform.TransformPoint(center);
        internal float WorldRadius { get { Vector3 s = transform.lossyScale; return radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))); } }

        internal override bool Inside(Vector3 p) => (p - WorldCenter).magnitude < WorldRadius;

        public override Vector3 ClosestPoint(Vector3 p)
        {
            Vector3 d = p - WorldCenter;
            return d.magnitude <= WorldRadius ? p : WorldCenter + d.normalized * WorldRadius;
        }

        internal override bool Ray(Vector3 origin, Vector3 dir, float grow, out float distance, out Vector3 normal)
        {
            float r = WorldRadius + grow;
            Vector3 oc = origin - WorldCenter;
            float b = Vector3.Dot(oc, dir), c = oc.sqrMagnitude - r * r, disc = b * b - c;
            distance = -b - Mathf.Sqrt(Mathf.Max(disc, 0f));
            normal = (origin + dir * distance - WorldCenter).normalized;
            return disc >= 0 && c > 0 && distance >= 0;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public Vector3 size = Vector3.one;

        Vector3 Half(float grow) { Vector3 s = Vector3.Scale(size, transform.lossyScale); return new Vector3(Mathf.Abs(s.x) / 2 + grow, Mathf.Abs(s.y) / 2 + grow, Mathf.Abs(s.z) / 2 + grow); }
        Vector3 ToLocal(Vector3 p) => Quaternion.Inverse(transform.rotation) * (p - transform.TransformPoint(center));
        Vector3 ToWorld(Vector3 p) => transform.TransformPoint(center) + transform.rotation * p;

        internal override bool Inside(Vector3 p)
        {
            Vector3 l = ToLocal(p), h = Half(0);
            return Mathf.Abs(l.x) < h.x && Mathf.Abs(l.y) < h.y && Mathf.Abs(l.z) < h.z;
        }

        public override Vector3 ClosestPoint(Vector3 p)
        {
            Vector3 l = ToLocal(p), h = Half(0);
            return ToWorld(new Vector3(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y), Mathf.Clamp(l.z, -h.z, h.z)));
        }

        /// <summary>
        /// For a sphere cast, grow widens every half-extent, so the sweep is tested against a
        /// larger box with square edges and corners, and it can report hits near them that Unity's
        /// rounded sweep misses.
        /// </summary>
        internal override bool Ray(Vector3 origin, Vector3 dir, float grow, out float distance, out Vector3 normal)
        {
            Vector3 o = ToLocal(origin), d = Quaternion.Inverse(transform.rotation) * dir, h = Half(grow);
            float[] os = { o.x, o.y, o.z }, ds = { d.x, d.y, d.z }, hs = { h.x, h.y, h.z };
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            int axis = 0;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(ds[i]) < 1e-8f) { if (Math.Abs(os[i]) > hs[i]) { distance = 0; normal = Vector3.zero; return false; } continue; }
                float t1 = (-hs[i] - os[i]) / ds[i], t2 = (hs[i] - os[i]) / ds[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > near) { near = t1; axis = i; }
                far = Math.Min(far, t2);
            }
            distance = near;
            var n = new float[3];
            n[axis] = -Math.Sign(ds[axis]);
            normal = transform.rotation * new Vector3(n[0], n[1], n[2]);
            return near <= far && near >= 0;
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        internal static readonly HashSet<(Collider, Collider)> touching = new HashSet<(Collider, Collider)>();

        static IEnumerable<Collider> Colliders(int mask, QueryTriggerInteraction q) =>
            StubEngine.scene.ToList().Where(g => g.activeInHierarchy && (mask & (1 << g.layer)) != 0)
                .SelectMany(g => g.GetComponents<Collider>())
                .Where(c => c.enabled && (!c.isTrigger || q != QueryTriggerInteraction.Ignore));

        static List<RaycastHit> Cast(Vector3 origin, float radius, Vector3 direction, float maxDistance, int mask, QueryTriggerInteraction q)
        {
            Vector3 dir = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (Collider c in Colliders(mask, q))
            {
                if (radius > 0 && (c.ClosestPoint(origin) - origin).magnitude <= radius)
                    hits.Add(new RaycastHit { collider = c, point = Vector3.zero, normal = -dir, distance = 0 });
                else if (c.Ray(origin, dir, radius, out float d, out Vector3 n) && d <= maxDistance)
                    hits.Add(new RaycastHit { collider = c, distance = d, normal = n, point = radius > 0 ? c.ClosestPoint(origin + dir * d) : origin + dir * d });
            }
            return hits.OrderBy(h => h.distance).ToList();
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = Cast(origin, 0, direction, maxDistance, layerMask, q);
            hitInfo = hits.FirstOrDefault();
            return hits.Count > 0;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, 0, direction, maxDistance, layerMask, q).Count > 0;

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, 0, direction, maxDistance, layerMask, q).ToArray();

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, radius, direction, maxDistance, layerMask, q).ToArray();

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = ~0, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Colliders(layerMask, q).Where(c => (c.ClosestPoint(position) - position).magnitude <= radius).ToArray();

        static bool Overlap(Collider a, Collider b)
        {
            if (a is SphereCollider s) return (b.ClosestPoint(s.WorldCenter) - s.WorldCenter).magnitude <= s.WorldRadius;
            if (b is SphereCollider) return Overlap(b, a);
            // Two boxes: the point of b nearest a's centre, brought back onto a, stays where it is.
            Vector3 p = b.ClosestPoint(a.transform.position);
            // Testing only the point of b nearest a's position can miss two boxes that do
            // intersect, such as rotated boxes crossing at a corner, which Unity's box-box test
            // detects.
            return (a.ClosestPoint(p) - p).magnitude < 1e-3f;
        }

        /// <summary>
        /// Only OnTriggerEnter is sent, never OnTriggerStay or OnTriggerExit, and no Rigidbody is
        /// needed, whereas Unity sends all three and only when at least one of the two objects has
        /// a Rigidbody.
        /// </summary>
        internal static void CheckTriggers()
        {
            List<Collider> all = Colliders(~0, QueryTriggerInteraction.Collide).ToList();
            var now = new HashSet<(Collider, Collider)>();
            for (int i = 0; i < all.Count; i++)
                for (int j = i + 1; j < all.Count; j++)
                {
                    Collider a = all[i], b = all[j];
                    if ((!a.isTrigger && !b.isTrigger) || a.gameObject == b.gameObject || !Overlap(a, b)) continue;
                    now.Add((a, b));
                    if (touching.Contains((a, b))) continue;
                    foreach (Component c in a.gameObject.components.ToList()) StubEngine.Send(c, "OnTriggerEnter", b);
                    foreach (Component c in b.gameObject.components.ToList()) StubEngine.Send(c, "OnTriggerEnter", a);
                }
            touching.Clear();
            touching.UnionWith(now);
        }
    }
}
