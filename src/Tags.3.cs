using UnityEngine;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace WKMapLoader
{
    // The marker language read from object names.
    //
    // One or more tags, separated by ";", turn the marker into that thing.
    // "button ; win ; clear" makes a button that wins and clears.
    // "button ; bind weapon rocket" makes the button bind one.
    // A marker does something only if its first tag is a valid one.
    internal static class Tags
    {
        // A builtin action, or one registered with MapApi.
        public static bool IsAction(string tag)
        {
            // Only builtins in the Action group count; a registered MapApi action counts whatever
            // it is, and the word is lowercased before either lookup.
            return (specs.TryGetValue(Word(tag), out Spec s) && s.group == Group.Action)
                   || MapApi.actions.ContainsKey(Word(tag));
        }

        // A builtin, or a tag, action or preset registered with MapApi.
        public static bool Known(string word) =>
            specs.ContainsKey(word) || MapApi.tags.ContainsKey(word)
            || MapApi.actions.ContainsKey(word) || MapApi.presets.ContainsKey(word);

        // The builtins, plus the word the legacy names add. Tags a mod
        // registers are not included.
        public static bool BuiltIn(string word)
        {
            if (specs.ContainsKey(word)) return true;
            if (word == "legacystart") return true;
            return false;
        }

        /// <summary>
        /// The first word, lowercased, so "Button" and "button" name the same tag. A tag with no
        /// space is all word.
        /// </summary>
        public static string Word(string tag)
        {
            int i = tag.IndexOf(' ');
            return (i < 0 ? tag : tag.Substring(0, i)).ToLowerInvariant();
        }

        /// <summary>
        /// Everything after the first space, trimmed; "" when there is only a word.
        /// </summary>
        public static string Rest(string tag)
        {
            int i = tag.IndexOf(' ');
            return i < 0 ? "" : tag.Substring(i + 1).Trim();
        }

        // A tag's operand, with one pair of matching outer quotes dropped.
        public static string Text(string s)
        {
            s = (s ?? "").Trim();
            // Only a matching pair counts: "'a" or "'a\"" are kept whole, and a lone quote is too
            // short to strip.
            if (s.Length >= 2 && (s[0] == '\'' || s[0] == '"') && s[s.Length - 1] == s[0])
                return s.Substring(1, s.Length - 2);
            return s;
        }

        // Splits on the separator, except inside quotes. A quote opens at
        // the start or after whitespace, and closes before whitespace, the
        // separator or the end. The quotes themselves are kept.
        public static List<string> SplitOutsideQuotes(string s, char sep)
        {
            var words = new List<string>();
            var word = new StringBuilder();
            char quote = '\0';
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // A quote mid-word, as in "don't", opens nothing, so the ";" after it still
                // splits.
                if (quote == '\0' && (c == '\'' || c == '"')
                    && (i == 0 || char.IsWhiteSpace(s[i - 1]))) { quote = c; }
                else if (quote != '\0' && c == quote
                    && (i == s.Length - 1 || char.IsWhiteSpace(s[i + 1]) || s[i + 1] == sep))
                { quote = '\0'; }
                else if (quote == '\0' && c == sep)
                {
                    words.Add(word.ToString());
                    word.Clear();
                    // The separator itself is never kept in a piece.
                    continue;
                }
                // Opening and closing quotes reach here too, so pieces keep them for Text to drop.
                word.Append(c);
            }
            // The last piece is added even when empty, so "a;" gives "a" and "".
            words.Add(word.ToString());
            return words;
        }

        // Whitespace-separated. Any run of separators is one; leading and
        // trailing separators add nothing.
        public static string[] Args(string tag) =>
            Rest(tag).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

        // A blank name is a marker with nothing to say, not an error.
        public static IEnumerable<string> Split(string name) => Split(name, 0);

        // A ".001" copy suffix is stripped first.
        //
        // Each word is tried as a preset, first one registered with MapApi,
        // then one from Presets, and replaced by the words it expands to,
        // up to five levels deep. A preset that throws is logged. Anything
        // that is not a preset is kept as written.
        static IEnumerable<string> Split(string name, int depth)
        {
            // Only a dot and exactly three digits at the very end are stripped: "box.001" becomes
            // "box", "box.01" stays.
            name = Regex.Replace(name ?? "", @"\.\d{3}$", "");
            // Quoted text keeps its ";".
            foreach (var piece in SplitOutsideQuotes(name, ';'))
            {
                // Runs of whitespace become one space, so "give  rebar" and "give rebar" read
                // alike.
                var t = Regex.Replace(piece.Trim(), @"\s+", " ");
                // Empty pieces, as from ";;" or a trailing ";", are dropped.
                if (t.Length == 0) continue;

                string expanded = null;
                // A registered preset wins over one from Presets with the same word; at depth 5
                // neither is tried and the word is kept as written.
                if (depth < 5 && MapApi.presets.TryGetValue(Word(t), out Func<string[], string> macro))
                {
                    // If the preset throws or returns null, expanded stays null and Presets is
                    // tried next.
                    try { expanded = macro(Args(t)); }
                    catch (Exception e) { Plugin.Log.LogError($"Preset '{t}': {e}"); }
                }
                // Presets.TryGet gets the whole piece, not just its word.
                if (expanded != null || (depth < 5 && Presets.TryGet(t, out expanded)))
                {
                    // The expansion goes through Split again, so it may hold several ";" pieces
                    // and nested presets; each level adds one to depth.
                    foreach (var word in Split(expanded, depth + 1)) yield return word;
                    continue;
                }

                yield return t;
            }
        }

        // The tags a marker's own name gives it: none unless the first
        // one is valid.
        public static IEnumerable<string> FromOwnName(string name)
        {
            var tags = Split(name).ToList();
            // Only the first tag is checked; later tags are kept even if invalid.
            if (tags.Count == 0 || !Valid(tags[0])) return Enumerable.Empty<string>();
            return tags;
        }

        // Known, right word, right number of arguments.
        public static bool Valid(string tag)
        {
            string w = Word(tag);
            // Registered tags and actions pass with any number of arguments.
            if (MapApi.tags.ContainsKey(w) || MapApi.actions.ContainsKey(w)) return true;

            if (!specs.TryGetValue(w, out Spec s)) return false;
            int n = Args(tag).Length;
            // Many is 99, so "msg" takes one word or up to 99; "msg" alone fails.
            return n >= s.min && n <= s.max;
        }

        public enum Group { Surface, Marker, Setting, Trigger, Action, Label }

        class Spec { public Group group; public int min, max; public Spec(Group group, int min, int max) { this.group = group; this.min = min; this.max = max; } }
        private const int Many = 99;

        // Every builtin's group and number of arguments.
        static readonly Dictionary<string, Spec> specs = new Dictionary<string, Spec>
        {
            // cube geometry
            ["solid"] = new Spec(Group.Surface, 0, 0), ["smooth"] = new Spec(Group.Surface, 0, 0),
            ["handhold"] = new Spec(Group.Surface, 0, 0), ["pass"] = new Spec(Group.Surface, 0, 0),
            ["deco"] = new Spec(Group.Surface, 0, 0), ["invisible"] = new Spec(Group.Surface, 0, 0),
            ["enemywall"] = new Spec(Group.Surface, 0, 0),
            // markers
            ["spawn"] = new Spec(Group.Marker, 0, 0), ["exit"] = new Spec(Group.Marker, 0, 0),
            ["light"] = new Spec(Group.Marker, 0, 2), ["lamp"] = new Spec(Group.Marker, 0, 2),
            ["point"] = new Spec(Group.Marker, 1, 1), ["note"] = new Spec(Group.Marker, 1, 1),
            ["godmode"] = new Spec(Group.Setting, 0, 0),
            ["fog"] = new Spec(Group.Setting, 1, 1), ["ambient"] = new Spec(Group.Setting, 1, 1),
            // triggers
            ["button"] = new Spec(Group.Trigger, 0, 0), ["pad"] = new Spec(Group.Trigger, 0, 0),
            ["zone"] = new Spec(Group.Trigger, 0, 0), ["start"] = new Spec(Group.Trigger, 0, 0),
            // actions a tag marker performs
            ["give"] = new Spec(Group.Action, 1, 2), ["clear"] = new Spec(Group.Action, 0, 0),
            ["checkpoint"] = new Spec(Group.Action, 0, 0), ["teleport"] = new Spec(Group.Action, 0, 1),
            ["msg"] = new Spec(Group.Action, 1, Many), ["set"] = new Spec(Group.Action, 2, Many),
            ["add"] = new Spec(Group.Action, 1, 2), ["timer"] = new Spec(Group.Action, 1, 1),
            ["perk"] = new Spec(Group.Action, 1, 2), ["bind"] = new Spec(Group.Action, 1, 2),
            ["unbind"] = new Spec(Group.Action, 1, 1), ["effect"] = new Spec(Group.Action, 1, 2),
            ["win"] = new Spec(Group.Action, 0, 0), ["launch"] = new Spec(Group.Action, 1, 1),
            ["map"] = new Spec(Group.Action, 1, 1),
            // Labels: the words a level carries about itself.
            ["name"] = new Spec(Group.Label, 1, Many),
            ["description"] = new Spec(Group.Label, 1, Many),
            ["sign"] = new Spec(Group.Label, 1, Many),
        };

        // Tags for levels made before tags, read from the object's name.
        // A ".001" copy suffix is ignored.
        public static List<string> Legacy(string name)
        {
            // Matching is done on the lowercased name, so "WIN" and "win" read alike.
            string lower = Regex.Replace(name, @"\.\d{3}$", "").ToLowerInvariant();
            var tags = new List<string>();

            // Order matters: a name holding "win_seq" anywhere is a win button before any other
            // rule is tried.
            if (lower.Contains("win_seq") || lower.StartsWith("win"))
            { tags.Add("button"); tags.Add("win"); }
            else if (lower.StartsWith("godmode")) tags.Add("godmode");
            else if (lower.StartsWith("spawn")) tags.Add("spawn");
            else if (lower.StartsWith("exit")) tags.Add("exit");
            else
            {
                // "light 0.6" keeps the level's own intensity.
                Match m;
                // "light_0.6" gives "light 0.6"; "light" alone gives "light" with no argument.
                if ((m = Regex.Match(lower, @"^(light|lamp)[ _-]?(\d+(?:\.\d+)?)?")).Success)
                    tags.Add(m.Groups[1].Value
                        + (m.Groups[2].Success ? " " + m.Groups[2].Value : ""));

                else if (lower.StartsWith("checkpoint"))
                {
                    // CHECKPOINT_3 clears and gives three rebar. No number
                    // means one.
                    Match ck = Regex.Match(lower, @"^checkpoint[ _-]?(\d+)(?:[ _-]([a-z][\w-]*?))?$");
                    // Without a trailing number the whole pattern fails, so "checkpoint_stone"
                    // gives rebar 1, not stone.
                    int count = ck.Success
                        ? int.Parse(ck.Groups[1].Value, CultureInfo.InvariantCulture) : 1;
                    // A material after the number is given instead of rebar.
                    string material = ck.Success && ck.Groups[2].Success
                                      ? ck.Groups[2].Value : "rebar";
                    // "legacystart" is not in specs; BuiltIn accepts it, but Valid does not.
                    tags.AddRange(new[]
                    {
                        "button", "clear",
                        $"give {material} {count}",
                        "legacystart"
                    });
                }
                else if (lower.StartsWith("tp_spawn") || lower.StartsWith("tpspawn"))
                { tags.Add("button"); tags.Add("teleport"); }

                else if (lower.StartsWith("buddy"))
                { tags.Add("button"); tags.Add("bind buddy"); }

                else if (lower.StartsWith("save")) { tags.Add("pad"); tags.Add("checkpoint"); }

                else if (lower.StartsWith("note"))
                    // The note's text is the name before its first ".".
                    tags.Add("note " + name.Split('.')[0].ToLowerInvariant());

                else if (lower.Contains("handhold"))
                {
                    // Checked by Contains, so "wall_handhold" matches; "pass" adds only when
                    // "handhold" is there too.
                    tags.Add("handhold");
                    if (lower.Contains("pass")) tags.Add("pass");
                }
                else if (lower.StartsWith("deco")) tags.Add("deco");
                else if (lower.StartsWith("smooth") || lower.Contains("noledge")) tags.Add("smooth");
            }

            // A name no rule matches gives an empty list.
            return tags;
        }
    }
}
