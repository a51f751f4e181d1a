using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace WKMapLoader.Tests;

public class ReaderTests
{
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
        Assert.Equal(8, wall.Verts.Count);
        Assert.Equal(12, wall.Faces.Count);
        Assert.Equal(new[] { "handhold", "pass" }, wall.Tags);
        // glTF's X is mirrored into the engine's space.
        Assert.Equal(new Vector3(-1, 2, 3), wall.Position);
        Assert.Equal(new Vector3(2, 4, 6), wall.LocalBounds().size);

        var lamp = map.Parts.Single(p => p.Name == "Lamp");
        Assert.False(lamp.HasMesh);
        Assert.Equal(new Color(1f, 0.5f, 0.25f), lamp.LightColor);
        Assert.Equal(7f, lamp.LightRange);
    }
}
