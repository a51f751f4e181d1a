/*
 * Two parts work side by side here. Vars keeps map variables as text, one run timer and best times
 * per map name, and Expand writes them into messages through {name} tokens. Effects records each
 * perk, buff container and stamina window it gives the player. Timed perks end only when Tick is
 * called after their time is up, so Tick has to keep being called. Reset removes every perk and
 * buff in those records and ends infinite stamina.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WKMapLoader
{
    internal static class Vars
    {
        /// <summary>
        /// Keys ignore case, and values are always stored as text; numbers are parsed each time
        /// they are read.
        /// </summary>
        private static readonly Dictionary<string, string> vars = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Not cleared by Reset, so a map's best time lasts across runs; keyed by MapName.
        /// </summary>
        private static readonly Dictionary<string, float> bestTimes = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// -1 means the timer is not running; otherwise it holds the Time.time at which it started.
        /// </summary>
        private static float timerStart = -1f;
        /// <summary>
        /// The last measured run length, shown by {timer} while the timer is stopped.
        /// </summary>
        private static float timerStopped;
        internal static string MapName = "";

        /// <summary>Fresh variables and a fresh clock for a new run.</summary>
        public static void Reset()
        {
            // bestTimes is left alone here on purpose, so bests survive a new run.
            vars.Clear();
            timerStart = -1f;
            timerStopped = 0f;
        }
        /// <summary>
        /// A missing key reads as "", but Num reads it as 0, and Expand writes an unknown name as
        /// "0".
        /// </summary>
        public static string Get(string k) => vars.TryGetValue(k, out var v) ? v : "";
        public static void Set(string k, string v) => vars[k] = v;
        /// <summary>
        /// Parsed with the invariant culture, so "1.5" reads the same in any locale; text that is
        /// not a number counts as 0.
        /// </summary>
        public static float Num(string k) => float.TryParse(Get(k), System.Globalization.NumberStyles.Float,
                                                            System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0f;

        /// <summary>timer start | stop | reset</summary>
        public static void Timer(string cmd)
        {
            // Any word other than start, stop or reset does nothing.
            switch (cmd.ToLowerInvariant())
            {
                // Starting while already running restarts the clock from now.
                case "start": timerStart = UnityEngine.Time.time; break;
                case "reset": timerStart = -1f; timerStopped = 0f; break;
                case "stop":
                    // A stop without a running timer is ignored, so a second stop shows nothing.
                    if (timerStart >= 0f)
                    {
                        timerStopped = UnityEngine.Time.time - timerStart;
                        timerStart = -1f;
                        // The first time on a map is always a best; a tie with the previous best
                        // is not.
                        bool best = !bestTimes.TryGetValue(MapName, out var previous) || timerStopped < previous;
                        if (best) bestTimes[MapName] = timerStopped;
                        MapSession.ShowTitle(Clock(timerStopped) + (best ? "  NEW BEST!" : ""));
                    }
                    break;
            }
        }

        public static bool TimerRunning => timerStart >= 0f;
        /// <summary>
        /// While running, this is the live elapsed time; otherwise it is the last stopped time,
        /// which is 0 after reset.
        /// </summary>
        private static float TimerValue => timerStart >= 0f ? UnityEngine.Time.time - timerStart : timerStopped;

        /// <summary>
        /// Minutes, then seconds to two places: 75.5 gives 1 and 15.5, so "1:15.50"; 5 gives
        /// "0:05.00".
        /// </summary>
        public static string Clock(float t)
            => $"{(int)(t / 60f):0}:{t % 60f:00.00}";

        /// <summary>{name} tokens expanded: timer, best, falls, map, or a variable's name.</summary>
        public static string Expand(string text)
        {
            // Null, empty or brace-free text is returned as is, without running the regex.
            if (string.IsNullOrEmpty(text) || text.IndexOf('{') < 0) return text;
            // Only word characters match, so "{a b}" stays literal; names are lowercased, which
            // the variable dictionary ignores anyway.
            return System.Text.RegularExpressions.Regex.Replace(text, @"\{(\w+)\}", m =>
            {
                var k = m.Groups[1].Value.ToLowerInvariant();
                switch (k)
                {
                    case "timer": return Clock(TimerValue);
                    case "best": return bestTimes.TryGetValue(MapName, out var b) ? Clock(b) : "-";
                    case "falls": return MapSession.Falls.ToString();
                    case "map": return MapName;
                    default: return vars.TryGetValue(k, out var v) ? v : "0";
                }
            });
        }
    }

    /// <summary>
    /// The effects, perks, bindings and buffs a map can give the player. Timed
    /// ones end in Tick; Reset takes them all back.
    /// </summary>
    internal static class Effects
    {
        /// <summary>
        /// Each perk entry AddPerk returned, with its end time; float.MaxValue means it lasts until
        /// Reset.
        /// </summary>
        private static readonly List<(Perk entry, float until)> perks = new List<(Perk entry, float until)>();
        /// <summary>
        /// Container ids made by Buff, each listed once, so Reset can take them off.
        /// </summary>
        private static readonly List<string> buffs = new List<string>();
        /// <summary>
        /// -1 means no infinite stamina; float.MaxValue means until Reset.
        /// </summary>
        private static float staminaUntil = -1f;

        public static void Effect(string name, float? value)
        {
            var p = ENT_Player.playerObject;
            if (p == null) return;

            switch (name.ToLowerInvariant())
            {
                // Full grip now; infi_stamina keeps it full for the seconds given, or for good.
                case "refill":
                    Refill(p);
                    break;
                case "infi_stamina":
                    // A missing or non-positive value means forever; 5 seconds given at time 100
                    // lasts until 105.
                    staminaUntil = value.HasValue && value.Value > 0f
                        ? UnityEngine.Time.time + value.Value : float.MaxValue;
                    Refill(p);
                    break;

                case "temp_jump":
                    // The value is truncated and raised to at least 1: 0.7 or none both give one
                    // extra jump.
                    p.AddExtraJumpsOneTime(UnityEngine.Mathf.Max(1, (int)(value ?? 1)));
                    break;

                // The game's own buffs.
                case "sticky_hands":
                    Buff("grabAnything", amount: 1, value ?? 0);
                    break;
                case "jump_boost":
                    Buff("addJumpBoost", amount: 0.5f, value ?? 0);
                    break;

                default:
                    // Any other name is passed on unchanged, with its original case, as the game
                    // buff id.
                    Buff(name, amount: 1, value ?? 0);
                    break;
            }
        }

        private static void Refill(ENT_Player p)
        {
            foreach (var hand in p.hands)
                hand?.SetGripStrength(999f);
        }

        /// <summary>givePerk - one of the game's perks, found by name, for the
        /// seconds given (0 = until Reset).</summary>
        public static void Perk(string word, float seconds)
        {
            var p = ENT_Player.playerObject;
            if (p == null) return;
            Perk asset = ItemTools.FindPerk(word);
            if (asset == null)
            {
                Plugin.Say($"No perk matching '{word}'. Perks: " + string.Join(", ",
                    CL_AssetManager.GetFullCombinedAssetDatabase().perkAssets?.Where(k => k != null).Select(k => k.id) ?? Enumerable.Empty<string>()));
                return;
            }
            Add(p, asset, seconds);
        }

        /// <summary>applyBinding - one of the game's binding perks, matched by
        /// its id or title. A binding the player already has is left alone.</summary>
        public static void Binding(string word, float seconds)
        {
            var p = ENT_Player.playerObject;
            if (p == null) return;
            var bindings = CL_AssetManager.GetFullCombinedAssetDatabase().perkAssets
                              .Where(k => k != null && (k.id ?? "").StartsWith("Perk_Binding_")).ToList();

            string w = ItemTools.Squash(word);
            // An exact match on the id's suffix or on the title is tried first; only then a looser
            // match inside "id|title".
            var asset = bindings.FirstOrDefault(k => ItemTools.Squash(k.id.Substring("Perk_Binding_".Length)) == w
                                                     || ItemTools.Squash(k.title) == w)
                     ?? bindings.FirstOrDefault(k => ItemTools.Squash(k.id + "|" + k.title).Contains(w));
            if (asset == null)
            {
                Plugin.Say("No binding matching '" + word + "'. Bindings: "
                           + string.Join(", ", bindings.Select(k => k.id.Substring("Perk_Binding_".Length))));
                return;
            }
            // Because an owned binding is skipped, no timer is started for it either.
            if (p.HasPerk(asset.id)) return;
            Add(p, asset, seconds);
        }

        private static void Add(ENT_Player p, Perk asset, float seconds)
        {
            // Only the entry AddPerk hands back is removed later.
            var entry = p.AddPerk(asset, 1, true);
            // 0 or negative seconds gives float.MaxValue, so only Reset removes it.
            perks.Add((entry, seconds > 0f ? UnityEngine.Time.time + seconds : float.MaxValue));
        }

        /// <summary>A game buff by id, in one container per id. Seconds of 0
        /// make it last until Reset.</summary>
        private static void Buff(string id, float amount, float seconds)
        {
            var p = ENT_Player.playerObject;
            if (p == null) return;
            // Giving the same id again uses the same container name, and the list below keeps it
            // only once.
            var name = "wkmap_" + id;
            p.Buff(new BuffContainer
            {
                id = name,
                buffs = new List<BuffContainer.Buff>
                {
                    new BuffContainer.Buff { id = id, maxAmount = amount },
                },
                loseRate = seconds > 0f ? 1f / seconds : 0f,
                loseRateEffectedByPerks = false,
                loseOverTime = seconds > 0f,
            });
            if (!buffs.Contains(name)) buffs.Add(name);
        }

        /// <summary>Keeps infinite stamina topped up and ends perks whose time is up.</summary>
        public static void Tick()
        {
            var p = ENT_Player.playerObject;
            if (p != null && UnityEngine.Time.time < staminaUntil)
                Refill(p);
            // The loop walks backwards so that RemoveAt does not skip the next entry.
            for (int i = perks.Count - 1; i >= 0; i--)
                if (UnityEngine.Time.time >= perks[i].until)
                {
                    // With no player or no entry, the record is still dropped, so it is not tried
                    // again.
                    if (p != null && perks[i].entry != null) p.RemovePerk(perks[i].entry, removeBindingAnimation: false);
                    perks.RemoveAt(i);
                }
        }

        public static void Reset()
        {
            var p = ENT_Player.playerObject;
            // The records are cleared even when there is no player to take the perks from.
            foreach (var e in perks) if (p != null && e.entry != null) p.RemovePerk(e.entry, removeBindingAnimation: false);
            perks.Clear();
            foreach (var id in buffs)
                if (p?.curBuffs?.GetBuffContainer(id) != null) p.curBuffs.RemoveBuffContainer(id);
            buffs.Clear();
            staminaUntil = -1f;
        }
    }
}
