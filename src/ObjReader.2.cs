/*
 * Reads a Wavefront OBJ file, plus any MTL library it names, into MapData parts, and turns a part
 * into Unity meshes. Read gathers every vertex into one shared list, groups faces under o/g names,
 * then renumbers each group's vertices so every MapPart holds only the ones its faces use, with
 * each face's material kept in a parallel FaceMats list. BuildMesh fans each polygon into
 * triangles with unshared vertices and planar UVs. BuildLedgeMesh welds vertices and raises walls
 * along the open edges of faces that point roughly up. Both subtract an offset, so mesh vertices
 * are relative to it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace WKMapLoader
{
    internal static class ObjReader
    {
        public static MapData Read(string path)
        {
            var data = new MapData { Legacy = true };
            var verts = new List<Vector3>();
            var parts = new List<(string Name, List<int[]> Faces, List<string> Mats)>();
            (string Name, List<int[]> Faces, List<string> Mats) cur = default;
            string mat = "";

            // X is mirrored as vertices are read
            foreach (var line in File.ReadLines(path))
            {
                var t = line.Trim();
                if (t.Length == 0 || t[0] == '#') continue;
                var p = t.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                switch (p[0])
                {
                    case "mtllib": {
                        var mtl = Path.Combine(Path.GetDirectoryName(path)!, t.Substring(6).Trim());
                        if (File.Exists(mtl)) ReadMtl(mtl, data.MatColors);
                        break; }
                    // The name is taken from the raw line after the keyword, so a material name
                    // that contains spaces stays whole.
                    case "usemtl": mat = p.Length > 1 ? t.Substring(6).Trim() : ""; break;
                    case "v": verts.Add(new Vector3(-F(p[1]), F(p[2]), F(p[3]))); break;
                    case "o": case "g":
                        var name = p.Length > 1 ? t.Substring(p[0].Length).Trim() : "unnamed";
                        // a group with no faces yet makes no new part: it takes the new name
                        if (cur.Faces != null && cur.Faces.Count == 0) cur.Name = name;
                        else parts.Add(cur = (name, new List<int[]>(), new List<string>()));
                        // Writes cur back into the last slot, so the stored part gets the name set
                        // on the local copy. This holds in both branches because cur is always the
                        // last part added.
                        parts[parts.Count - 1] = cur;
                        break;
                    case "f":
                        // Faces met before any o or g line go into a part named "unnamed".
                        if (cur.Faces == null) parts.Add(cur = ("unnamed", new List<int[]>(), new List<string>()));
                        var idx = new int[p.Length - 1];
                        for (int i = 1; i < p.Length; i++)
                        {
                            // Only the position index before the first '/' is used; texture and
                            // normal indices in v/vt/vn forms are ignored.
                            int vi = int.Parse(p[i].Split('/')[0], CultureInfo.InvariantCulture);
                            // OBJ indices count from 1, and negative ones count back from the
                            // vertices read so far. With 10 vertices read, 3 becomes 2 and -1
                            // becomes 9.
                            idx[i - 1] = vi < 0 ? verts.Count + vi : vi - 1;
                        }
                        // faces of fewer than three vertices are skipped
                        if (idx.Length >= 3) { cur.Faces.Add(idx); cur.Mats.Add(mat); }
                        break;
                }
            }

            // Groups that never got a face are dropped here.
            foreach (var o in parts.Where(o => o.Faces.Count > 0))
            {
                var part = new MapPart { Name = o.Name };

                // Maps a global vertex index to the part's local index in order of first use, so
                // faces on global 40, 41, 42 become 0, 1, 2.
                var remap = new Dictionary<int, int>();
                foreach (var f in o.Faces)
                    part.Faces.Add(f.Select(i =>
                    {
                        if (!remap.TryGetValue(i, out var v))
                        {
                            v = remap[i] = part.Verts.Count;
                            part.Verts.Add(verts[i]);
                        }
                        return v;
                    }).ToArray());
                part.FaceMats.AddRange(o.Mats);

                // The part's position is set to the centre of its local bounds.
                part.Position = part.LocalBounds().center;
                part.Tags.AddRange(Tags.Legacy(o.Name));
                data.Parts.Add(part);
            }
            return data;
        }

        /// <summary>
        /// Only newmtl names and their Kd diffuse colours are kept. A Kd line before any newmtl is
        /// ignored, and a repeated material name overwrites the earlier colour.
        /// </summary>
        static void ReadMtl(string path, Dictionary<string, Color> colors)
        {
            string? cur = null;
            foreach (var line in File.ReadLines(path))
            {
                var t = line.Trim();
                var p = t.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                if (p.Length == 0) continue;
                if (p[0] == "newmtl") cur = t.Substring(6).Trim();
                else if (p[0] == "Kd" && cur != null && p.Length >= 4)
                    colors[cur] = new Color(F(p[1]), F(p[2]), F(p[3]));
            }
        }

        /// <summary>The part's Unity mesh: triangles grouped into submeshes by material, UVs projected.</summary>
        public static Mesh BuildMesh(MapPart part, Vector3 offset, float uvScale, out List<string> matNames)
        {
            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            matNames = new List<string>();
            var subTris = new List<List<int>>();

            for (int f = 0; f < part.Faces.Count; f++)
            {
                var poly = part.Faces[f];
                var mat = part.FaceMats[f];
                // Each distinct material gets one submesh in order of first appearance, so
                // matNames[s] names submesh s.
                int sub = matNames.IndexOf(mat);
                if (sub < 0) { sub = matNames.Count; matNames.Add(mat); subTris.Add(new List<int>()); }
                var tris = subTris[sub];
                // Fan triangulation: a polygon of n vertices gives n-2 triangles. The quad 0,1,2,3
                // becomes (0,2,1) and (0,3,2), which reverses the winding read from the file.
                for (int i = 1; i < poly.Length - 1; i++)
                {
                    Vector3 a = part.Verts[poly[0]] - offset, b = part.Verts[poly[i + 1]] - offset,
                           c = part.Verts[poly[i]] - offset;
                    var nrm = Vector3.Cross(b - a, c - a);
                    // The largest normal component picks the projection plane. A floor with normal
                    // (0,1,0) maps x,z to UV, and a wall facing x maps z,y.
                    float ax = Mathf.Abs(nrm.x), ay = Mathf.Abs(nrm.y), az = Mathf.Abs(nrm.z);
                    foreach (var v0 in new[] { a, b, c })
                    {
                        // UVs come from the position with the offset added back, so they do not
                        // change with the offset.
                        var v = v0 + offset; // projected along the world axes, texture scale per metre
                        Vector2 uv = ax >= ay && ax >= az ? new Vector2(v.z, v.y) :
                                     ay >= az ? new Vector2(v.x, v.z) : new Vector2(v.x, v.y);
                        // Every triangle gets three vertices of its own, with none shared, so
                        // RecalculateNormals gives flat faces.
                        tris.Add(verts.Count); verts.Add(v0); uvs.Add(uv * uvScale);
                    }
                }
            }

            // 32-bit indices let a mesh hold more than 65535 vertices.
            var mesh = new Mesh { name = part.Name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            mesh.SetVertices(verts); mesh.SetUVs(0, uvs); mesh.subMeshCount = subTris.Count;
            for (int s = 0; s < subTris.Count; s++) mesh.SetTriangles(subTris[s], s);
            mesh.RecalculateNormals(); mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// A mesh of walls along the rim: face vertices are welded by position, edges met only once
        /// are the perimeter, and each such edge gives an upright wall `height` tall.
        /// </summary>
        public static Mesh? BuildLedgeMesh(MapPart part, Vector3 offset,
            Vector3 worldUp, float maxUpAngle, float height)
        {
            var keyOf = new Dictionary<Vector3Int, int>();
            var welded = new List<Vector3>();
            int Weld(int v)
            {
                var w = part.Verts[v];
                // Positions are rounded to a 1/1000 grid before matching. For example, x = 1.0004
                // and x = 0.9996 both become 1000 and weld into one vertex.
                var k = new Vector3Int(Mathf.RoundToInt(w.x * 1000), Mathf.RoundToInt(w.y * 1000), Mathf.RoundToInt(w.z * 1000));
                if (!keyOf.TryGetValue(k, out var i)) { i = welded.Count; keyOf[k] = i; welded.Add(w); }
                return i;
            }

            // the perimeter is taken only from faces tilted from worldUp by no more than maxUpAngle
            var edgeCount = new Dictionary<long, int>();
            void AddEdge(int a, int b)
            {
                // The smaller index goes in the high 32 bits, so edge (5,3) and edge (3,5) share
                // the key 3<<32|5.
                long key = a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
                edgeCount.TryGetValue(key, out var n);
                edgeCount[key] = n + 1;
            }
            foreach (var poly in part.Faces)
                for (int i = 1; i < poly.Length - 1; i++)
                {
                    int a = Weld(poly[0]), b = Weld(poly[i + 1]), c = Weld(poly[i]);
                    var nrm = Vector3.Cross(welded[b] - welded[a], welded[c] - welded[a]);
                    // Degenerate triangles and triangles tilted more than maxUpAngle from worldUp
                    // add no edges.
                    if (nrm.sqrMagnitude < 1e-12f || Vector3.Angle(nrm, worldUp) > maxUpAngle) continue;
                    AddEdge(a, b); AddEdge(b, c); AddEdge(c, a);
                }

            var verts = new List<Vector3>();
            var tris = new List<int>();
            foreach (var kv in edgeCount)
                if (kv.Value == 1)
                {
                    var a = welded[(int)(kv.Key >> 32)] - offset;
                    var b = welded[(int)(kv.Key & 0xffffffff)] - offset;
                    var up = worldUp.normalized * height;
                    int s = verts.Count;
                    verts.Add(a); verts.Add(b); verts.Add(b + up); verts.Add(a + up);
                    // The two triangles cover the quad a, b, b+up, a+up, so the wall is drawn from
                    // one side only.
                    tris.AddRange(new[] { s, s + 2, s + 1, s, s + 3, s + 2 });
                }
            // Returns null when no open edge is found.
            if (verts.Count == 0) return null;
            var mesh = new Mesh { name = part.Name + "_ledge", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            mesh.SetVertices(verts); mesh.SetTriangles(tris, 0); mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// The invariant culture reads "1.5" the same under any locale; text that is not a number
        /// throws.
        /// </summary>
        static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
    }
}
