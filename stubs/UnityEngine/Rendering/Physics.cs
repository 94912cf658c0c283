// A plain stand-in for Unity's colliders, ray casts and point queries, written for this game so it runs as a .NET program.
// There is no simulation: colliders are shapes on their transforms, and the queries test those
// shapes directly. Objects on the "Ignore Raycast" layer are left out, as Unity's default layers do.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public struct LayerMask
    {
        // Unity's built-in layers; the game names no others.
        static readonly Dictionary<string, int> Builtin = new Dictionary<string, int>
        {
            { "Default", 0 }, { "TransparentFX", 1 }, { "Ignore Raycast", 2 }, { "Water", 4 }, { "UI", 5 },
        };

        public static int NameToLayer(string layerName)
            => layerName != null && Builtin.TryGetValue(layerName, out int layer) ? layer : -1;

        internal const int IgnoreRaycastLayer = 2;
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public float distance { get; internal set; }
        public Vector3 point { get; internal set; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;

        // Where along a local-space ray (origin o, direction d) the shape is first entered, in
        // multiples of d; false when the ray misses.
        internal virtual bool LocalRaycast(Vector3 o, Vector3 d, out float t) { t = 0f; return false; }

        internal bool Raycast(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            var tr = transform;
            Vector3 o = tr.InverseTransformPoint(ray.origin);
            Vector3 d = tr.InverseTransformVector(ray.direction);
            // The local ray is the world ray mapped affinely, so t is the world distance along the
            // (unit) world direction.
            if (!LocalRaycast(o, d, out float t) || t > maxDistance) return false;
            hit = new RaycastHit { collider = this, distance = t, point = ray.GetPoint(t) };
            return true;
        }

        // Smallest t >= 0 where o + d t enters the box [min, max]; a ray starting inside hits at 0.
        internal static bool RayBox(Vector3 o, Vector3 d, Vector3 min, Vector3 max, out float t)
        {
            float near = 0f, far = float.PositiveInfinity;
            for (int axis = 0; axis < 3; axis++)
            {
                float oo = axis == 0 ? o.x : axis == 1 ? o.y : o.z;
                float dd = axis == 0 ? d.x : axis == 1 ? d.y : d.z;
                float lo = axis == 0 ? min.x : axis == 1 ? min.y : min.z;
                float hi = axis == 0 ? max.x : axis == 1 ? max.y : max.z;
                if (Math.Abs(dd) < 1e-12f)
                {
                    if (oo < lo || oo > hi) { t = 0f; return false; }
                    continue;
                }
                float t1 = (lo - oo) / dd, t2 = (hi - oo) / dd;
                if (t1 > t2) { var s = t1; t1 = t2; t2 = s; }
                near = Math.Max(near, t1); far = Math.Min(far, t2);
                if (near > far) { t = 0f; return false; }
            }
            t = near;
            return true;
        }

        // Smallest t >= 0 where o + d t is within radius of c.
        internal static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float radius, out float t)
        {
            t = 0f;
            Vector3 m = o - c;
            float a = Vector3.Dot(d, d), b = Vector3.Dot(m, d), cc = Vector3.Dot(m, m) - radius * radius;
            if (cc <= 0f) return true;
            if (a <= 0f || b > 0f) return false;
            float disc = b * b - a * cc;
            if (disc < 0f) return false;
            t = (-b - (float)Math.Sqrt(disc)) / a;
            return true;
        }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override bool LocalRaycast(Vector3 o, Vector3 d, out float t)
            => RayBox(o, d, center - size * 0.5f, center + size * 0.5f, out t);
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal override bool LocalRaycast(Vector3 o, Vector3 d, out float t) => RaySphere(o, d, center, radius, out t);
    }

    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;

        // Upright along local y: a cylinder between two hemispheres.
        internal override bool LocalRaycast(Vector3 o, Vector3 d, out float t)
        {
            float half = Math.Max(0f, height * 0.5f - radius);
            Vector3 top = center + new Vector3(0f, half, 0f), bottom = center - new Vector3(0f, half, 0f);
            bool hit = false; t = float.PositiveInfinity;
            if (RaySphere(o, d, top, radius, out float ts)) { hit = true; t = Math.Min(t, ts); }
            if (RaySphere(o, d, bottom, radius, out ts)) { hit = true; t = Math.Min(t, ts); }
            // The side: distance from the y axis through center equals radius, between the caps.
            float ox = o.x - center.x, oz = o.z - center.z;
            float a = d.x * d.x + d.z * d.z, b = ox * d.x + oz * d.z, c = ox * ox + oz * oz - radius * radius;
            if (a > 1e-12f)
            {
                float disc = b * b - a * c;
                if (disc >= 0f)
                {
                    float tc = Math.Max(0f, (-b - (float)Math.Sqrt(disc)) / a);
                    float y = o.y + d.y * tc;
                    bool within = y >= bottom.y && y <= top.y;
                    float px = ox + d.x * tc, pz = oz + d.z * tc;
                    if (within && px * px + pz * pz <= radius * radius + 1e-4f) { hit = true; t = Math.Min(t, tc); }
                }
            }
            if (!hit) t = 0f;
            return hit;
        }
    }

    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }

        // The mesh's bounding box stands in for its triangles.
        internal override bool LocalRaycast(Vector3 o, Vector3 d, out float t)
        {
            t = 0f;
            if (sharedMesh == null) return false;
            var b = sharedMesh.bounds;
            return RayBox(o, d, b.min, b.max, out t);
        }
    }

    public static class Physics
    {
        static IEnumerable<RaycastHit> Hits(Ray ray, float maxDistance)
        {
            foreach (var c in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
            {
                if (!c.enabled || c.gameObject.layer == LayerMask.IgnoreRaycastLayer) continue;
                if (c.Raycast(ray, maxDistance, out var hit)) yield return hit;
            }
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo) => Raycast(ray, out hitInfo, float.PositiveInfinity);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            bool any = false;
            foreach (var hit in Hits(ray, maxDistance))
                if (!any || hit.distance < hitInfo.distance) { hitInfo = hit; any = true; }
            return any;
        }

        public static RaycastHit[] RaycastAll(Ray ray) => RaycastAll(ray, float.PositiveInfinity);
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance) => new List<RaycastHit>(Hits(ray, maxDistance)).ToArray();
    }

    public class Collider2D : Behaviour
    {
        public Vector2 offset { get; set; }
        public bool isTrigger { get; set; }
        // The colliders whose OnEnable has run without a matching OnDisable (the stand-in's life cycle keeps it).
        internal static readonly HashSet<Collider2D> s_Live = new HashSet<Collider2D>(ReferenceEqualityComparer.Instance);

        // The shape in the collider's local space.
        internal virtual bool LocalContains(Vector2 p) => false;
        internal virtual Vector2 LocalClosest(Vector2 p) => p;

        public bool OverlapPoint(Vector2 point)
        {
            if (!isActiveAndEnabled) return false;
            Vector3 local = transform.InverseTransformPoint(new Vector3(point.x, point.y, transform.position.z));
            return LocalContains(new Vector2(local.x, local.y));
        }

        // The point on the collider nearest to position; a point inside is its own nearest point.
        public Vector2 ClosestPoint(Vector2 position)
        {
            if (!isActiveAndEnabled) return position;
            float z = transform.position.z;
            Vector3 local = transform.InverseTransformPoint(new Vector3(position.x, position.y, z));
            var l2 = new Vector2(local.x, local.y);
            if (LocalContains(l2)) return position;
            Vector2 c = LocalClosest(l2);
            Vector3 world = transform.TransformPoint(new Vector3(c.x, c.y, local.z));
            return new Vector2(world.x, world.y);
        }
    }

    public sealed class BoxCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = Vector2.one;

        internal override bool LocalContains(Vector2 p)
        {
            Vector2 d = p - offset;
            return Math.Abs(d.x) <= size.x * 0.5f && Math.Abs(d.y) <= size.y * 0.5f;
        }

        internal override Vector2 LocalClosest(Vector2 p)
        {
            float hx = size.x * 0.5f, hy = size.y * 0.5f;
            return new Vector2(Math.Clamp(p.x, offset.x - hx, offset.x + hx), Math.Clamp(p.y, offset.y - hy, offset.y + hy));
        }
    }

    public static class Physics2D
    {
        public static Collider2D[] OverlapPointAll(Vector2 point)
        {
            var hits = new List<Collider2D>();
            foreach (var c in Collider2D.s_Live)
                if (c.gameObject.layer != LayerMask.IgnoreRaycastLayer && c.OverlapPoint(point)) hits.Add(c);
            if (hits.Count < 2) return hits.ToArray();
            // In scene order (roots, then depth first, then component order), as a walk of the scene gives them.
            var roots = SceneManagement.SceneManager.AllRoots().ToList();
            return hits.Select(c => (c, path: ScenePath(c, roots))).Where(h => h.path != null)
                .OrderBy(h => h.path, Comparer<List<int>>.Create(ComparePaths)).Select(h => h.c).ToArray();
        }

        static List<int> ScenePath(Collider2D c, List<GameObject> roots)
        {
            var path = new List<int> { c.m_GameObject.m_Components.IndexOf(c), -1 }; // -1: an object's own components before its children
            Transform t = c.m_GameObject.m_Transform;
            for (; t.m_Parent != null; t = t.m_Parent) path.Add(t.m_Parent.m_Children.IndexOf(t));
            int r = roots.IndexOf(t.m_GameObject);
            if (r < 0) return null;
            path.Add(r);
            path.Reverse();
            return path;
        }

        static int ComparePaths(List<int> a, List<int> b)
        {
            for (int i = 0; i < a.Count && i < b.Count; i++)
                if (a[i] != b[i]) return a[i].CompareTo(b[i]);
            return a.Count.CompareTo(b.Count);
        }
    }
}
