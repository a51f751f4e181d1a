/*
 * Loads an OBJ file into MapData and turns its parts into Unity meshes. Read collects vertices,
 * names groups, keeps each face's position indices and material, reads diffuse colours from a
 * referenced MTL file, and emits one MapPart per group that has faces, holding only the vertices
 * it uses. BuildMesh turns a part into a mesh with projected UVs and one submesh per material.
 * BuildLedgeMesh raises strips along the open edges of the part's flat enough triangles.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace WKMapLoader;

/// Minimal OBJ reader producing one MapPart per `o`/`g` group, with material
/// colours taken from a referenced MTL file.
internal static class ObjReader
{
    /// <summary>
    /// Parsing is single pass, so a face's material is whichever usemtl came last before it, and a
    /// negative index refers only to vertices already read; malformed numbers or short v lines
    /// throw.
    /// </summary>
    public static MapData Read(string path)
    {
        var data = new MapData { Legacy = true };
        var verts = new List<Vector3>();
        var groups = new List<(string name, List<int[]> faces, List<string> mats)>();
        // The working group is a tuple copy: its face and material lists are shared with the entry
        // in groups, but its name is not.
        var cur = (name: (string)null, faces: (List<int[]>)null, mats: (List<string>)null);
        string curMat = "";

        foreach (string raw in File.ReadLines(path))
        {
            string ln = raw.Trim();
            if (ln.Length == 0 || ln[0] == '#') continue;
            string[] t = ln.Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries);
            switch (t[0])
            {
                case "mtllib":
                {
                    // The library name is everything after the keyword, resolved against the OBJ
                    // file's folder; a missing file is skipped.
                    string mtl = Path.Combine(Path.GetDirectoryName(path)!, ln.Substring(6).Trim());
                    if (File.Exists(mtl)) ReadMtl(mtl, data.MatColors);
                    break;
                }
                case "usemtl":
                    curMat = t.Length > 1 ? ln.Substring(6).Trim() : "";
                    break;
                case "v":
                    // X is negated on load, mirroring the model.
                    verts.Add(new Vector3(-F(t[1]), F(t[2]), F(t[3])));
                    break;
                case "o":
                case "g":
                {
                    string name = t.Length > 1 ? ln.Substring(t[0].Length).Trim() : "unnamed";
                    // A group with no faces yet is renamed rather than duplicated, so a `g` right
                    // after an `o` yields one part.
                    if (cur.faces != null && cur.faces.Count == 0) cur.name = name;
                    else groups.Add(cur = (name, new List<int[]>(), new List<string>()));
                    // Writes the tuple back so a rename reaches the stored entry.
                    groups[groups.Count - 1] = cur;
                    break;
                }
                case "f":
                {
                    if (cur.faces == null) groups.Add(cur = ("unnamed", new List<int[]>(), new List<string>()));
                    var idx = new int[t.Length - 1];
                    for (int i = 1; i < t.Length; i++)
                    {
                        // v/vt/vn: keep the position index only
                        int p = int.Parse(t[i].Split('/')[0], CultureInfo.InvariantCulture);
                        // Negative indices count back from the vertices read so far (10 read, -1
                        // gives 9); positive ones are 1-based (1 gives 0).
                        idx[i - 1] = p < 0 ? verts.Count + p : p - 1;
                    }
                    // Faces with fewer than three corners are dropped together with their material
                    // entry, keeping faces and mats parallel.
                    if (idx.Length >= 3)
                    {
                        cur.faces!.Add(idx);
                        cur.mats!.Add(curMat);
                    }
                    break;
                }
            }
        }

        foreach (var g in groups.Where(o => o.faces.Count > 0))
        {
            var part = new MapPart { Name = g.name };
            // Maps file-wide vertex indices to part-local ones in first-use order, so each part
            // stores only vertices its faces reference, each once.
            var remap = new Dictionary<int, int>();
            foreach (var face in g.faces)
                part.Faces.Add(face.Select(i =>
                {
                    if (!remap.TryGetValue(i, out int n)) { n = remap[i] = part.Verts.Count; part.Verts.Add(verts[i]); }
                    return n;
                }).ToArray());
            part.FaceMats.AddRange(g.mats);
            part.Position = part.LocalBounds().center;
            part.Tags.AddRange(Tags.Legacy(g.name));
            data.Parts.Add(part);
        }
        return data;
    }

    private static void ReadMtl(string path, Dictionary<string, Color> colors)
    {
        string? cur = null;
        foreach (string raw in File.ReadLines(path))
        {
            string ln = raw.Trim();
            string[]? t = ln.Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries);
            if (t.Length == 0) continue;
            // A later Kd for the same material overwrites the earlier one; Kd before any newmtl is
            // ignored.
            if (t[0] == "newmtl") cur = ln.Substring(6).Trim();
            else if (t[0] == "Kd" && cur != null && t.Length >= 4)
                colors[cur] = new Color(F(t[1]), F(t[2]), F(t[3]));
        }
    }

    /// World-mapped UVs: dominant-axis plane projection per triangle, scaled by
    /// the caller's material scale. Triangles are 3 verts each (fan-triangulated).
    /// With `fit`, coordinates are normalized per axis to the part's bounds.
    /// Returns a mesh with one submesh per distinct material, in first-seen order
    /// (returned via `matNames`).
    public static Mesh BuildMesh(MapPart part, Vector3 offset, System.Func<string?, Vector2> uvScale,
        bool fit, out List<string> matNames)
    {
        // Caches uvScale per material so it is called once per distinct name, with null stored
        // under the empty key.
        var scaleOf = new Dictionary<string, Vector2>();
        var bounds = part.LocalBounds();
        var verts = new List<Vector3>();
        var uvs = new List<Vector2>();
        matNames = new List<string>();
        var tris = new List<List<int>>();
        foreach (var (face, fi) in part.Faces.Select((f, i) => (f, i)))
        {
            // Linear search keeps submesh order equal to first appearance; tris[k] collects
            // triangles for matNames[k].
            int mat = matNames.IndexOf(part.FaceMats[fi]);
            if (mat < 0) { matNames.Add(part.FaceMats[fi]); tris.Add(new List<int>()); mat = matNames.Count - 1; }
            var pool = tris[mat];
            if (!scaleOf.TryGetValue(part.FaceMats[fi] ?? "", out Vector2 matScale)) scaleOf[part.FaceMats[fi] ?? ""] = matScale = uvScale(part.FaceMats[fi]);
            // Fan triangulation with corners 0, i+1, i, the reverse of the file's order; a quad
            // [0,1,2,3] gives (0,2,1) and (0,3,2).
            for (int i = 1; i < face.Length - 1; i++)
            {
                Vector3 a = part.Verts[face[0]] - offset, b = part.Verts[face[i + 1]] - offset, c = part.Verts[face[i]] - offset;
                Vector3 nrm = Vector3.Cross(b - a, c - a);
                float ax = Mathf.Abs(nrm.x), ay = Mathf.Abs(nrm.y), az = Mathf.Abs(nrm.z);
                foreach (var w in new[] { a, b, c })
                {
                    // fit: normalized to the part's bounds; otherwise absolute coordinates
                    Vector3 p = fit
                        ? new Vector3(Frac(w.x + offset.x, bounds.min.x, bounds.size.x),
                                      Frac(w.y + offset.y, bounds.min.y, bounds.size.y),
                                      Frac(w.z + offset.z, bounds.min.z, bounds.size.z))
                        : w + offset;
                    // Projects onto the plane facing the largest normal component, with ties going
                    // to X, then Y: an X-facing triangle uses (z, y).
                    var uv = ax >= ay && ax >= az ? new Vector2(p.z, p.y) :
                             ay >= az ? new Vector2(p.x, p.z) : new Vector2(p.x, p.y);
                    // Every triangle gets three fresh vertices, none shared, so UVs can differ per
                    // triangle and recalculated normals come out flat per face.
                    pool.Add(verts.Count);
                    verts.Add(w); // vertices are relative to offset
                    uvs.Add(Vector2.Scale(uv, matScale));
                }
            }
        }
        // 32-bit indices allow more than 65535 vertices, which unshared triangles reach quickly.
        var mesh = new Mesh { name = part.Name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
        mesh.SetVertices(verts);
        mesh.SetUVs(0, uvs);
        mesh.subMeshCount = tris.Count;
        for (int i = 0; i < tris.Count; i++) mesh.SetTriangles(tris[i], i);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    /// Builds upright ribbons of the given height along the open edges of the
    /// surfaces whose angle from worldUp is at most maxUpAngle. Returns null
    /// when there are no such edges.
    public static Mesh? BuildLedgeMesh(MapPart part, Vector3 offset, Vector3 worldUp,
        float maxUpAngle, float height)
    {
        // weld coincident vertices to expose the mesh's boundary edges
        var keyOf = new Dictionary<Vector3Int, int>();
        var welded = new List<Vector3>();
        int Weld(int i)
        {
            var k = part.Verts[i];
            // Positions are rounded to thousandths before keying, so corners within that grid
            // share one welded index and keep the first position seen.
            var key = new Vector3Int(Mathf.RoundToInt(k.x * 1000f), Mathf.RoundToInt(k.y * 1000f), Mathf.RoundToInt(k.z * 1000f));
            if (!keyOf.TryGetValue(key, out int m)) { m = welded.Count; keyOf[key] = m; welded.Add(k); }
            return m;
        }
        var edgeCount = new Dictionary<long, int>();
        void AddEdge(int a, int b)
        {
            // Smaller index goes in the high 32 bits, so edges (3,7) and (7,3) give the same key.
            long key = a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
            edgeCount.TryGetValue(key, out int n);
            edgeCount[key] = n + 1;
        }
        foreach (var face in part.Faces)
        {
            for (int i = 1; i < face.Length - 1; i++)
            {
                var (a, b, c) = (Weld(face[0]), Weld(face[i + 1]), Weld(face[i]));
                var n = Vector3.Cross(welded[b] - welded[a], welded[c] - welded[a]);
                // Degenerate triangles and those tilted more than maxUpAngle from worldUp add no
                // edges, so a border against a steep face also counts as open.
                if (n.sqrMagnitude < 1e-12f || Vector3.Angle(n, worldUp) > maxUpAngle) continue;
                AddEdge(a, b); AddEdge(b, c); AddEdge(c, a);
            }
        }
        // Every boundary edge (used by exactly one triangle) becomes one quad.
        var verts = new List<Vector3>();
        var tris = new List<int>();
        foreach (var e in edgeCount)
        {
            // Count 1 means only one kept triangle uses the edge; shared interior edges reach 2.
            if (e.Value != 1) continue;
            var p = welded[(int)(e.Key >> 32)] - offset;
            var q = welded[(int)(e.Key & 0xFFFFFFFF)] - offset;
            var up = worldUp.normalized * height;
            int v = verts.Count;
            verts.Add(p); verts.Add(q); verts.Add(q + up); verts.Add(p + up);
            // Two triangles per quad: p, q, q+up, p+up; facing follows welded index order.
            tris.AddRange(new[] { v, v + 2, v + 1, v, v + 3, v + 2 });
        }
        if (verts.Count == 0) return null;
        var ledge = new Mesh { name = part.Name + "_ledge", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
        ledge.SetVertices(verts);
        ledge.SetTriangles(tris, 0);
        ledge.RecalculateBounds();
        return ledge;
    }

    private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>
    /// Maps x into the bounds along one axis (min 2, size 4, x 3 gives 0.25); axes thinner than
    /// 1e-4 give 0 to avoid dividing by nearly zero.
    /// </summary>
    private static float Frac(float x, float min, float size) => size > 1e-4f ? (x - min) / size : 0f;
}
