using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace WKMapLoader
{
    /// <summary>
    /// Measure-and-build for the boom course: every explosive-rebar blast is logged
    /// (how high it actually pushed you), so the wall heights can be sized to fit THIS
    /// game instead of guessed. With nothing logged yet it falls back to the defaults.
    /// </summary>
    internal static class BoomLog
    {
        public class Attempt
        {
            public bool midAir;
            public float blastDist;      // distance from the blast centre to the player at detonation
            public float angleFromUp;    // push direction from straight up, degrees (0 = straight up)
            public float launchSpeed;    // peak speed right after the blast
            public float rise;           // how high he actually went above where he stood at the blast
            public float sideways;       // horizontal travel over the whole air-time
            public float airtime;
        }
        public static readonly List<Attempt> Attempts = new List<Attempt>();

        private static Attempt cur;
        private static Vector3 start, lastPos;
        private static float startTime;
        private static float apex;
        private static bool sawAir;
        private static string csvPath;

        public static void Init(string mapsDir)
        {
            csvPath = Path.Combine(mapsDir, "boom_log.csv");
        }

        /// <summary>Called by the Harmony prefix on every UT_Explosion.Explode.</summary>
        public static void OnExplosion(UT_Explosion ex)
        {
            var p = ENT_Player.playerObject;
            if (p == null || ex == null || p.noclip) return;
            Vector3 c = ex.transform.position, pos = p.transform.position;
            float d = Vector3.Distance(c, pos);
            if (d > ex.maxDistance + 1f) return;          // the player wasn't in this blast
            // A new blast closes any open attempt, so chained boom-bars are logged as separate
            // samples, each measured from where the player was at its detonation.
            Finish(p);                                    // close out the previous attempt first
            cur = new Attempt
            {
                midAir = !p.IsGrounded(false),            // true = done while airborne
                blastDist = d,
                angleFromUp = Vector3.Angle((pos - c).normalized, Vector3.up),
            };
            // A mid-air blast counts as already airborne, so landing alone can end it without
            // first seeing a non-grounded tick.
            start = lastPos = pos; apex = pos.y; startTime = Time.time; sawAir = cur.midAir;
        }

        /// <summary>Called each movement tick.</summary>
        public static void Track(ENT_Player p)
        {
            if (cur == null || p == null) return;
            Vector3 pos = p.transform.position;
            float dt = Time.deltaTime;
            // Peak speed is only sampled in the first 0.25 s after the blast, so later falls or
            // wall-runs cannot raise launchSpeed.
            if (Time.time - startTime < 0.25f && dt > 0)
                cur.launchSpeed = Mathf.Max(cur.launchSpeed, (pos - lastPos).magnitude / dt);
            lastPos = pos;
            // Tracks the highest y reached since the blast; rise is measured against this, so a
            // dip before climbing does not lower the result.
            apex = Mathf.Max(apex, pos.y);
            bool grounded = p.IsGrounded(false);
            if (!grounded) sawAir = true;
            // Attempt ends: he was airborne and has landed, or something grabbed him, or too long.
            if ((sawAir && grounded && Time.time - startTime > 0.15f)
                || p.IsHanging() || Time.time - startTime > 6f)
                Finish(p);
        }

        private static void Finish(ENT_Player p)
        {
            if (cur == null) return;
            // Falls back to the last tracked position when the player is gone, so sideways travel
            // can still be computed.
            Vector3 end = p != null ? p.transform.position : lastPos;
            cur.rise = apex - start.y;
            cur.sideways = new Vector2(end.x - start.x, end.z - start.z).magnitude;
            cur.airtime = Time.time - startTime;
            var a = cur; cur = null;
            // Both tiny speed and tiny rise must hold to drop the sample; a slow but real climb
            // above 0.3 m is still kept.
            if (a.launchSpeed < 0.5f && a.rise < 0.3f) return;   // no real launch
            Attempts.Add(a);
            Plugin.Say($"Boom #{Attempts.Count} ({(a.midAir ? "mid-air" : "ground")}): " +
                       $"blast {a.blastDist:0.0} m away, push {a.angleFromUp:0}° from straight up " +
                       $"-> {a.rise:0.0} m up, {a.sideways:0.0} m sideways, {a.launchSpeed:0.0} m/s");
            try
            {
                // Invariant culture keeps the decimal point a dot, otherwise locales using a comma
                // would break the CSV columns.
                var ic = CultureInfo.InvariantCulture;
                // The header is written only when the file is new; existing logs keep growing
                // across sessions.
                if (!File.Exists(csvPath))
                    File.WriteAllText(csvPath, "time,mode,blast_dist_m,push_angle_from_up_deg,launch_speed_mps,rise_m,sideways_m,airtime_s\n");
                File.AppendAllText(csvPath, string.Join(",",
                    DateTime.Now.ToString("s", ic), a.midAir ? "air" : "ground",
                    a.blastDist.ToString("0.00", ic), a.angleFromUp.ToString("0", ic),
                    a.launchSpeed.ToString("0.00", ic), a.rise.ToString("0.00", ic),
                    a.sideways.ToString("0.00", ic), a.airtime.ToString("0.00", ic)) + "\n");
            }
            catch (Exception e) { Plugin.Log.LogWarning("boom_log.csv: " + e.Message); }
        }

        /// <summary>Conservative per-boom-bar rise: the 25th-percentile launch among the attempts
        /// that actually worked. Split by mode — ground boombars start from standstill and behave
        /// differently from the air ones, so the air heights come from mid-air samples only.
        /// Returns false when nothing usable is logged yet (caller keeps the default).</summary>
        public static bool PerBarHeights(out float ground, out float air, out string how)
        {
            // Only launches that rose more than 1 m count toward sizing, so fizzled blasts do not
            // drag the percentile down.
            var worked = Attempts.Where(a => a.rise > 1f).ToList();
            var g = worked.Where(a => !a.midAir).Select(a => a.rise).ToList();
            var m = worked.Where(a => a.midAir).Select(a => a.rise).ToList();
            // At least two samples per mode are needed; with one or none that mode stays 0 and
            // borrows the other mode below.
            ground = g.Count >= 2 ? Percentile(g, 0.25f) : 0;
            air    = m.Count >= 2 ? Percentile(m, 0.25f) : 0;
            // one shared value when only one mode has data
            if (ground <= 0 && air > 0) ground = air;
            if (air <= 0 && ground > 0) air = ground;
            how = $"{g.Count} ground + {m.Count} mid-air attempts; " +
                  $"75% of them reached {ground:0.0} m (ground) / {air:0.0} m (mid-air)";
            // Success depends on ground alone, which is nonzero whenever either mode had enough
            // samples.
            return ground > 0;
        }

        public static void Report()
        {
            if (Attempts.Count == 0)
            {
                Plugin.Say("No boom attempts logged yet - blast yourself with explosive rebar.");
                return;
            }
            var sb = new StringBuilder($"Boom report ({Attempts.Count} attempts, also in boom_log.csv):\n");
            foreach (bool air in new[] { false, true })
            {
                var set = Attempts.Where(a => a.midAir == air).ToList();
                if (set.Count == 0) continue;
                sb.AppendLine(air ? "  MID-AIR blasts" : "  GROUND blasts");
                // Angles are binned in 15° steps from 0 to 180; an angle of exactly 180 falls
                // outside every bin and is not listed.
                for (int lo = 0; lo < 180; lo += 15)
                {
                    var b = set.Where(a => a.angleFromUp >= lo && a.angleFromUp < lo + 15).ToList();
                    if (b.Count == 0) continue;
                    sb.AppendLine($"    push {lo,3}-{lo + 15,3}° from up: {b.Count,2}x  " +
                                  $"up avg {b.Average(a => a.rise):0.0} / best {b.Max(a => a.rise):0.0} m, " +
                                  $"sideways avg {b.Average(a => a.sideways):0.0} m, " +
                                  $"speed avg {b.Average(a => a.launchSpeed):0.0} m/s");
                }
                var worked = set.Where(a => a.rise > 1f).ToList();
                if (worked.Count > 0)
                    sb.AppendLine($"    blast distance: launches that worked were " +
                                  $"{worked.Min(a => a.blastDist):0.0}-{worked.Max(a => a.blastDist):0.0} m from the blast");
            }
            if (PerBarHeights(out _, out _, out var how))
                sb.AppendLine("  Course sizing: " + how);
            // Splitting into lines lets each report row be shown as its own message.
            foreach (var line in sb.ToString().TrimEnd().Split('\n'))
                Plugin.Say(line);
        }

        public static void Clear()
        {
            // The CSV file is left on disk; only the in-memory samples and any open attempt are
            // dropped.
            Attempts.Clear();
            cur = null;
            Plugin.Say("Boom log cleared (boom_log.csv kept).");
        }

        private static float Percentile(IEnumerable<float> values, float share)
        {
            var sorted = values.OrderBy(x => x).ToList();
            if (sorted.Count == 0) return 0;
            // Nearest-rank index rounded to the closest sample. Example: 5 values at share 0.25
            // give floor(0.25*4+0.5)=1, the second smallest.
            int i = Mathf.Clamp(Mathf.FloorToInt(share * (sorted.Count - 1) + 0.5f), 0, sorted.Count - 1);
            return sorted[i];
        }
    }

    [HarmonyPatch(typeof(UT_Explosion), "Explode")]
    internal static class ExplosionLogPatch
    {
        static void Prefix(UT_Explosion __instance)
        {
            // Errors are caught so a logging failure never stops the explosion itself from
            // running.
            try { BoomLog.OnExplosion(__instance); }
            catch (Exception e) { Plugin.Log.LogWarning("Boom log: " + e.Message); }
        }
    }
}
