using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace WKMapLoader
{
    /// <summary>
    /// Generates the boom course: a stair of walls climbed with explosive-rebar blasts.
    /// Wall n is sized for n+1 boom-bars; each wall has a roof platform on its far side
    /// with the next checkpoint button, and the last roof holds the win button.
    /// Writes boom_course.obj/.mtl, a note and a report into the maps folder.
    /// </summary>
    internal static class BoomCourse
    {
        // number of walls
        private const int Stages = 5;

        private const float Gap = 3f;

        /// <summary>Builds two plain parallel 300 m test walls (4 m apart, marks every 5 m,
        /// lamps every 20 m) instead of the course.</summary>
        public static bool TestMode;
        private const float DefaultPerBar = 3.0f;
        private const float T = 0.5f, L = 5.0f, P = 7.0f, W = 9.0f;
        public const string NoteText =
            "Use boom-bars to push off the walls up to next lvl. "
            + "Reach the top.";

        public static string Generate(string mapsDir, float perBar)
        {
            // Ground and mid-air launches are sized apart: the first bar of a wall starts from
            // standstill, the others are fired while already flying. Default 3 m when nothing
            // has been logged.
            float ground = perBar, air = perBar;
            // A positive perBar overrides logged data entirely; zero or negative asks for
            // calibration from the log.
            string howFrom = perBar > 0 ? $"set by hand: {perBar:0.0} m per boom-bar" : null;
            // Short-circuit means PerBarHeights only runs, and only overwrites ground, air and
            // howFrom, when no hand value was given.
            bool learned = perBar <= 0 && BoomLog.PerBarHeights(out ground, out air, out howFrom);
            if (perBar <= 0 && !learned)
            {
                ground = air = DefaultPerBar;
                howFrom = $"default {DefaultPerBar:0.0} m per boom-bar (no attempts logged)";
            }
            // wall height for a number of boom-bars: one from the ground, the rest in the air
            float Bars(int bars) { return ground + (bars - 1) * air; }

            var ic = CultureInfo.InvariantCulture;
            var obj = new StringBuilder();
            var mtl = new StringBuilder();
            int vcount = 0;
            obj.AppendLine("# Boom course - explosive rebar wall tower (WK Map Loader 'boomcourse')");
            obj.AppendLine("mtllib boom_course.mtl");

            // text-writing helpers
            string N(float v) { return v.ToString("0.###", ic); }
            void Material(string name, float r, float g, float b)
            {
                mtl.AppendLine("newmtl " + name + "\nKd " + N(r) + " " + N(g) + " " + N(b) + "\n");
            }
            // A box as game coords (bottom face y0, top y1), written in the game's own handedness.
            void Box(string name, string mat, float x0, float y0, float z0, float x1, float y1, float z1)
            {
                // Only x is normalised because the wall boxes are given with x ends in either
                // order depending on side; y and z are always passed low to high.
                if (x0 > x1) { float t = x0; x0 = x1; x1 = t; }
                obj.AppendLine("o " + name);
                obj.AppendLine("usemtl " + mat);
                float[][] c =
                {
                    new[]{x0,y0,z1}, new[]{x1,y0,z1}, new[]{x1,y1,z1}, new[]{x0,y1,z1},
                    new[]{x0,y0,z0}, new[]{x1,y0,z0}, new[]{x1,y1,z0}, new[]{x0,y1,z0},
                };
                foreach (var cc in c)
                    obj.AppendLine("v " + N(-cc[0]) + " " + N(cc[1]) + " " + N(cc[2]));
                int[][] faces =
                {
                    new[]{2,1,4,3}, new[]{5,6,7,8}, new[]{1,5,8,4},
                    new[]{6,2,3,7}, new[]{3,4,8,7}, new[]{1,2,6,5},
                };
                foreach (var f in faces)
                    obj.AppendLine("f " + string.Join(" ", f.Select(i => (i + vcount).ToString(ic))));
                // Every box writes exactly 8 vertices; vcount must advance by that so the next
                // shape's faces point at its own vertices.
                vcount += 8;
            }
            // A button on a post; the post is named after the button with a "smooth_post_" prefix.
            void Button(string name, string mat, float x, float y, float z)
            {
                Box("smooth_post_" + name, "post", x - 0.12f, y, z - 0.12f, x + 0.12f, y + 1.0f, z + 0.12f);
                Box(name, mat, x - 0.3f, y + 1.0f, z - 0.3f, x + 0.3f, y + 1.25f, z + 0.3f);
            }
            // A round (elliptic) disc with its axis along y: a ring of side quads plus a
            // top cap and a bottom fan around the two centre vertices.
            void Cylinder(string name, string mat, float cx, float y0, float cz,
                          float rx, float rz, float h, int seg = 16)
            {
                obj.AppendLine("o " + name);
                obj.AppendLine("usemtl " + mat);
                var pts = new Vector3[2 * seg + 2];
                for (int k = 0; k < seg; k++)
                {
                    float a = k * 2 * Mathf.PI / seg;
                    float x = cx + Mathf.Cos(a) * rx, z = cz + Mathf.Sin(a) * rz;
                    pts[k] = new Vector3(x, y0, z);
                    pts[seg + k] = new Vector3(x, y0 + h, z);
                }
                pts[2 * seg] = new Vector3(cx, y0, cz);
                pts[2 * seg + 1] = new Vector3(cx, y0 + h, cz);
                foreach (var q in pts)
                    obj.AppendLine("v " + N(-q.x) + " " + N(q.y) + " " + N(q.z));
                int b0 = vcount;                 // 0-based index of pts[0] in the shared OBJ
                // Modulo wraps index seg back to 0, closing the ring; the +1 converts to OBJ's
                // 1-based numbering.
                int Lo(int k) { k %= seg; return b0 + 1 + k; }
                int Hi(int k) { k %= seg; return b0 + 1 + seg + k; }
                // The two centre vertices follow the 2*seg ring vertices, hence positions 2*seg+1
                // and 2*seg+2 after b0.
                int bot = b0 + 2 * seg + 1, top = b0 + 2 * seg + 2;
                for (int k = 0; k < seg; k++)
                {
                    obj.AppendLine($"f {Lo(k + 1)} {Hi(k + 1)} {Hi(k)} {Lo(k)}");   // side
                    obj.AppendLine($"f {top} {Hi(k)} {Hi(k + 1)}");                // cap
                    obj.AppendLine($"f {bot} {Lo(k + 1)} {Lo(k)}");                // floor
                }
                // Matches the 2*seg+2 vertices written above; a mismatch would shift every later
                // shape's face indices.
                vcount += 2 * seg + 2;
            }

            // ---- build --------------------------------------------------
            Material("post", 0.25f, 0.25f, 0.25f);               // dark iron
            Material("button", 0.8f, 0.05f, 0.03f);
            Material("lamp", 1f, 0.85f, 0.6f);
            Material("button_yellow", 0.9f, 0.75f, 0.05f);
            Material("save_green", 0.1f, 0.75f, 0.2f);
            Material("win_green", 0.15f, 0.9f, 0.3f);
            Material("wall", 0.42f, 0.4f, 0.38f);
            Material("ground", 0.3f, 0.28f, 0.26f);

            // floor + start pad under the first checkpoint
            Box("ground", "ground", -7f, -1f, -11f, 7f, 0f, 6f);
            Box("spawn", "post", -0.5f, 0.5f, -8.5f, 0.5f, 1.5f, -7.5f);
            Button("checkpoint_6_rebar_explosive", "button", -3f, 0f, -9f);
            // The yellow buddy button at the start pad.
            Button("buddy_button", "button_yellow", -1.8f, 0f, -9f);
            // In-world hint (the course note plate next to the spawn pad).
            Box("note", "post", 1f, 0.05f, -8f, 1.4f, 0.15f, -7.6f);

            float bottom = 0f;            // y of the current wall's foot; after the walls, the top

            if (TestMode)
            {
                // two parallel 300 m walls 4 m apart, marks every 5 m (thicker every 10 m),
                // lamps every 20 m
                ground = air = 0f;
                howFrom = "test walls (boomcourse test)";
                Box("wall_test_a", "wall", -2.5f, 0f, -4f, -2f, 300f, 4f);
                Box("wall_test_b", "wall",  2.0f, 0f, -4f, 2.5f, 300f, 4f);
                Material("mark", 0.9f, 0.9f, 0.9f);
                for (int m = 5; m < 300; m += 5)
                {
                    float w = (m % 10 == 0) ? 0.12f : 0.05f;
                    Box($"deco_mark_a_{m}", "mark", -1.99f, m - w, -4f, -1.97f, m + w, 4f);
                    Box($"deco_mark_b_{m}", "mark",  1.97f, m - w, -4f, 1.99f, m + w, 4f);
                }
                for (int m = 10; m < 300; m += 20)
                    Box($"light_25.{m:000}", "lamp", -0.15f, m, 5f, 0.15f, m + 0.3f, 5.3f);
                // The top reported for test mode is the 300 m wall height.
                bottom = 300f;
            }
            else
            {
                float cx = 0f;                // x of the current wall's centre
                int side = 1;                 // which way the next wall steps
                for (int n = 0; n < Stages; n++)
                {
                    // The first wall already needs two boom-bars; stage n needs n+2, so 5 stages
                    // span 2 to 6 bars.
                    int bars = n + 2;         // boom-bars needed for wall n+1
                    float height = Bars(bars);
                    // Runs 0 to 1 across the stages to fade each platform's colour; Stages must
                    // stay above 1 or this divides by zero.
                    float shade = n / (Stages - 1f);
                    string plat = "platform_" + (n + 1);
                    Material(plat, 0.75f - 0.4f * shade, 0.5f + 0.1f * shade, 0.3f + 0.45f * shade);

                    // wall: two thin boards with an open gap between (a wall-run surface each)
                    Box($"wall_{n + 1}_a", "wall", cx - side * Gap / 2f, bottom, -2.5f, cx - side * 2f, bottom + height, 2.5f);
                    // The second board is 0.5 m lower than the first, on the side the roof
                    // platform reaches toward.
                    Box($"wall_{n + 1}_b", "wall", cx + side * Gap / 2f, bottom, -2.5f, cx + side * 2f, bottom + height - 0.5f, 2.5f);
                    Box($"light_20.{n:000}", "lamp", cx - 0.15f, bottom + height * 0.6f, 3.5f,
                        cx + 0.15f, bottom + height * 0.6f + 0.3f, 3.8f);
                    float topY = bottom + height;

                    // roof platform on the wall top, reaching out to the next wall
                    Box(plat, plat, cx + side * Gap / 2f, topY - 0.5f, -4.5f,
                        cx + side * 9f, topY, 4.5f);
                    // The next wall's centre sits 5.5 m over, under the roof platform that spans
                    // from Gap/2 to 9 m on this side.
                    float nextCx = cx + side * 5.5f;
                    Box($"light_16.{n:000}", "lamp", nextCx - 0.15f, topY + 5f, -0.15f,
                        nextCx + 0.15f, topY + 5.3f, 0.15f);
                    if (n < Stages - 1)
                    {
                        // Checkpoint numbers follow the bar count, so the button on wall n's roof
                        // is named for the n+3 bars of the coming stage.
                        Button($"checkpoint_{bars + 1}_rebar_explosive", "button",
                               nextCx, topY, 3.6f);
                        if (n == 1)
                            Box("save_pad_3", "save_green", nextCx - 1f, topY,
                                -4.3f, nextCx + 1f, topY + 0.08f, -2.8f);
                    }
                    else
                    {
                        // the final roof: exit block and the win button
                        Box("exit", "post", nextCx - 0.5f, topY + 0.5f, -1f,
                            nextCx + 0.5f, topY + 1.5f, 0f);
                        Box("smooth_post_win", "post", nextCx - 0.12f, topY,
                            2.4f, nextCx + 0.12f, topY + 1.0f, 2.64f);
                        Cylinder("win_button", "win_green", nextCx, topY + 1.0f,
                                 2.52f, 0.35f, 0.22f, 0.12f, 16);
                    }
                    // advance the layout to the next wall
                    cx = nextCx;
                    bottom = topY;
                    // Flipping side makes the walls zigzag, each one stepping back the other way
                    // from the last.
                    side = -side;
                }
            }

            // ---- write --------------------------------------------------
            string obj_path = Path.Combine(mapsDir, "boom_course.obj");
            File.WriteAllText(obj_path, obj.ToString());
            File.WriteAllText(Path.ChangeExtension(obj_path, ".mtl"), mtl.ToString());

            string note = Path.Combine(mapsDir, "boom_course_note.txt");
            File.WriteAllText(note, NoteText);

            // Lists the same bar counts the loop used, 2 through Stages+1, so the report matches
            // the built walls.
            var heights = Enumerable.Range(2, Stages).Select(bars => Bars(bars).ToString("0.0", ic));
            string report = (learned ? "calibrated from logged attempts" : "NOT calibrated")
                + $"\n{howFrom}\nwall heights: {string.Join(", ", heights)} m\ntop: {bottom:0.0} m\n";
            File.WriteAllText(Path.Combine(mapsDir, "boom_course_report.txt"), report);

            Plugin.Say($"Boom course rebuilt - {howFrom}. Walls {string.Join(", ", heights)} m, top at {bottom:0} m.");
            // The returned name matches the written file's base name without extension.
            return "boom_course";
        }
    }
}
