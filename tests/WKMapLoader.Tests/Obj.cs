using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace WKMapLoader.Tests;

/// <summary>Writes .obj files of named boxes, each with an optional material.</summary>
public static class Obj
{
    public static string Write(string path, string mtl, params (string Name, string Mat, float[] At, float[] Size)[] boxes)
    {
        var lines = new List<string> { "mtllib " + mtl };
        int n = 0;
        foreach (var (name, mat, c, s) in boxes)
        {
            lines.Add("o " + name);
            if (mat != null) lines.Add("usemtl " + mat);
            float x = s[0] / 2, y = s[1] / 2, z = s[2] / 2;
            foreach (var (a, b, d) in new[] { (-x, -y, -z), (x, -y, -z), (x, y, -z), (-x, y, -z), (-x, -y, z), (x, -y, z), (x, y, z), (-x, y, z) })
                lines.Add(string.Format(CultureInfo.InvariantCulture, "v {0} {1} {2}", c[0] + a, c[1] + b, c[2] + d));
            foreach (var f in new[] { (1, 2, 3, 4), (5, 8, 7, 6), (1, 5, 6, 2), (4, 3, 7, 8), (1, 4, 8, 5), (2, 6, 7, 3) })
                lines.Add($"f {n + f.Item1} {n + f.Item2} {n + f.Item3} {n + f.Item4}");
            n += 8;
        }
        File.WriteAllLines(path, lines);
        return path;
    }
}
