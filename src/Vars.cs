/*
 * Keeps per-run text variables, a run timer and best times per map, and fills {placeholders} in
 * text. Values are strings under case-insensitive keys and Num parses them as invariant floats.
 * Reset, run by MapSession each run, clears variables and timer but keeps best times. Stopping the
 * timer compares the time with the best for MapName and shows it as a title.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace WKMapLoader
{
    /// <summary>var / inc / timer, plus readout expansion. Zero deps.</summary>
    internal static class Vars
    {
        static readonly Dictionary<string, string> vars = new(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, float> bestTimes = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// -1 means the timer is not running.
        /// </summary>
        private static float timerStart = -1f;

        /// <summary>
        /// Key for bestTimes and the value of {map}.
        /// </summary>
        internal static string MapName = "";

        public static void Reset()
        {
            vars.Clear(); // 'best' survives
            timerStart = -1f;
            timerStopped = 0;
        }

        /// <summary>
        /// A missing variable reads as an empty string, so Num gives 0.
        /// </summary>
        public static string Get(string k) => vars.TryGetValue(k, out var v) ? v : "";
        public static void Set(string k, string v) => vars[k] = v;
        /// <summary>
        /// Invariant culture means "1.5" parses the same in every locale; unparsable text gives 0.
        /// </summary>
        public static float Num(string k) => float.TryParse(Get(k), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0;

        /// <summary>
        /// Last stopped duration, shown by {timer} while the timer is not running.
        /// </summary>
        static float timerStopped;

        public static void Timer(string cmd)
        {
            switch (cmd.ToLowerInvariant())
            {
                case "start":
                    timerStart = Time.time;
                    break;
                case "reset":
                    timerStart = -1f;
                    timerStopped = 0;
                    break;
                // Stop is ignored when not running, so a second stop keeps the first time; unknown
                // commands do nothing.
                case "stop" when timerStart >= 0:
                    timerStopped = Time.time - timerStart;
                    timerStart = -1f;
                    // The first time for a map is always best; an equal time is not.
                    bool best = !bestTimes.TryGetValue(MapName, out var prev) || timerStopped < prev;
                    if (best) bestTimes[MapName] = timerStopped;
                    MapSession.ShowTitle(Clock(timerStopped) + (best ? "  NEW BEST!" : ""));
                    break;
            }
        }

        public static bool TimerRunning => timerStart >= 0;
        private static float TimerValue => timerStart < 0 ? timerStopped : Time.time - timerStart;

        /// <summary>
        /// 75.5 seconds gives 1 minute and 15.5, shown as "1:15.50".
        /// </summary>
        public static string Clock(float t) => $"{(int)(t / 60)}:{t % 60:00.00}";

        /// <summary>{var} {timer} {best} {falls} {map} placeholders.</summary>
        public static string Expand(string text)
        {
            // Text without a brace is returned unchanged without running the regex.
            if (string.IsNullOrEmpty(text) || text.IndexOf('{') < 0) return text;
            // Names are letters, digits or underscores, so "{a b}" is left as is.
            return Regex.Replace(text, @"\{(\w+)\}", m =>
            {
                var key = m.Groups[1].Value.ToLowerInvariant();
                switch (key)
                {
                    case "timer": return Clock(TimerValue);
                    case "best": return bestTimes.TryGetValue(MapName, out float bt) ? Clock(bt) : "-";
                    case "falls": return MapSession.Falls.ToString();
                    case "map": return MapName;
                    // An unknown variable becomes "0" here, whereas Get returns an empty string.
                    default: return vars.TryGetValue(key, out var v) ? v : "0";
                }
            });
        }
    }
}
