// Stand-in for the engine's rendering parts: meshes, mesh filters, renderers (with their world
// bounds), cameras and lights, and the enums of UnityEngine.Rendering.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Imitates Unity's meshes, renderers, cameras and lights in memory. A renderer's world bounds
    /// come from its mesh filter's mesh bounds or its sprite's bounds, and Boxes.World turns that
    /// box into a world box by moving its eight corners.
    /// </summary>
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    internal static class Boxes
    {
        // The world axis-aligned box around a box in the transform's local space.
        internal static Bounds World(Transform t, Bounds local)
        {
            var m = t.localToWorldMatrix;
            var b = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(m.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
            return b;
        }
    }

    public sealed class Mesh : Object
    {
        Vector3[] verts = Array.Empty<Vector3>();
        List<int[]> subMeshes = new List<int[]> { Array.Empty<int>() };

        public Vector3[] normals { get; set; } = Array.Empty<Vector3>();
        public Vector2[] uv { get; set; } = Array.Empty<Vector2>();
        public Color[] colors { get; set; } = Array.Empty<Color>();
        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public Bounds bounds { get; set; }

        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = (Vector3[])value.Clone(); }

        // All sub-meshes' triangles; setting them leaves one sub-mesh.
        public int[] triangles
        {
            get => subMeshes.SelectMany(s => s).ToArray();
            set { subMeshes = new List<int[]> { Array.Empty<int>() }; SetTriangles(value, 0); }
        }

        public int subMeshCount
        {
            get => subMeshes.Count;
            set
            {
                while (subMeshes.Count < value) subMeshes.Add(Array.Empty<int>());
                if (value < subMeshes.Count) subMeshes.RemoveRange(value, subMeshes.Count - value);
            }
        }

        public void SetVertices(IList<Vector3> inVertices) => verts = inVertices.ToArray();

        // Only the first channel (uv) is kept here.
        public void SetUVs(int channel, IList<Vector2> uvs)
        {
            // Unity keeps UV channels 0 to 7, so any other channel throws here instead.
            if (channel != 0) throw new ArgumentOutOfRangeException(nameof(channel), "Only UV channel 0 is kept.");
            uv = uvs.ToArray();
        }

        public void SetTriangles(IList<int> triangles, int submesh, bool calculateBounds = true)
        {
            if (submesh < 0 || submesh >= subMeshes.Count)
                throw new ArgumentOutOfRangeException(nameof(submesh), $"Failed setting triangles. Submesh index {submesh} is out of bounds.");
            if (triangles.Count % 3 != 0 || triangles.Any(i => i < 0 || i >= verts.Length))
                throw new ArgumentException("Failed setting triangles. Some indices are referencing out of bounds vertices.");
            subMeshes[submesh] = triangles.ToArray();
            if (calculateBounds) RecalculateBounds();
        }


        public void RecalculateBounds()
        {
            var b = new Bounds(verts.Length > 0 ? verts[0] : Vector3.zero, Vector3.zero);
            foreach (var v in verts) b.Encapsulate(v);
            bounds = b;
        }

        // Each vertex gets the area-weighted mean of the faces that use it.
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            foreach (var tris in subMeshes)
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    var f = Vector3.Cross(verts[tris[i + 1]] - verts[tris[i]], verts[tris[i + 2]] - verts[tris[i]]);
                    n[tris[i]] += f;
                    n[tris[i + 1]] += f;
                    n[tris[i + 2]] += f;
                }
            normals = n.Select(v => v.normalized).ToArray();
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        Material[] mats = Array.Empty<Material>();
        [NonSerialized] bool instanced;

        public bool enabled { get; set; } = true;

        public Material sharedMaterial
        {
            get => mats.Length > 0 ? mats[0] : null;
            set
            {
                var m = mats.Length > 0 ? (Material[])mats.Clone() : new Material[1];
                m[0] = value;
                mats = m;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])mats.Clone();
            set { mats = (Material[])value.Clone(); instanced = false; }
        }

        // The first use gives this renderer its own copies, named "... (Instance)".
        public Material[] materials
        {
            get
            {
                if (!instanced)
                    mats = mats.Select(m => m == null ? m : new Material(m) { name = m.name + " (Instance)" }).ToArray();
                instanced = true;
                return (Material[])mats.Clone();
            }
            set => sharedMaterials = value;
        }

        public Material material
        {
            get => materials.FirstOrDefault();
            set => sharedMaterials = new[] { value };
        }

        // The world axis-aligned box around what the renderer draws.
        public Bounds bounds => Boxes.World(transform, LocalBounds());
        private protected virtual Bounds LocalBounds() => default;
    }

    public class MeshRenderer : Renderer
    {
        private protected override Bounds LocalBounds()
        {
            var mesh = GetComponent<MeshFilter>()?.sharedMesh;
            return mesh != null ? mesh.bounds : default;
        }
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;

        private protected override Bounds LocalBounds() => sprite != null ? sprite.bounds : default;
    }

    public class Camera : Behaviour
    {
        // The enabled camera tagged MainCamera, else the first enabled camera.
        public static Camera main
        {
            get
            {
                var cams = Live.OfType<Camera>().Where(c => c.isActiveAndEnabled).ToList();
                // When no enabled camera is tagged MainCamera the stub falls back to the first
                // enabled camera, while Unity returns null.
                return cams.FirstOrDefault(c => c.CompareTag("MainCamera")) ?? cams.FirstOrDefault();
            }
        }
    }

    public class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
    }
}
