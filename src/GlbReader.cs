/*
 * Turns a binary or text glTF file into MapData: the bytes are split into JSON and binary chunks,
 * the small Json class parses the JSON into dictionaries, lists, strings, doubles, booleans and
 * nulls, and the reader then walks the chosen scene's node tree from its roots. Walk builds up
 * each node's world matrix and creates a MapPart for every node that is not an empty. It fills
 * that part through AddMesh and ReadAccessor and records it in partOf, so lights and empties can
 * later find the part above them. Tags are attached only after the whole tree is walked, because
 * they need that complete map.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace WKMapLoader
{
  // A .glb (or .gltf) reader: one scene, its mesh nodes as parts (their names kept), empties as tags of the
  // part above them, and KHR_lights_punctual lights: a light hung alone on a mesh-less part is given to that part.
  // Everything is converted to Unity's space: vertices and matrices mirrored along X, rotations mirrored to match.
  internal static class GlbReader
  {
    /// <exception cref="Exception">The file isn't a readable .glb.</exception>
    public static MapData Read(string path)
    {
      byte[] bytes = File.ReadAllBytes(path);
      string json;
      byte[] bin = null;
      if (bytes.Length >= 12 && BitConverter.ToUInt32(bytes, 0) == 0x46546C67u) // "glTF"
      {
        json = null;
        int offset = 12;
        // Each chunk is an 8-byte header (length, then type) followed by its data, so after a
        // 100-byte chunk at offset 12 the next header is read at 12 + 8 + 100 = 120. Chunks of any
        // other type are stepped over, and a later chunk of the same type replaces an earlier one.
        while (offset + 8 <= bytes.Length) // chunks: length, type, data
        {
          int chunkLength = BitConverter.ToInt32(bytes, offset);
          uint chunkType = BitConverter.ToUInt32(bytes, offset + 4);
          if (chunkType == 0x4E4F534Au) // JSON
          {
            json = Encoding.UTF8.GetString(bytes, offset + 8, chunkLength);
          }
          else if (chunkType == 0x004E4942u) // BIN
          {
            bin = new byte[chunkLength];
            Buffer.BlockCopy(bytes, offset + 8, bin, 0, chunkLength);
          }

          offset += 8 + chunkLength;
        }

        if (json == null) throw new Exception("no JSON chunk in .glb");
      }
      else
      {
        // Without the binary magic the whole file is taken as JSON text, and its buffers then come
        // from data: URIs or neighbouring files through LoadBuffer.
        json = Encoding.UTF8.GetString(bytes); // a bare .gltf with embedded or neighbouring data
      }

      // Every number comes back from Json as a double, which is why indices below go through
      // Convert.ToInt32 and values through Convert.ToSingle.
      Dictionary<string, object> root = (Dictionary<string, object>)Json.Parse(json);

      MapData data = new MapData();
      // Only the first buffer receives the .glb BIN chunk, selected by i == 0; a later buffer
      // without a uri comes back empty.
      List<byte[]> buffers = Arr(root, "buffers").Select((b, i) => LoadBuffer((Dictionary<string, object>)b, i == 0 ? bin : null, path)).ToList();
      List<Dictionary<string, object>> views = Arr(root, "bufferViews").Cast<Dictionary<string, object>>().ToList();
      List<Dictionary<string, object>> accessors = Arr(root, "accessors").Cast<Dictionary<string, object>>().ToList();
      List<Dictionary<string, object>> meshes = Arr(root, "meshes").Cast<Dictionary<string, object>>().ToList();
      List<Dictionary<string, object>> nodes = Arr(root, "nodes").Cast<Dictionary<string, object>>().ToList();

      data.MatNames = new List<string>();
      foreach (Dictionary<string, object> material in Arr(root, "materials"))
      {
        // An unnamed material is named by its position, so the third becomes material2. Faces
        // refer to materials by these names, and a repeated name overwrites the earlier colour in
        // MatColors.
        string matName = Str(material, "name") ?? ("material" + data.MatNames.Count);
        data.MatNames.Add(matName);
        // Only the base colour is read.
        if (material.TryGetValue("pbrMetallicRoughness", out object pbr) && pbr is Dictionary<string, object> p &&
            p.TryGetValue("baseColorFactor", out object c))
        {
          // Only the first three components are used, so the alpha of a four-element factor is
          // dropped.
          float[] v = ((List<object>)c).Select(Convert.ToSingle).ToArray();
          data.MatColors[matName] = new Color(v[0], v[1], v[2]);
        }
      }

      // KHR_lights_punctual: "lights" list on the root, a "light" index on the node.
      List<Dictionary<string, object>> lights = new List<Dictionary<string, object>>();
      if (Obj(root, "extensions") is Dictionary<string, object> rootExt &&
          Obj(rootExt, "KHR_lights_punctual") is Dictionary<string, object> lp)
        lights = Arr(lp, "lights").Cast<Dictionary<string, object>>().ToList();

      // Parent and world matrix of every node; then walk the tree and build parts.
      int[] parent = new int[nodes.Count];
      // -1 marks a root; a node listed as a child of several nodes keeps the last parent scanned.
      for (int i = 0; i < nodes.Count; i++) parent[i] = -1;
      for (int i = 0; i < nodes.Count; i++)
        foreach (object c in Arr(nodes[i], "children")) parent[Convert.ToInt32(c)] = i;

      Matrix4x4[] world = new Matrix4x4[nodes.Count];
      Dictionary<int, MapPart> partOf = new Dictionary<int, MapPart>();

      // A node is an empty for our purposes: it has a parent, no mesh, no children, and is not a light of its own.
      bool IsMarker(int i) => parent[i] >= 0 && !nodes[i].ContainsKey("mesh") && Arr(nodes[i], "children").Count == 0 && LightOf(nodes[i]) < 0;

      void Walk(int i, Matrix4x4 parentMatrix)
      {
        Dictionary<string, object> node = nodes[i];
        // The parent's matrix comes first, then the local one, so with Unity's column vectors the
        // local transform is applied before the parent's. Roots receive the identity, so their
        // world matrix is their local one.
        world[i] = parentMatrix * LocalMatrix(node);
        if (!IsMarker(i))
        {
          MapPart part = new MapPart
          {
            Name = Str(node, "name") ?? ("node" + i),
            Position = world[i].GetColumn(3),
            Rotation = world[i].rotation,
            Scale = world[i].lossyScale
          };
          // A light that is the only child of a mesh-less part is given to that part.
          int light = LightOf(node);
          // When the light node is the only child of a part without a mesh, the light's settings
          // go onto that parent part instead of a new one, and partOf then maps this node to the
          // parent as well.
          if (light >= 0 && parent[i] >= 0 && Arr(nodes[parent[i]], "children").Count == 1 &&
              partOf.TryGetValue(parent[i], out MapPart up) && !up.HasMesh)
            part = up;
          if (light >= 0 && light < lights.Count)
          {
            Dictionary<string, object> lt = lights[light];
            float[] c = Obj(lt, "color") is List<object> lc ? lc.Select(Convert.ToSingle).ToArray() : new[] { 1f, 1f, 1f };
            part.LightColor = new Color(c[0], c[1], c[2]);
            float intensity = lt.TryGetValue("intensity", out object li) ? Convert.ToSingle(li) : 1f;
            // Without an explicit range, one is derived from intensity: 100 gives sqrt(100) * 2 =
            // 20, 1 gives 2 and is clamped up to 4, and anything above 400 is clamped down to 40.
            part.LightRange = lt.TryGetValue("range", out object lr) ? Convert.ToSingle(lr) : Mathf.Clamp(Mathf.Sqrt(intensity) * 2f, 4f, 40f);
          }
          if (node.TryGetValue("mesh", out object mi)) AddMesh(part, meshes[Convert.ToInt32(mi)], world[i], accessors, views, buffers, data.MatNames);
          partOf[i] = part;
          // The Contains check keeps a parent that received a light from being added a second
          // time.
          if (!data.Parts.Contains(part)) data.Parts.Add(part);
        }

        // Children are walked even below empties, and each carries this node's world matrix down
        // the tree.
        foreach (object c in Arr(node, "children")) Walk(Convert.ToInt32(c), world[i]);
      }

      // The scene's roots; without one, every node nothing else parents.
      List<object> scenes = Arr(root, "scenes");
      // The scene defaults to index 0; if that scene doesn't exist, every node without a parent is
      // treated as a root.
      int sceneIndex = root.TryGetValue("scene", out object sv) ? Convert.ToInt32(sv) : 0;
      IEnumerable<int> roots = scenes.Count > sceneIndex
        ? Arr((Dictionary<string, object>)scenes[sceneIndex], "nodes").Select(Convert.ToInt32)
        : Enumerable.Range(0, nodes.Count).Where(i => parent[i] < 0);
      foreach (int r in roots) Walk(r, Matrix4x4.identity);

      // An empty under a part gives that part the tags in its name.
      for (int i = 0; i < nodes.Count; i++)
        if (IsMarker(i) && partOf.TryGetValue(parent[i], out MapPart owner))
          owner.Tags.AddRange(Tags.Split(Str(nodes[i], "name") ?? ""));

      // Parts that received no tags from an empty fall back to tags taken from their own name.
      foreach (MapPart part in data.Parts)
        if (part.Tags.Count == 0) part.Tags.AddRange(Tags.FromOwnName(part.Name));
      return data;
    }

    private static int LightOf(Dictionary<string, object> n)
    {
      // The light index is read from the node's extensions, and -1 means no light, which both
      // IsMarker and Walk rely on.
      if (Obj(n, "extensions") is Dictionary<string, object> ext && Obj(ext, "KHR_lights_punctual") is Dictionary<string, object> lp && lp.TryGetValue("light", out object l)) return Convert.ToInt32(l);
      return -1;
    }

    // A buffer: the .glb's own BIN chunk, an embedded data: URI, or a file beside the model.
    // <exception cref="Exception">The file or its data buffer can't be read.</exception>
    private static byte[] LoadBuffer(Dictionary<string, object> b, byte[] glbBin, string path)
    {
      string uri = Str(b, "uri");
      // A buffer with no uri is the .glb's BIN chunk, or an empty array when there is none.
      if (uri == null) return glbBin ?? new byte[0];
      // Everything after the first comma is decoded as base64, whatever media type comes before
      // it.
      if (uri.StartsWith("data:")) return Convert.FromBase64String(uri.Substring(uri.IndexOf(',') + 1));
      string dir = Path.GetDirectoryName(path);
      // A bare file name has no directory, so the current directory serves as the model's folder.
      string baseDir = Path.GetFullPath(string.IsNullOrEmpty(dir) ? "." : dir);
      string file = Path.GetFullPath(Path.Combine(baseDir, Uri.UnescapeDataString(uri)));
      // Checking against the folder plus a trailing separator stops a sibling such as maps2 from
      // passing for maps, and a uri like ../x.bin resolves outside the prefix and is rejected.
      string prefix = baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()) ? baseDir : baseDir + Path.DirectorySeparatorChar;
      if (!file.StartsWith(prefix, StringComparison.Ordinal)) throw new Exception("buffer outside the model's folder: " + uri);
      return File.ReadAllBytes(file);
    }

    /// <summary>
    /// These helpers return an empty list, null or the given defaults when a key is missing or
    /// holds another type, so absent optional fields need no separate checks.
    /// </summary>
    private static List<object> Arr(Dictionary<string, object> d, string key) => d.TryGetValue(key, out object v) && v is List<object> l ? l : new List<object>();
    private static object Obj(Dictionary<string, object> d, string key) => d.TryGetValue(key, out object v) ? v : null;
    private static string Str(Dictionary<string, object> d, string key) => d.TryGetValue(key, out object v) ? v as string : null;
    private static float[] Floats(Dictionary<string, object> d, string key, params float[] def) => d.TryGetValue(key, out object v) && v is List<object> l ? l.Select(Convert.ToSingle).ToArray() : def;

    private static Matrix4x4 LocalMatrix(Dictionary<string, object> n)
    {
      if (n.TryGetValue("matrix", out object m) && m is List<object> mm)
      {
        Matrix4x4 gl = new Matrix4x4(); // glTF matrices are column-major
        // Element col * 4 + row fills gl[row, col], so the first four numbers become the first
        // column.
        for (int col = 0; col < 4; col++) for (int row = 0; row < 4; row++) gl[row, col] = Convert.ToSingle(mm[col * 4 + row]);
        Matrix4x4 mirror = Matrix4x4.Scale(new Vector3(-1, 1, 1));
        // Multiplying by an X mirror on both sides converts the matrix to Unity's handedness: a
        // point is mirrored into glTF space, transformed there, and mirrored back.
        return mirror * gl * mirror;
      }
      float[] t = Floats(n, "translation", 0, 0, 0), r = Floats(n, "rotation", 0, 0, 0, 1), s = Floats(n, "scale", 1, 1, 1);
      // The TRS form gets the same conversion directly: the translation's X is negated, and the
      // quaternion's Y and Z are negated, which is the same rotation seen through the X flip.
      return Matrix4x4.TRS(new Vector3(-t[0], t[1], t[2]), new Quaternion(r[0], -r[1], -r[2], r[3]), new Vector3(s[0], s[1], s[2]));
    }

    private static void AddMesh(MapPart part, Dictionary<string, object> mesh, Matrix4x4 world, List<Dictionary<string, object>> accessors, List<Dictionary<string, object>> views, List<byte[]> buffers, List<string> matNames)
    {
      // Each vertex goes through the world matrix and is then rotated by the inverse of the part's
      // rotation, because the part applies that rotation itself.
      Quaternion toPartSpace = Quaternion.Inverse(part.Rotation); // the part carries its own rotation
      foreach (Dictionary<string, object> prim in Arr(mesh, "primitives"))
      {
        // A primitive with no mode counts as mode 4; any other mode, or a primitive without
        // POSITION, adds nothing.
        if ((prim.TryGetValue("mode", out object mode) ? Convert.ToInt32(mode) : 4) != 4) continue; // only triangle lists
        Dictionary<string, object> attrs = (Dictionary<string, object>)prim["attributes"];
        if (!attrs.TryGetValue("POSITION", out object pi)) continue;
        float[] pos = ReadAccessor(accessors[Convert.ToInt32(pi)], views, buffers);
        int vertCount = pos.Length / 3;
        // Indices are local to their primitive, so vertBase shifts them past the vertices added
        // earlier: after 24 vertices, index 0 of the next primitive becomes 24.
        int vertBase = part.Verts.Count;
        for (int v = 0; v < vertCount; v++)
        {
          // X is negated here to convert the raw glTF coordinate, which the mirrored world matrix
          // expects.
          Vector3 p = world.MultiplyPoint3x4(new Vector3(-pos[v * 3], pos[v * 3 + 1], pos[v * 3 + 2]));
          part.Verts.Add(toPartSpace * p);
        }
        float[] idx = prim.TryGetValue("indices", out object ii)
          ? ReadAccessor(accessors[Convert.ToInt32(ii)], views, buffers)
          : Enumerable.Range(0, vertCount).Select(x => (float)x).ToArray();
        // A missing or out-of-range material index leaves the faces with an empty material name.
        string mat = prim.TryGetValue("material", out object mi) && Convert.ToInt32(mi) < matNames.Count
          ? matNames[Convert.ToInt32(mi)] : "";
        // One or two trailing indices that don't complete a triangle are ignored.
        for (int t = 0; t + 2 < idx.Length; t += 3)
        {
          part.Faces.Add(new[] { vertBase + (int)idx[t], vertBase + (int)idx[t + 1], vertBase + (int)idx[t + 2] });
          part.FaceMats.Add(mat);
        }
      }
    }

    // Reads an accessor into floats; properly interleaved (byteStride), every component type glTF allows.
    private static float[] ReadAccessor(Dictionary<string, object> acc, List<Dictionary<string, object>> views, List<byte[]> buffers)
    {
      int count = Convert.ToInt32(acc["count"]);
      int components = Str(acc, "type") switch
      {
        "SCALAR" => 1, "VEC2" => 2, "VEC3" => 3, "VEC4" => 4, _ => 1
      };
      int componentType = Convert.ToInt32(acc["componentType"]);
      // The byte size follows the type code: 5126 and 5125 take 4 bytes, 5123 and 5122 take 2, and
      // everything else 1, matching how the switch below reads each one.
      int size = componentType == 5126 || componentType == 5125 ? 4 : componentType == 5123 || componentType == 5122 ? 2 : 1;
      float[] result = new float[count * components];
      // An accessor with no buffer view yields count * components zeros.
      if (!acc.TryGetValue("bufferView", out object bv)) return result; // zeros: no buffer view
      Dictionary<string, object> view = views[Convert.ToInt32(bv)];
      byte[] data = buffers[Convert.ToInt32(view["buffer"])];
      int offset = (view.TryGetValue("byteOffset", out object bo) ? Convert.ToInt32(bo) : 0) +
                   (acc.TryGetValue("byteOffset", out object ao) ? Convert.ToInt32(ao) : 0);
      // Without byteStride the elements are packed: a VEC3 of 4-byte values has stride 12, so
      // element 2's third component sits at offset + 24 + 8.
      int stride = view.TryGetValue("byteStride", out object bs) ? Convert.ToInt32(bs) : components * size;
      for (int i = 0; i < count; i++)
        for (int c = 0; c < components; c++)
        {
          int p = offset + i * stride + c * size;
          // Each integer becomes a float of the same value, so index values stay exact up to
          // 16777216.
          result[i * components + c] = componentType switch
          {
            5126 => BitConverter.ToSingle(data, p),
            5125 => BitConverter.ToUInt32(data, p),
            5123 => BitConverter.ToUInt16(data, p),
            5122 => BitConverter.ToInt16(data, p),
            5121 => data[p],
            _ => (sbyte)data[p]
          };
        }
      return result;
    }
  }

  internal static class Json
  {
    /// <summary>
    /// Parses one JSON value by recursive descent, with i as a shared cursor that each helper moves
    /// past what it consumed; objects become Dictionary&lt;string, object&gt;, arrays become
    /// List&lt;object&gt;, and every number becomes a double.
    /// </summary>
    public static object Parse(string s)
    {
      int i = 0;
      return Value(s, ref i);
    }

    private static void Ws(string s, ref int i) { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }

    private static object Value(string s, ref int i)
    {
      Ws(s, ref i);
      char ch = s[i];
      if (ch == '{')
      {
        var obj = new Dictionary<string, object>();
        i++;
        Ws(s, ref i);
        // An empty object is caught here. Otherwise each pass reads a key, skips the colon with a
        // single step, and reads the value; the loop then consumes the next character and ends on
        // a closing brace, while a comma continues it.
        if (s[i] == '}') { i++; return obj; }
        do
        {
          Ws(s, ref i);
          string key = Str(s, ref i);
          Ws(s, ref i); i++; // ':'
          // A key repeated within one object keeps its last value.
          obj[key] = Value(s, ref i);
          Ws(s, ref i);
        } while (s[i++] != '}');
        return obj;
      }

      if (ch == '[')
      {
        var arr = new List<object>();
        i++;
        Ws(s, ref i);
        if (s[i] == ']') { i++; return arr; }
        do { arr.Add(Value(s, ref i)); Ws(s, ref i); } while (s[i++] != ']');
        return arr;
      }

      if (ch == '"') return Str(s, ref i);
      if (string.CompareOrdinal(s, i, "true", 0, 4) == 0) { i += 4; return true; }
      if (string.CompareOrdinal(s, i, "false", 0, 5) == 0) { i += 5; return false; }
      if (string.CompareOrdinal(s, i, "null", 0, 4) == 0) { i += 4; return null; }
      // The scan collects sign, digit, point and exponent characters, and invariant-culture
      // parsing keeps the machine's culture from misreading the decimal point.
      int start = i;
      while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
      return double.Parse(s.Substring(start, i - start), System.Globalization.CultureInfo.InvariantCulture);
    }

    private static string Str(string s, ref int i)
    {
      var sb = new StringBuilder();
      i++; // opening quote
      while (s[i] != '"')
      {
        if (s[i] == '\\')
        {
          // Reads the character after the backslash; unknown escapes such as \" \\ or \/ append
          // that character itself.
          char e = s[++i];
          switch (e)
          {
            case 'n': sb.Append('\n'); break;
            case 't': sb.Append('\t'); break;
            case 'r': sb.Append('\r'); break;
            case 'b': sb.Append('\b'); break;
            case 'f': sb.Append('\f'); break;
            case 'u': sb.Append((char)Convert.ToInt32(s.Substring(i + 1, 4), 16)); i += 4; break;
            default: sb.Append(e); break;
          }
          i++;
        }
        else sb.Append(s[i++]);
      }
      // Steps over the closing quote, so the caller resumes right after the string.
      i++; // closing quote
      return sb.ToString();
    }
  }
}
