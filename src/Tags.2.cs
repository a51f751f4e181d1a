/*
 * Parses and checks the semicolon-separated tags in an object's name. Split cleans a name and
 * recursively expands presets: it drops a trailing three-digit suffix, collapses whitespace and
 * renames old words through Updates.Part. Expansion uses Mod API macros from MapApi.presets or
 * Presets.TryGet, up to five levels deep. Word, Rest, Args and Text take a tag apart into its
 * name, raw remainder, space-separated values and unquoted text. Valid checks a tag against the
 * specs table of value counts, FromOwnName uses it to accept or reject a whole name, and Legacy
 * maps old-style object names onto equivalent tags.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace WKMapLoader
{
    // Name tags are semicolon-separated parts: "solid;godmode;spawn;texture brick.png".
    internal static class Tags
    {
        public enum Group { Surface, Marker, Setting, Trigger, Action, Label }

        /// <summary>
        /// Upper bound for words whose value count is open-ended, such as msg, set and the Label
        /// words; Valid then accepts up to 99 values.
        /// </summary>
        private const int Many = 99;

        /// <summary>
        /// A word's group and the inclusive range of values it takes after the word; min 0 and max
        /// 0 means the word stands alone.
        /// </summary>
        private class Spec
        {
            public Group group;
            public int min, max;
            public Spec(Group group, int min, int max) { this.group = group; this.min = min; this.max = max; }
        }

        /// <summary>
        /// Keys are lower case because Word lowercases before every lookup. Example: light takes 0
        /// to 2 values, so 'light', 'light 2' and 'light 2 warm' are valid, but 'light 2 3 4' is
        /// not.
        /// </summary>
        private static readonly Dictionary<string, Spec> specs = new Dictionary<string, Spec>
        {
            ["solid"] = new Spec(Group.Surface, 0, 0), ["smooth"] = new Spec(Group.Surface, 0, 0),
            ["handhold"] = new Spec(Group.Surface, 0, 0), ["pass"] = new Spec(Group.Surface, 0, 0),
            ["deco"] = new Spec(Group.Surface, 0, 0), ["invisible"] = new Spec(Group.Surface, 0, 0),
            ["enemywall"] = new Spec(Group.Surface, 0, 0), ["texture"] = new Spec(Group.Surface, 1, 1),
            ["spawn"] = new Spec(Group.Marker, 0, 0), ["exit"] = new Spec(Group.Marker, 0, 0),
            ["light"] = new Spec(Group.Marker, 0, 2), ["lamp"] = new Spec(Group.Marker, 0, 2),
            ["point"] = new Spec(Group.Marker, 1, 1), ["note"] = new Spec(Group.Marker, 1, 1),
            ["godmode"] = new Spec(Group.Setting, 0, 0), ["fog"] = new Spec(Group.Setting, 1, 2),
            ["ambient"] = new Spec(Group.Setting, 1, 1),
            ["button"] = new Spec(Group.Trigger, 0, 0), ["pad"] = new Spec(Group.Trigger, 0, 0),
            ["zone"] = new Spec(Group.Trigger, 0, 0), ["start"] = new Spec(Group.Trigger, 0, 0),
            ["giveitem"] = new Spec(Group.Action, 1, 2), ["placeentity"] = new Spec(Group.Action, 1, 2),
            ["placeprefab"] = new Spec(Group.Action, 1, 3), ["clear"] = new Spec(Group.Action, 0, 0),
            ["checkpoint"] = new Spec(Group.Action, 0, 0), ["teleport"] = new Spec(Group.Action, 0, 1),
            ["reset"] = new Spec(Group.Action, 0, 0), ["kill"] = new Spec(Group.Action, 0, 0),
            ["msg"] = new Spec(Group.Action, 1, Many), ["set"] = new Spec(Group.Action, 2, Many),
            ["add"] = new Spec(Group.Action, 1, 2), ["timer"] = new Spec(Group.Action, 1, 1),
            ["giveperk"] = new Spec(Group.Action, 1, 2), ["applybinding"] = new Spec(Group.Action, 1, 2),
            ["givetrinket"] = new Spec(Group.Action, 1, 1),
            ["keepitem"] = new Spec(Group.Action, 1, 2), ["takeitem"] = new Spec(Group.Action, 1, 1),
            ["giveeffect"] = new Spec(Group.Action, 1, 2),
            ["win"] = new Spec(Group.Action, 0, 0), ["launch"] = new Spec(Group.Action, 1, 1),
            ["map"] = new Spec(Group.Action, 1, 1),
            ["name"] = new Spec(Group.Label, 1, Many), ["description"] = new Spec(Group.Label, 1, Many),
            ["sign"] = new Spec(Group.Label, 1, Many), ["title"] = new Spec(Group.Label, 1, Many),
            ["perkstock"] = new Spec(Group.Label, 1, Many), ["itemstock"] = new Spec(Group.Label, 1, Many),
            ["cardreader"] = new Spec(Group.Label, 1, 1),
        };

        /// <summary>
        /// True for built-in Action words and for any action a Mod API script registered.
        /// </summary>
        public static bool IsAction(string tag)
        {
            return (specs.TryGetValue(Word(tag), out Spec s) && s.group == Group.Action) || MapApi.actions.ContainsKey(Word(tag));
        }

        // Any word the loader understands on its own: built-ins, old-version names
        // and words Mod API scripts define. Anything else is a mistyped word.
        public static bool Known(string word)
        {
            // Checks the bare word only, not how many values follow it; Valid does that.
            return specs.ContainsKey(word) || Updates.IsOld(word)
                || MapApi.tags.ContainsKey(word) || MapApi.actions.ContainsKey(word) || MapApi.presets.ContainsKey(word);
        }

        // one the loader defines, as opposed to one a Mod API script added afterwards
        public static bool BuiltIn(string word)
        {
            // legacystart has no spec, but Legacy emits it for old checkpoint names, so it counts
            // as built-in here.
            return specs.ContainsKey(word) || word == "legacystart";
        }

        // First word of a tag: the tag's name ("texture brick.png" -> "texture").
        public static string Word(string tag)
        {
            // Only a space ends the word, so a tab stays inside it. Split collapses whitespace to
            // single spaces before its parts reach here.
            int i = tag.IndexOf(' ');
            return (i < 0 ? tag : tag.Substring(0, i)).ToLowerInvariant();
        }

        // Everything after the first space ("texture brick.png" -> "brick.png").
        // The raw text: quotes are kept.
        public static string Rest(string tag)
        {
            int i = tag.IndexOf(' ');
            // Without a space the result is empty, and Args then returns no values.
            return i < 0 ? "" : tag.Substring(i + 1).Trim();
        }

        // Words written with quotes keep their spaces: give sign 'SCRUB WALL'
        public static string Text(string s)
        {
            // Strips one pair of matching outer quotes only; a lone or mismatched quote is
            // returned as written. Example: " 'SCRUB WALL' " trims to 'SCRUB WALL' and gives SCRUB
            // WALL.
            s = (s ?? "").Trim();
            return s.Length >= 2 && (s[0] == '\'' || s[0] == '"') && s[s.Length - 1] == s[0]
                ? s.Substring(1, s.Length - 2) : s;
        }

        // Cut at a separator, but keep quoted text together: 'PISTOL, PISTOL' holds the
        // separator. A quote opens only at the start or after a space.
        public static List<string> SplitOutsideQuotes(string s, char sep)
        {
            var parts = new List<string>();
            var cur = new System.Text.StringBuilder();
            char open = '\0';
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // A quote opens only when none is open and it starts the string or follows
                // whitespace, so an apostrophe inside a word never opens one. It closes only on
                // the same character followed by the end, whitespace or the separator. Quote
                // characters are appended to the part, so callers use Text to strip them.
                if (open == '\0' && (c == '\'' || c == '"') && (i == 0 || char.IsWhiteSpace(s[i - 1])))
                    open = c;
                else if (open != '\0' && c == open
                    && (i == s.Length - 1 || char.IsWhiteSpace(s[i + 1]) || s[i + 1] == sep))
                    open = '\0';
                else if (open == '\0' && c == sep)
                {
                    // A separator outside quotes ends the current part. Example: "msg 'a;b';solid"
                    // gives "msg 'a;b'" and "solid".
                    parts.Add(cur.ToString());
                    cur.Clear();
                    continue;
                }
                cur.Append(c);
            }
            // The last part is added even when empty, so 'a;' gives two parts. An unclosed quote
            // keeps every later separator inside this final part.
            parts.Add(cur.ToString());
            return parts;
        }

        public static string[] Args(string tag)
        {
            // Quotes are not honoured here, so "msg 'hello there'" counts two values.
            return Rest(tag).Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        // Splits the ';' parts of a name string and expands presets; ignores a duplicate-suffix like .001 on the last part
        public static IEnumerable<string> Split(string name)
        {
            return Split(name, 0);
        }

        /// <summary>
        /// depth counts preset expansions. From depth 5 on, no expansion is tried, so a preset that
        /// expands to itself stops there and its part is yielded as written.
        /// </summary>
        private static IEnumerable<string> Split(string name, int depth)
        {
            // This runs at every level, so preset output ending in a dot and three digits loses
            // them too.
            name = Regex.Replace(name ?? "", @"\.\d{3}$", ""); // remove the .001 style suffix Blender adds to duplicated names
            foreach (string p in SplitOutsideQuotes(name, ';'))
            {
                // Whitespace runs become one space, inside quotes as well, before Updates.Part
                // swaps an old first word for its new one.
                string part = Updates.Part(Regex.Replace(p.Trim(), @"\s+", " "));
                if (part.Length == 0)
                    continue;
                string expanded = null;
                // Mod API presets are tried first. One that throws is logged, and the part then
                // falls through to Presets.TryGet and, failing that, is yielded as is.
                if (depth < 5 && MapApi.presets.TryGetValue(Word(part), out Func<string[], string> macro))
                {
                    try { expanded = macro(Args(part)); }
                    catch (Exception e) { Plugin.Log.LogError($"Preset '{part}': {e}"); }
                }
                if (expanded != null || (depth < 5 && Presets.TryGet(part, out expanded)))
                {
                    // Expanded text is split again one level deeper, so a preset may produce
                    // several parts and may name other presets.
                    foreach (string s in Split(expanded, depth + 1))
                        yield return s;
                    continue;
                }
                yield return part;
            }
        }

        // The tags an object's own name declares, or nothing when its first part
        // isn't a valid tag: an object not named for the loader makes no surface
        public static IEnumerable<string> FromOwnName(string name)
        {
            // Split is lazy; ToList runs it once, although the result is read twice below.
            var tags = Split(name).ToList();
            // Only the first part is checked, and later invalid parts are still returned. Example:
            // 'solid;texture' gives both tags even though texture lacks its value.
            return tags.Count > 0 && Valid(tags[0]) ? (IEnumerable<string>)tags : new string[0];
        }

        public static bool Valid(string tag)
        {
            string w = Word(tag);
            // Mod API tags and actions are described by the script, not by this list
            if (MapApi.tags.ContainsKey(w) || MapApi.actions.ContainsKey(w))
                return true;
            // Words with no spec fail here, old-version words included.
            if (!specs.TryGetValue(w, out Spec s))
                return false;
            int n = Args(tag).Length;
            // Example: 'fog 0.02' has 1 value and fits fog's 1 to 2, while 'texture' with no value
            // misses its min of 1.
            return n >= s.min && n <= s.max;
        }

        // Old-version names, matched by how they start (or what they contain),
        // turned into the tags they stand for.
        public static List<string> Legacy(string name)
        {
            // Branches are tried in order and only the first match adds tags, so 'win_seq_exit'
            // becomes a win button, not an exit. The light branch keeps an optional number:
            // 'lamp_2.5' gives 'lamp 2.5' and 'light' gives 'light'.
            string lower = Regex.Replace(name, @"\.\d{3}$", "").ToLowerInvariant();
            var tags = new List<string>();
            if (lower.Contains("win_seq") || lower.StartsWith("win"))
            { tags.Add("button"); tags.Add("win"); }
            else if (lower.StartsWith("godmode"))
                tags.Add("godmode");
            else if (lower.StartsWith("spawn"))
                tags.Add("spawn");
            else if (lower.StartsWith("exit"))
                tags.Add("exit");
            else if (Regex.Match(lower, @"^(light|lamp)[ _-]?(\d+(?:\.\d+)?)?") is var lm && lm.Success)
                tags.Add(lm.Groups[1].Value + (lm.Groups[2].Success ? " " + lm.Groups[2].Value : ""));
            else if (lower.StartsWith("checkpoint"))
            {
                // Example: 'checkpoint_3_pistol' gives 'giveitem pistol 3' and 'checkpoint2' gives
                // 'giveitem rebar 2'. A name that fails the whole pattern, such as plain
                // 'checkpoint', falls back to 1 rebar.
                var ck = Regex.Match(lower, @"^checkpoint[ _-]?(\d+)(?:[ _-]([a-z][\w-]*?))?$");
                int n = ck.Success ? int.Parse(ck.Groups[1].Value, CultureInfo.InvariantCulture) : 1;
                string item = ck.Success && ck.Groups[2].Success ? ck.Groups[2].Value : "rebar";
                tags.AddRange(new[] { "button", "clear", $"giveitem {item} {n}", "legacystart" });
            }
            else if (lower.StartsWith("tp_spawn") || lower.StartsWith("tpspawn"))
            { tags.Add("button"); tags.Add("teleport"); }
            else if (lower.StartsWith("buddy"))
            { tags.Add("button"); tags.Add("keepitem buddy"); }
            else if (lower.StartsWith("save"))
            { tags.Add("pad"); tags.Add("checkpoint"); }
            else if (lower.StartsWith("note"))
                tags.Add("note " + name.Split('.')[0].ToLowerInvariant());
            else if (lower.Contains("handhold"))
            { tags.Add("handhold"); if (lower.Contains("pass")) tags.Add("pass"); }
            else if (lower.StartsWith("deco"))
                tags.Add("deco");
            else if (lower.StartsWith("smooth") || lower.Contains("noledge"))
                tags.Add("smooth");
            // An unrecognised name returns an empty list. The note branch reads the original name
            // up to its first dot, so 'Note_Intro.001' gives 'note note_intro'.
            return tags;
        }
    }
}
