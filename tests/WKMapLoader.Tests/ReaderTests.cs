/*
 * Checks the two model readers against small files written on the spot: glTF nodes become parts
 * with tags, lights and mirrored positions, OBJ objects become parts in the old-style legacy form,
 * and broken files fail with a message that says why. Each test writes its input under a shared
 * temp folder, reads it back and asserts on the resulting parts.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace WKMapLoader.Tests;

public class ReaderTests
{
    /// <summary>
    /// Every test file goes into one "wkml-tests" folder under the system temp path, so a file of
    /// the same name is overwritten on each run.
    /// </summary>
    static string Temp(string name) => Path.Combine(Path.GetTempPath(), "wkml-tests", name);

    [Fact]
    public void GltfMeshEmptyAndLightBecomePartsWithTags()
    {
        var path = Gltf.Write(Temp("reader.gltf"),
            new Node("Wall", At: new[] { 1f, 2f, 3f }, Size: new[] { 2f, 4f, 6f },
                Children: new[] { new Node("handhold; pass") }),
            new Node("Lamp", At: new[] { 0f, 5f, 0f },
                Children: new[] { new Node("Light", LightColor: new[] { 1f, 0.5f, 0.25f }, LightRange: 7f) }));

        var map = GlbReader.Read(path);

        var wall = map.Parts.Single(p => p.Name == "Wall");
        // A cube gives 8 corners and 12 faces, two triangles for each of its six sides.
        Assert.Equal(8, wall.Verts.Count);
        Assert.Equal(12, wall.Faces.Count);
        // The empty child "handhold; pass" adds no part of its own; its name is split on ";" into
        // the parent's tags.
        Assert.Equal(new[] { "handhold", "pass" }, wall.Tags);
        // glTF's X is mirrored into the engine's space.
        Assert.Equal(new Vector3(-1, 2, 3), wall.Position);
        // Mirroring flips only the sign of X in the position, so the box keeps its positive size
        // (2, 4, 6).
        Assert.Equal(new Vector3(2, 4, 6), wall.LocalBounds().size);

        var lamp = map.Parts.Single(p => p.Name == "Lamp");
        // "Lamp" has no mesh, and its single light child is merged into it, so one part carries
        // both its position and the light's colour and range.
        Assert.False(lamp.HasMesh);
        Assert.Equal(new Color(1f, 0.5f, 0.25f), lamp.LightColor);
        Assert.Equal(7f, lamp.LightRange);
    }

    [Fact]
    public void GltfLightsMergeOnlyIntoALoneMeshlessParentAndEmptiesWinOverOwnNames()
    {
        var path = Gltf.Write(Temp("rules.gltf"),
            new Node("lamp", Children: new[] { new Node("bulb", LightColor: new[] { 1f, 1f, 1f }) }),
            new Node("holder", Children: new[] { new Node("bulb2", LightColor: new[] { 1f, 1f, 1f }), new Node("spare", Size: new[] { 1f, 1f, 1f }) }),
            new Node("solid; smooth", Size: new[] { 1f, 1f, 1f }, Children: new[] { new Node("deco") }),
            new Node("pad", Size: new[] { 1f, 1f, 1f }));

        var parts = GlbReader.Read(path).Parts;

        // "bulb" merges into the lone, meshless "lamp", but "holder" has two children, so "bulb2"
        // and "spare" stay separate parts, listed after their parent.
        Assert.Equal(new[] { "lamp", "holder", "bulb2", "spare", "solid; smooth", "pad" }, parts.Select(p => p.Name));
        Assert.NotNull(parts[0].LightColor);
        Assert.Null(parts[1].LightColor);
        // Without a range the light's range comes from its intensity, held at 4 or more.
        Assert.Equal(4f, parts[2].LightRange);
        // An empty child's name replaces the parent's own name as its tags, so "solid; smooth"
        // ends up tagged only "deco".
        Assert.Equal(new[] { "deco" }, parts[4].Tags);
        Assert.Equal(new[] { "pad" }, parts[5].Tags);
        // "spare" is a child and ends up with no tags, while the top-level "pad" takes its own
        // name as its tag.
        Assert.Empty(parts[3].Tags);
    }

    [Fact]
    public void BrokenModelFilesSayWhy()
    {
        var glb = Temp("nojson.glb");
        File.WriteAllBytes(glb, new byte[] { 0x67, 0x6C, 0x54, 0x46, 2, 0, 0, 0, 20, 0, 0, 0, 0, 0, 0, 0, 0x42, 0x49, 0x4E, 0 });
        // The reader must reject these bytes with exactly this message rather than fail somewhere
        // further in.
        Assert.Equal("no JSON chunk in .glb", Assert.ThrowsAny<System.Exception>(() => GlbReader.Read(glb)).Message);

        var outside = Temp("outside.gltf");
        // Once percent-decoded, the buffer's uri climbs out of the model's folder, and the reader
        // must refuse to open it.
        File.WriteAllText(outside, "{\"buffers\":[{\"uri\":\"..%2Fsecret.bin\"}]}");
        Assert.StartsWith("buffer outside the model's folder", Assert.ThrowsAny<System.Exception>(() => GlbReader.Read(outside)).Message);
    }

    [Fact]
    public void ObjGroupsFacesAndIndicesAsWritten()
    {
        var path = Temp("rules.obj");
        File.WriteAllText(path, string.Join("\n",
            "v 0 0 0", "v 1 0 0", "v 0 1 0", "f 1 2 3",   // before any 'o': a part called unnamed
            "o empty", "o spawn", "v 2 0 0", "v 3 0 0", "v 2 1 0", "f -3/1/1 -2 -1", "f 4 5", // named by the next 'o'; a 2-vertex face is dropped
            "g nothing"));

        var map = ObjReader.Read(path);

        Assert.True(map.Legacy);
        Assert.Equal(new[] { "unnamed", "spawn" }, map.Parts.Select(p => p.Name));
        var spawn = map.Parts[1];
        Assert.Single(spawn.Faces);
        // The negative indices -3, -2 and -1 count back from the last vertex read, reaching the
        // three vertices after "o spawn", which are 0, 1 and 2 in that part.
        Assert.Equal(new[] { 0, 1, 2 }, spawn.Faces[0]);
        // X is mirrored into the engine's space.
        Assert.Equal(new Vector3(-2, 0, 0), spawn.Verts[0]);
        Assert.Equal(new[] { "spawn" }, spawn.Tags);
    }
}
