/*
 * Tracks the player's grounded speed and flat sprint jumps on each Track call, then, on Generate,
 * reads the movement physics and the rebar's recoil and simulates jumps with zero up to N rebar
 * throws. It searches push angle and first-throw time for each throw count, rescales every
 * distance to the measured real jump, and picks each gap between the k and k + 1 rebar distances.
 * It then writes a course .obj, its .mtl, a report and a legend note into the maps folder. The
 * static fields filled by Track (maxGroundSpeed, bestFlatJump) are what ReadPhysics and Generate
 * read, so the player must have sprinted and jumped before Generate gives a usable course.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using UnityEngine;

namespace WKMapLoader
{
    // Measures the player's own running speed and sprint jump, then designs, reports and writes
    // an .obj course whose gaps need one more rebar throw each to cross.
    internal static class RebarCourse
    {
        /// <summary>
        /// Snapshot of the player's movement values and the rebar's recoil, copied once per
        /// Generate and handed to every Simulate call; encumbrance is always set to 1.
        /// </summary>
        private sealed class Phys
        {
            /// <summary>
            /// Simulate treats gravity as negative: the jump's upward speed is jumpHeight times
            /// -gravity, and each step adds gravity times gravityMult to the vertical speed.
            /// </summary>
            public float gravity, gravityMult, jumpHeight, drag, airControl, sprintSpeed, dt, encumbrance;
            public float recoil, maxRecoil;       // the rebar's recoil and its cap
            public float runSpeedWorld;           // measured running speed, m/s
            public string rebarName;
        }

        /// <summary>
        /// Only ever grows, and nothing here resets it; ReadPhysics copies it as the simulated run
        /// speed.
        /// </summary>
        private static float maxGroundSpeed;      // observed: fastest running speed on the ground
        /// <summary>
        /// Flipped by ToggleJumpStats; while on, Track prints a line for every landed jump longer
        /// than 0.5 m, flat or not.
        /// </summary>
        private static bool jumpStats;
        /// <summary>
        /// True from the first ungrounded sample until the next grounded one; takeoff, takeoffTime,
        /// apex and takeoffSpeed describe that one jump.
        /// </summary>
        private static bool airborne;
        private static Vector3 takeoff;
        private static float takeoffTime;
        private static float apex;
        /// <summary>
        /// Longest qualifying flat sprint jump seen so far; only grows, and Generate uses it to
        /// rescale all simulated distances.
        /// </summary>
        private static float bestFlatJump;
        private static float takeoffSpeed;

        /// <summary>
        /// Yaw in degrees for the sideways off-aim check in Best; the forgiveDeg argument only
        /// tilts the elevation.
        /// </summary>
        private const float SideForgiveDeg = 20f;

        // Watches the player: fastest ground speed, and each jump from takeoff to landing.
        public static void Track(ENT_Player p)
        {
            // Each call samples one moment, so jump detection needs repeated calls while the
            // player moves; with no player or controller it does nothing.
            if (p == null || p.cCon == null) return;
            bool grounded = p.IsGrounded(false);
            Vector3 vel = p.cCon.velocity;
            if (grounded)
            {
                float speed = new Vector2(vel.x, vel.z).magnitude;
                // Samples of 40 or more are ignored, so a single such reading can never raise the
                // maximum.
                if (speed > maxGroundSpeed && speed < 40f) maxGroundSpeed = speed;
            }
            Vector3 pos = p.transform.position;
            // The first ungrounded sample opens a jump; returning here keeps the takeoff sample
            // from also being tested as a landing.
            if (!airborne && !grounded)
            {
                airborne = true;
                takeoff = pos;
                takeoffTime = Time.time;
                apex = pos.y;
                takeoffSpeed = new Vector2(vel.x, vel.z).magnitude;
                return;
            }
            if (airborne)
            {
                // Highest y reached, sampled each call while airborne.
                apex = Mathf.Max(apex, pos.y);
                if (grounded)
                {
                    airborne = false;
                    // Distance is horizontal only; drop is landing height minus takeoff height,
                    // negative when landing lower.
                    float dist = new Vector2(pos.x - takeoff.x, pos.z - takeoff.z).magnitude;
                    float drop = pos.y - takeoff.y;
                    // Only a flat sprint jump counts: same height, taken at speed, short and low.
                    if (Mathf.Abs(drop) < 0.3f && dist > 1f && takeoffSpeed > 0.6f * maxGroundSpeed && Time.time - takeoffTime < 1.5f && apex - takeoff.y < 3f && dist > bestFlatJump)
                        bestFlatJump = dist;
                    // Example of the speed rule above: with maxGroundSpeed 7 m/s a jump counts
                    // only if taken at over 4.2 m/s.
                    if (jumpStats && dist > 0.5f)
                        Plugin.Say($"Jump: {dist:0.0} m far, {apex - takeoff.y:0.0} m high, {Time.time - takeoffTime:0.00} s, landed {drop:+0.0;-0.0} m");
                }
            }
        }

        public static void ToggleJumpStats()
        {
            // Only flips the flag; Track does the printing.
            jumpStats = !jumpStats;
            Plugin.Say("Jump stats " + (jumpStats ? "ON - every jump prints its distance." : "OFF."));
        }

        // Reads a float field by name, public or not; the fallback when it is missing.
        private static float FloatField(object o, string field, float fallback)
        {
            // A null object gives the fallback through the null-conditional; a field that exists
            // but does not hold a float also falls back.
            FieldInfo info = o?.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (info != null && info.GetValue(o) is float value) return value;
            return fallback;
        }

        /// <summary>
        /// Returns null with a problem when the rebar can't be found, or a filled Phys plus a
        /// problem when no running speed is known; Generate refuses both.
        /// </summary>
        private static Phys ReadPhysics(ENT_Player p, out string problem)
        {
            problem = null;
            Phys ph = new Phys
            {
                gravity = p.gravity,
                gravityMult = FloatField(p, "gravityMult", 1f),
                jumpHeight = p.jumpHeight,
                drag = p.dragCoefficient,
                airControl = p.airControl,
                sprintSpeed = p.sprintSpeed,
                dt = Time.fixedDeltaTime,
                encumbrance = 1f,
                runSpeedWorld = maxGroundSpeed
            };
            GameObject prefab = ItemTools.FindItemPrefab("rebar");
            // A null at any step of this chain, or a hand item that is not a HandItem_Shoot,
            // leaves shoot null.
            HandItem_Shoot shoot = prefab?.GetComponent<Item_Object>()?.itemData?.handItemAsset as HandItem_Shoot;
            if (shoot == null)
            {
                problem = "Could not find the rebar item (or it isn't a throwable).";
                return null;
            }
            ph.rebarName = prefab.name;
            ph.recoil = shoot.recoil;
            ph.maxRecoil = shoot.maxRecoilMagnitude;
            // Below 1 m/s the measurement is treated as missing; the Phys is still returned but
            // the set problem stops Generate.
            if (ph.runSpeedWorld < 1f)
            {
                problem = "No running speed measured yet - sprint on flat ground for ~2 seconds, then run 'rebarcourse' again.";
            }
            return ph;
        }

        /// <summary>
        /// Returns the map name "rebar_course" after writing its files, or null after telling the
        /// player why nothing was built.
        /// </summary>
        public static string Generate(string mapsDir, int platforms, float interval, float forgiveDeg)
        {
            ENT_Player p = ENT_Player.playerObject;
            if (p == null) { Plugin.Say("Start a run first."); return null; }
            Phys ph = ReadPhysics(p, out string problem);
            if (ph == null || problem != null) { Plugin.Say(problem); return null; }
            Plugin.Log.LogInfo($"Rebar course physics: gravity {ph.gravity} x{ph.gravityMult}, jumpHeight {ph.jumpHeight}, drag {ph.drag}, " +
                $"airControl {ph.airControl}, sprintSpeed {ph.sprintSpeed}, dt {ph.dt}, run {ph.runSpeedWorld:0.00} m/s, " +
                $"rebar '{ph.rebarName}' recoil {ph.recoil} cap {ph.maxRecoil}, throw interval {interval}s, forgiveness {forgiveDeg}°");

            // One entry per rebar count from 0 to platforms, so platforms + 1 entries and best[n]
            // is the result with n throws.
            List<(float max, float min, float lat, float ang, float at, float air)> best = new List<(float, float, float, float, float, float)>();
            // Each Best call runs a full grid of simulations, so this loop is the costly part of
            // Generate.
            for (int n = 0; n <= platforms; n++) best.Add(Best(ph, n, interval, forgiveDeg));

            // Calibrate against the player's real best sprint jump: the whole course is rescaled
            // so the simulated no-rebar jump matches it.
            float scale = 1f;
            // Example: real jump 6.0 m and simulated plain jump 5.0 m give scale 1.2, so a
            // one-rebar max of 8.0 m becomes 9.6 m; angles, throw times and airtimes are left
            // unscaled.
            if (bestFlatJump > 1f && best[0].max > 0.1f)
            {
                scale = bestFlatJump / best[0].max;
                for (int n = 0; n < best.Count; n++)
                {
                    (float max, float min, float lat, float ang, float at, float air) = best[n];
                    best[n] = (max * scale, min * scale, lat * scale, ang, at, air);
                }
                Plugin.Say($"Calibrated to your real sprint jump ({bestFlatJump:0.0} m): distances x{scale:0.00}.");
            }
            else
            {
                Plugin.Say("Not calibrated - do a few sprint jumps on flat ground first for accurate gaps.");
            }

            StringBuilder report = new StringBuilder();
            // Exact comparison with 1 decides whether the report says calibrated, since scale
            // stays 1 only when calibration was skipped.
            report.AppendLine(scale != 1f ? $"calibrated: real sprint jump {bestFlatJump:0.0} m, scale x{scale:0.00}" : "NOT calibrated (no real jump measured)");
            report.AppendLine("rebars | max dist | dist with aim off | push angle | first throw | airtime");
            for (int n = 0; n <= platforms; n++)
                report.AppendLine($"{n} | {best[n].max:0.0} m | {best[n].min:0.0} m | {best[n].ang:0}° up | {best[n].at:0.00} s | {best[n].air:0.00} s");

            // Each gap must be out of reach with k rebars, yet reachable with k + 1 even with the aim off.
            List<float> gaps = new List<float>();
            List<string> warnings = new List<string>();
            // Gap k follows platform k + 1 and is crossed with k + 1 rebars, giving platforms - 1
            // gaps; best[platforms] is used only for the message and platform widths.
            for (int k = 0; k < platforms - 1; k++)
            {
                float need = best[k].max + 0.75f;
                float extra = best[k + 1].min;
                // Example: best[k].max 6.0 and best[k + 1].min 9.0 give need 6.75 and gap 6.75 +
                // 0.3 × 2.25 ≈ 7.4 m; when min is not above need, the gap is the midpoint of both
                // maxes and a warning is kept.
                float gap = extra > need ? need + 0.3f * (extra - need) : (best[k].max + best[k + 1].max) / 2f;
                if (extra <= need) warnings.Add($"gap {k + 1}: {k + 1} rebars barely beat {k} - the ±{forgiveDeg}° forgiveness can't be kept there");
                gaps.Add(gap);
            }


            // The file names are fixed, so each run replaces the previous course, report and note
            // in mapsDir.
            string file = Path.Combine(mapsDir, "rebar_course.obj");
            WriteObj(file, platforms, gaps, best);
            File.WriteAllText(Path.Combine(mapsDir, "rebar_course_report.txt"), report.ToString() + "\ngaps (edge to edge): " + string.Join(", ", gaps.Select(g => g.ToString("0.0", CultureInfo.InvariantCulture) + " m")) + (warnings.Count > 0 ? "\n\nWARNINGS:\n" + string.Join("\n", warnings) : ""));
            Plugin.Log.LogInfo("Rebar course:\n" + report + "gaps: " + string.Join(", ", gaps.Select(g => g.ToString("0.0"))));
            foreach (string w in warnings) Plugin.Say("Warning: " + w);
            // best[1] must exist here, so platforms must be at least 1.
            Plugin.Say($"Normal sprint jump {best[0].max:0.0} m, 1 rebar {best[1].max:0.0} m, {platforms} rebars {best[platforms].max:0.0} m. " + $"Best push ≈ {best[1].ang:0}° above horizontal = look that far below straight-back.");
            // Matches the base name of the written .obj.
            return "rebar_course";
        }

        // Fixed-step replay of one jump with the given rebar throws; ends at the first landing.
        private struct Result { public float forward, lateral, airtime; }

        private static Result Simulate(Phys ph, int throws, float t0, float interval, Vector3 push)
        {

            // Velocities live in internal units; multiplying by ppm each step turns the
            // displacement into metres, and the start run speed is divided by it.
            const float ppm = 175f;
            Vector3 want = new Vector3(0f, 0f, ph.runSpeedWorld / ppm);  // forward run speed
            // With encumbrance fixed at 1 the Min term is 1, so the jump speed is jumpHeight times
            // -gravity.
            want.y = ph.jumpHeight * -ph.gravity * Mathf.Min(ph.encumbrance * 2f, 1f);  // the jump itself
            Vector3 disp = Vector3.zero;
            int done = 0;
            float t = 0f;
            Vector3 forward = Vector3.forward;
            // Fixed steps of fixedDeltaTime, capped at 4000; at dt 0.02 that is 80 simulated
            // seconds.
            for (int step = 0; step < 4000; step++)
            {
                // Throw i fires at t0 + i × interval; the while loop fires every throw already due
                // before this step moves.
                while (done < throws && t >= t0 + done * interval)
                {
                    Vector3 add = push * ph.recoil / 10f;
                    float f = 1f;
                    // When the velocity after the throw, projected on the push, exceeds maxRecoil,
                    // the throw counts half; e.g. an add of length 2 then adds 1.
                    if (Vector3.Project(want + add, add).magnitude > ph.maxRecoil) f = 0.5f;
                    want += add * f;
                    disp += add * f;
                    done++;
                }
                want.y += ph.gravity * ph.gravityMult * ph.dt;
                // A constant forward air-control push every step, scaled by 0.15.
                want += forward * (ph.sprintSpeed * ph.airControl * ph.encumbrance) * ph.dt * 0.15f;
                float sp = want.magnitude;
                // Quadratic drag against the velocity, clamped to half the current speed so one
                // step can slow but never reverse it; skipped near zero speed.
                if (sp > 1e-6f) { Vector3 drag = -want / sp * (ph.drag * sp * sp) * ph.dt; want += Vector3.ClampMagnitude(drag, sp / 2f); }
                disp += want * ph.dt * ppm;
                t += ph.dt;
                // Landing is being back at or below takeoff height while falling; the 0.05 s floor
                // keeps the first steps near y = 0 from ending the jump.
                if (disp.y <= 0f && want.y < 0f && t > 0.05f) break;
            }

            // forward is metres along +z; lateral is the sideways distance without its sign.
            return new Result { forward = disp.z, lateral = Mathf.Abs(disp.x), airtime = t };
        }

        /// <summary>
        /// Elevation tilts above the horizontal and yaw turns toward +x; (0, 0) gives straight
        /// forward (0, 0, 1).
        /// </summary>
        private static Vector3 PushDir(float elevationDeg, float yawDeg)
        {
            float e = elevationDeg * Mathf.Deg2Rad, y = yawDeg * Mathf.Deg2Rad;
            return new Vector3(Mathf.Sin(y) * Mathf.Cos(e), Mathf.Sin(e), Mathf.Cos(y) * Mathf.Cos(e)).normalized;
        }

        // Best push angle and first-throw time for n rebars; min is the distance with the aim
        // off by the forgiveness up, down or sideways.
        private static (float max, float min, float lat, float ang, float at, float air) Best(Phys ph, int n, float interval, float forgiveDeg)
        {
            // With no rebar the plain jump is its own worst case: min equals max and drift is 0.
            if (n == 0)
            {
                Result r0 = Simulate(ph, 0, 0f, interval, Vector3.forward);
                return (r0.forward, r0.forward, 0, 0, 0, r0.airtime);
            }
            float bestFwd = float.MinValue, bestAng = 0, bestAt = 0, bestAir = 0;
            // Grid search over elevation -10° to 80° and first throw 0 to 1.2 s; the strict >
            // keeps the earlier pair on ties.
            for (float a = -10f; a <= 80f; a += 2.5f)
                for (float at = 0f; at <= 1.2f; at += 0.025f)
                {
                    Result r = Simulate(ph, n, at, interval, PushDir(a, 0f));
                    if (r.forward > bestFwd) { bestFwd = r.forward; bestAng = a; bestAt = at; bestAir = r.airtime; }
                }
            // Three off-aim replays at the best start time: lower, higher and yawed; min is the
            // worst forward distance, and lat comes from the yawed one only.
            Result fwd = Simulate(ph, n, bestAt, interval, PushDir(bestAng - forgiveDeg, 0f));
            Result bwd = Simulate(ph, n, bestAt, interval, PushDir(bestAng + forgiveDeg, 0f));
            Result side = Simulate(ph, n, bestAt, interval, PushDir(bestAng, SideForgiveDeg));
            float min = Mathf.Min(fwd.forward, Mathf.Min(bwd.forward, side.forward));
            return (bestFwd, min, side.lateral, bestAng, bestAt, bestAir);
        }


        /// <summary>
        /// Course runs along +z with y up and platform tops at y = 0; x is negated on output, and
        /// vcount tracks OBJ's 1-based global vertex index that every shape's face indices build
        /// on.
        /// </summary>
        private static void WriteObj(string path, int platforms, List<float> gaps, List<(float max, float min, float lat, float ang, float at, float air)> best)
        {
            StringBuilder obj = new StringBuilder(), mtl = new StringBuilder();
            int vcount = 0;
            CultureInfo ic = CultureInfo.InvariantCulture;
            obj.AppendLine("# Rebar course - generated by WK Map Loader 'rebarcourse'");
            obj.AppendLine("mtllib rebar_course.mtl");
            // Invariant formatting keeps a dot as decimal separator whatever the game's locale.
            string Mat(string name, float r, float g, float b) => $"newmtl {name}\nKd {r.ToString("0.###", ic)} {g.ToString("0.###", ic)} {b.ToString("0.###", ic)}\n";
            mtl.AppendLine(Mat("post", 0.25f, 0.25f, 0.25f));
            mtl.AppendLine(Mat("button", 0.8f, 0.05f, 0.03f));        // red rebar buttons
            mtl.AppendLine(Mat("lamp", 1f, 0.85f, 0.6f));
            mtl.AppendLine(Mat("button_yellow", 0.9f, 0.75f, 0.05f));
            mtl.AppendLine(Mat("save_green", 0.1f, 0.75f, 0.2f));     // bright green save pad (flat)
            mtl.AppendLine(Mat("win_green", 0.15f, 0.9f, 0.3f));
            string Vert(float x, float y, float z) => "v " + (-x).ToString("0.###", ic) + " " + y.ToString("0.###", ic) + " " + z.ToString("0.###", ic);   // x mirrored
            void Box(string name, string mat, float x0, float y0, float z0, float x1, float y1, float z1)
            {
                obj.AppendLine($"o {name}");
                obj.AppendLine($"usemtl {mat}");
                // Vertices 1–4 lie on the z1 side and 5–8 on the z0 side; the face table below
                // depends on this order.
                foreach ((float X, float Y, float Z) in new[] { (x0, y0, z1), (x1, y0, z1), (x1, y1, z1), (x0, y1, z1), (x0, y0, z0), (x1, y0, z0), (x1, y1, z0), (x0, y1, z0) })
                    obj.AppendLine("v " + (-X).ToString("0.###", ic) + " " + Y.ToString("0.###", ic) + " " + Z.ToString("0.###", ic));   // x mirrored
                // Indices are offset by vcount; e.g. for the second box (vcount 8) the face {2, 1,
                // 4, 3} is written as 10 9 12 11.
                foreach (int[] f in new[] { new[] { 2, 1, 4, 3 }, new[] { 5, 6, 7, 8 }, new[] { 1, 5, 8, 4 }, new[] { 6, 2, 3, 7 }, new[] { 3, 4, 8, 7 }, new[] { 1, 2, 6, 5 } })
                    obj.AppendLine("f " + string.Join(" ", f.Select(i => (i + vcount).ToString(ic))));
                // Eight vertices per box; Btn must advance vcount the same way or later faces
                // point at wrong vertices.
                vcount += 8;
            }
            // An elliptic cylinder standing at (cx, cz), from y0 to y0 + h.
            void Btn(string name, string mat, float cx, float y0, float cz, float rx, float rz, float h, int seg = 16)
            {
                // Writes a bottom ring of seg vertices, a top ring of seg, then the bottom and top
                // centres.
                obj.AppendLine($"o {name}");
                obj.AppendLine($"usemtl {mat}");
                for (int k = 0; k < seg; k++)
                {
                    float angle = k * Mathf.PI * 2f / seg;
                    obj.AppendLine(Vert(cx + Mathf.Cos(angle) * rx, y0, cz + Mathf.Sin(angle) * rz));
                }
                for (int k = 0; k < seg; k++)
                {
                    float angle = k * Mathf.PI * 2f / seg;
                    obj.AppendLine(Vert(cx + Mathf.Cos(angle) * rx, y0 + h, cz + Mathf.Sin(angle) * rz));
                }
                obj.AppendLine(Vert(cx, y0, cz));
                obj.AppendLine(Vert(cx, y0 + h, cz));
                // Example with seg 16 and vcount 40: bottom ring 41–56, top ring 57–72, centres 73
                // and 74.
                int first = vcount, bot = vcount + 2 * seg + 1, top = vcount + 2 * seg + 2;
                // The k % seg wraps k = seg back to the first ring vertex, closing the side and
                // caps.
                int Low(int k) => first + 1 + k % seg;
                int High(int k) => first + 1 + seg + k % seg;
                for (int k = 0; k < seg; k++)
                {
                    obj.AppendLine($"f {Low(k + 1)} {High(k + 1)} {High(k)} {Low(k)}");   // side quad
                    obj.AppendLine($"f {top} {High(k)} {High(k + 1)}");                  // top cap
                    obj.AppendLine($"f {bot} {Low(k + 1)} {Low(k)}");                    // bottom cap
                }
                // Two rings plus two centres, matching the vertices written above.
                vcount += 2 * seg + 2;
            }
            // z of the current platform's near edge.
            float start = 0f;
            for (int n = 0; n < platforms; n++)
            {
                // The first platform is 8 m long; later ones reach past where the jump onto them
                // lands, at least 5 m; e.g. max 9.0 and arriving gap 7.5 give 4.0, raised to 5.
                float len = n == 0 ? 8f : Mathf.Max(5f, best[n].max - gaps[n - 1] + 2.5f);
                // Wide enough for the sideways drift of the jump that leaves it.
                float width = Mathf.Max(6f, 2f * best[Mathf.Min(n + 1, best.Count - 1)].lat + 3f);
                // Runs 0 to 1 over the platforms; Max(1, …) avoids dividing by zero when there is
                // one platform.
                float hue = (float)n / Mathf.Max(1, platforms - 1);
                Color c = Color.HSVToRGB(Mathf.Lerp(0.08f, 0.55f, hue), 0.55f, 0.75f);
                string mat = "platform_" + (n + 1);  // one material per platform, along a hue ramp
                mtl.AppendLine($"newmtl {mat}\nKd {c.r.ToString("0.###", ic)} {c.g.ToString("0.###", ic)} {c.b.ToString("0.###", ic)}\n");
                float end = start + len;
                // Platform slab 1 m thick with its top at y = 0, centred across x = 0.
                Box("platform_" + (n + 1), mat, -width / 2f, -1f, start, width / 2f, 0f, end);
                // Post and button spot, 1 m in from the side edge and 1.2 m past the platform's
                // start.
                float px = -width / 2f + 1f, pz = start + 1.2f;
                if (n < platforms - 1)   // no checkpoint on the last platform: the exit ends the course
                    Box("smooth_post_" + (n + 1), "post", px - 0.12f, 0f, pz - 0.12f, px + 0.12f, 1f, pz + 0.12f);
                if (n < platforms - 1)
                    Box("checkpoint_" + (n + 1), "button", px - 0.3f, 1f, pz - 0.3f, px + 0.3f, 1.25f, pz + 0.3f);
                float mid = (start + end) / 2f;
                // Lamp 5.5 m above the platform's middle; the index is zero-padded to three
                // digits.
                Box("light_16." + n.ToString("000"), "lamp", -0.15f, 5.5f, mid - 0.15f, 0.15f, 5.8f, mid + 0.15f);
                if (n == 0) Box("spawn", "post", -0.5f, 0.5f, start + 1.5f, 0.5f, 1.5f, start + 2.5f);
                if (n == 0)   // the buddy button beside the first post, and the note
                {
                    Box("smooth_post_buddy", "post", px - 0.12f, 0f, pz + 1.2f - 0.12f, px + 0.12f, 1f, pz + 1.2f + 0.12f);
                    Box("buddy_button", "button_yellow", px - 0.3f, 1f, pz + 1.2f - 0.3f, px + 0.3f, 1.25f, pz + 1.2f + 0.3f);
                    Box("note", "post", 0.6f, 0.05f, start + 3.2f, 1f, 0.15f, start + 3.6f);
                }
                // Only built when there are at least three platforms.
                if (n == 2)
                    Box("save_pad_3", "save_green", -1f, 0f, mid - 1f, 1f, 0.08f, mid + 1f); // save on platform 3
                if (n == platforms - 1)
                {
                    Box("exit", "post", -0.5f, 0.5f, end - 2f, 0.5f, 1.5f, end - 1f);
                    Box("smooth_post_win", "post", -0.12f, 0f, end - 3.5f - 0.12f, 0.12f, 1f, end - 3.5f + 0.12f);
                    // Elliptic green button on a post 3.5 m before the last platform's far end.
                    Btn("win_button", "win_green", 0f, 1f, end - 3.5f, 0.35f, 0.22f, 0.12f, 16);
                }
                // The next platform starts one gap further; after the last one no gap is added.
                start = end + (n < gaps.Count ? gaps[n] : 0f);
            }

            File.WriteAllText(path, obj.ToString());
            // The .mtl gets the .obj's base name, which the mtllib line above expects, since path
            // ends in rebar_course.obj.
            File.WriteAllText(Path.ChangeExtension(path, ".mtl"), mtl.ToString());
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(path), "rebar_course_note.txt"), NoteText);
        }
        // Legend written beside the course.
        private const string NoteText =
            "Red btn = Rebars\n" +
            "Yellow = Buddy\n" +
            "Green square = checkpoint\n" +
            "\n" +
            "Get to the end good luck!";
    }
}
