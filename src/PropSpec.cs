/*
 * Turns an object name into a prop spec: the name is split on colons, the second field is the mesh
 * name, and each later field is tried as a tag that sets a field. Tags that match no form or fail
 * to parse are skipped, so the defaults stay. Rotation is rebuilt from Forward and Up on each
 * read.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace WKMapLoader
{
    // An object name reads "<anything>:<mesh>:<tag>:<tag>...". Tags:
    // btn=<action> a button's action, y<deg> the yaw, s<scale> a uniform scale,
    // f<x,y,z> / u<x,y,z> forward and up, screen a text screen, tree a whole
    // button tree taken from the source levels.
    internal class PropSpec
    {
        public string Mesh, Action;
        public bool Screen, Tree;
        public float Yaw;
        public Quaternion Rotation => Quaternion.LookRotation(Forward, Up);

        public static PropSpec Parse(string name)
        {
            // Only a trailing suffix is cut, so "x:Lamp:y90.001" becomes "x:Lamp:y90".
            name = Regex.Replace(name, @"\.\d{3}$", "");   // drop Blender's .001 copy suffix
            var p = name.Split(':');
            // A name with no colon gets an empty mesh; the first field is never read.
            var s = new PropSpec { Mesh = p.Length > 1 ? p[1] : "" };
            foreach (var t in p.Skip(2))
            {
                if (t.StartsWith("btn=")) { s.Action = t.Substring(4); continue; }
                if (t == "screen") { s.Screen = true; continue; }
                if (t == "tree") { s.Tree = true; continue; }
                if (t.StartsWith("y") && float.TryParse(t.Substring(1), NumberStyles.Float, CultureInfo.InvariantCulture, out var yaw))
                { s.Yaw = yaw; continue; }
                if (t.StartsWith("s") && float.TryParse(t.Substring(1), NumberStyles.Float, CultureInfo.InvariantCulture, out var sc))
                { s.Scale = sc; continue; }
                // For example "f0,0,1" sets Forward to (0,0,1), while "u1,2" is skipped because it
                // has two numbers.
                if ((t.StartsWith("f") || t.StartsWith("u")) && TryVec(t.Substring(1), out var v))
                { if (t[0] == 'f') s.Forward = v; else s.Up = v; continue; }
            }
            return s;
        }

        public Vector3 Forward = Vector3.forward, Up = Vector3.up;
        public float Scale = 1f;

        private static bool TryVec(string s, out Vector3 v)
        {
            v = Vector3.zero;
            var f = s.Split(',');
            if (f.Length != 3) return false;
            var inv = CultureInfo.InvariantCulture;
            if (!float.TryParse(f[0], NumberStyles.Float, inv, out var a) || !float.TryParse(f[1], NumberStyles.Float, inv, out var b)
                || !float.TryParse(f[2], NumberStyles.Float, inv, out var c)) return false;
            v = new Vector3(a, b, c);
            // A vector shorter than 0.001 returns false, so Parse keeps the default and
            // LookRotation never sees a zero direction.
            return v.sqrMagnitude > 1e-6f;
        }
    }
}
