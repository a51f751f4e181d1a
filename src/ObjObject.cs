using System.Collections.Generic;
using UnityEngine;

namespace WKMapLoader;

/// <summary>A named object from a parsed OBJ file: its polygon faces and the material of each.</summary>
internal class ObjObject
{
    public string Name;
    /// <summary>
    /// Indices point into pools shared by every object in the file, not into a list of this
    /// object's own.
    /// </summary>
    public List<int[]> Faces = new List<int[]>();        // each face = vertex indices into the shared pools
    /// <summary>
    /// Must stay the same length as Faces, since a face and its material share an index.
    /// </summary>
    public List<string> FaceMats = new List<string>();   // material per face, parallel to Faces
}
