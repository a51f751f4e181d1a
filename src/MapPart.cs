using System.Collections.Generic;
using UnityEngine;

namespace WKMapLoader;

/// <summary>
/// One part of a loaded map. Verts are the part's own mesh before its rotation is applied; faces are
/// polygons given as indices into Verts, each with a material name in FaceMats. Parts with no faces
/// are empty parts: a position and tags, nothing to render.
/// </summary>
internal class MapPart
{
    public string Name = "";
    public List<string> Tags = new();
    public List<Vector3> Verts = new();
    public List<int[]> Faces = new();
    public List<string> FaceMats = new();

    public Quaternion Rotation = Quaternion.identity;
    public Vector3 Scale = Vector3.one;
    public Vector3 Position;
    public Color? LightColor;
    public float? LightRange;

    public bool HasMesh => Faces.Count > 0;

    /// <summary>Bounds of the verts in their own (pre-rotation) space.</summary>
    public Bounds LocalBounds()
    {
        // With no verts, the bounds collapse to the position turned back into the part's own
        // space, so WorldCenter-style math stays consistent.
        if (Verts.Count == 0) return new Bounds(Quaternion.Inverse(Rotation) * Position, Vector3.zero);
        // Seeds from a vert used by a face so loose verts outside every face don't stretch the
        // bounds.
        var b = new Bounds(Verts[Faces.Count > 0 ? Faces[0][0] : 0], Vector3.zero);
        foreach (var f in Faces)
            foreach (var i in f)
                b.Encapsulate(Verts[i]);
        return b;
    }

    /// <summary>Where the mesh's bounds sit once the part's rotation is applied.</summary>
    public Vector3 WorldCenter => HasMesh ? Rotation * LocalBounds().center : Position;

    public Bounds WorldBounds()
    {
        // Empty parts report a zero-size box at their position.
        if (!HasMesh) return new Bounds(Position, Vector3.zero);
        // Rotation is applied before encapsulating, so this is the box around the rotated verts,
        // not a rotated box; the position is not added.
        var b = new Bounds(Rotation * Verts[Faces[0][0]], Vector3.zero);
        foreach (var f in Faces)
            foreach (var i in f)
                b.Encapsulate(Rotation * Verts[i]);
        return b;
    }
}

internal class MapData
{
    public List<MapPart> Parts = new();
    /// <summary>
    /// Material names are matched without case.
    /// </summary>
    public Dictionary<string, Color> MatColors = new(System.StringComparer.OrdinalIgnoreCase);
    public List<string> MatNames = new();
    public bool Legacy;
}
