// Stand-in for the engine's physics and geometry: layers and layer masks, rays and planes, colliders
// (their world bounds), the character controller, and ray casts against the colliders' world boxes
// (and a concave mesh collider's triangles).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct LayerMask
    {
        // The engine's own layers and the game's layers that the plug-in names.
        static readonly Dictionary<int, string> layers = new Dictionary<int, string>
        {
            [0] = "Default", [2] = "Ignore Raycast", [5] = "UI", [8] = "Interactable No Collide With Anything",
        };

        int mask;

        public int value { get => mask; set => mask = value; }
        public static implicit operator int(LayerMask mask) => mask.mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { mask = intVal };

        public static string LayerToName(int layer) => layers.TryGetValue(layer, out var n) ? n : "";
        public static int NameToLayer(string layerName)
        {
            foreach (var kv in layers) if (kv.Value == layerName) return kv.Key;
            return -1;
        }
    }

    public struct Vector3Int : IEquatable<Vector3Int>
    {
        public int x, y, z;
        public Vector3Int(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }
        public bool Equals(Vector3Int o) => x == o.x && y == o.y && z == o.z;
        public override bool Equals(object o) => o is Vector3Int v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public static bool operator ==(Vector3Int a, Vector3Int b) => a.Equals(b);
        public static bool operator !=(Vector3Int a, Vector3Int b) => !a.Equals(b);
    }

    public struct Ray
    {
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
        public Vector3 origin { get; }
        public Vector3 direction { get; }
        public Vector3 GetPoint(float distance) => origin + direction * distance;
    }

    public struct Plane
    {
        public Plane(Vector3 inNormal, Vector3 inPoint)
        {
            normal = inNormal.normalized;
            distance = -Vector3.Dot(normal, inPoint);
        }
        public Vector3 normal { get; }
        public float distance { get; }

        // False for a ray parallel to the plane or one that meets it behind its origin.
        public bool Raycast(Ray ray, out float enter)
        {
            float along = Vector3.Dot(ray.direction, normal);
            if (Mathf.Approximately(along, 0f)) { enter = 0f; return false; }
            enter = (-Vector3.Dot(ray.origin, normal) - distance) / along;
            return enter > 0f;
        }
    }

    public partial struct Bounds
    {
        // The distance is where the ray enters the box (negative when it starts inside).
        public bool IntersectRay(Ray ray, out float distance)
        {
            bool hit = Physics.Slab(this, ray.origin, ray.direction, out distance, out float far, out _) && far >= 0f;
            if (!hit) distance = 0f;
            return hit;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        // The world axis-aligned box around the collider's shape.
        public Bounds bounds => Boxes.World(transform, LocalBounds());
        private protected virtual Bounds LocalBounds() => default;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        private protected override Bounds LocalBounds() => new Bounds(center, size);
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        private protected override Bounds LocalBounds() => sharedMesh != null ? sharedMesh.bounds : default;
    }

    public class CharacterController : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        // The speed of the last Move.
        public Vector3 velocity { get; private set; }

        // Moves the object by the motion; colliding is left to the caller.
        public void Move(Vector3 motion)
        {
            transform.position += motion;
            velocity = Time.deltaTime > 0f ? motion / Time.deltaTime : Vector3.zero;
        }

        private protected override Bounds LocalBounds()
            => new Bounds(center, new Vector3(radius * 2f, Mathf.Max(height, radius * 2f), radius * 2f));
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2, DefaultRaycastLayers = ~IgnoreRaycastLayer, AllLayers = ~0;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Length > 0 ? hits[0] : default;
            return hits.Length > 0;
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        // The enabled colliders of active objects on the mask's layers whose world box the ray
        // enters within maxDistance (a concave mesh collider's, where it meets a triangle), nearest
        // first. A ray starting inside a box does not hit it; triggers count unless
        // QueryTriggerInteraction.Ignore.
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var dir = direction.normalized;
            var hits = new List<RaycastHit>();
            if (dir == Vector3.zero) return hits.ToArray();
            foreach (var c in Object.Live.OfType<Collider>())
            {
                if (!c.enabled || !c.gameObject.activeInHierarchy || (layerMask & (1 << c.gameObject.layer)) == 0
                    || c.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
                if (Slab(c.bounds, origin, dir, out float near, out _, out var normal) && near >= 0f
                    && (!(c is MeshCollider m) || m.sharedMesh == null || m.convex || Triangles(m, origin, dir, ref near, ref normal))
                    && near <= maxDistance)
                    hits.Add(new RaycastHit { point = origin + dir * near, normal = normal, distance = near, collider = c });
            }
            return hits.OrderBy(h => h.distance).ToArray();
        }

        // A concave mesh collider is hit where the ray first meets one of its triangles (either side).
        static bool Triangles(MeshCollider c, Vector3 o, Vector3 d, ref float near, ref Vector3 normal)
        {
            var m = c.transform.localToWorldMatrix;
            var v = c.sharedMesh.vertices.Select(m.MultiplyPoint3x4).ToArray();
            var tris = c.sharedMesh.triangles;
            bool hit = false;
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector3 a = v[tris[i]], e1 = v[tris[i + 1]] - a, e2 = v[tris[i + 2]] - a, p = Vector3.Cross(d, e2);
                float det = Vector3.Dot(e1, p);
                if (Mathf.Abs(det) < 1e-9f) continue;
                Vector3 s = o - a, q = Vector3.Cross(s, e1);
                float u = Vector3.Dot(s, p) / det, w = Vector3.Dot(d, q) / det, t = Vector3.Dot(e2, q) / det;
                if (u < 0f || w < 0f || u + w > 1f || t < 0f || hit && t >= near) continue;
                near = t;
                normal = Vector3.Cross(e1, e2).normalized;
                if (Vector3.Dot(normal, d) > 0f) normal = -normal;
                hit = true;
            }
            return hit;
        }

        // Where a ray enters and leaves a box, and the normal of the face it enters by.
        internal static bool Slab(Bounds b, Vector3 o, Vector3 d, out float near, out float far, out Vector3 normal)
        {
            near = float.NegativeInfinity;
            far = float.PositiveInfinity;
            normal = Vector3.zero;
            Vector3 min = b.min, max = b.max;
            for (int i = 0; i < 3; i++)
            {
                if (d[i] == 0f)
                {
                    if (o[i] < min[i] || o[i] > max[i]) return false;
                    continue;
                }
                float t1 = (min[i] - o[i]) / d[i], t2 = (max[i] - o[i]) / d[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > near)
                {
                    near = t1;
                    normal = Vector3.zero;
                    normal[i] = d[i] > 0f ? -1f : 1f;
                }
                far = Mathf.Min(far, t2);
            }
            return near <= far;
        }
    }
}
