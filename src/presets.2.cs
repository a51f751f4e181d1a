/*
 * Keeps two case-insensitive name-to-tags tables: the player's, stored in BepInEx's config folder,
 * and the current map's, read from <map>_presets.txt beside the map. LoadForMap fills both; List,
 * Set and Remove re-read the player's file first so hand edits are seen, and Set and Remove
 * rewrite that whole file. TryGet looks in the map's table before the player's and never answers
 * for a built-in tag name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace WKMapLoader
{
    // Named tag-sets: saved in the mod's config folder and edited from the game
    // (setpreset / removepreset). A map may ship its own presets beside it.
    internal static class Presets
    {
        /// <summary>
        /// The player's presets, keyed by name ignoring case; Read clears and refills it.
        /// </summary>
        private static readonly Dictionary<string, string> mine = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The current map's own presets (<map>_presets.txt).
        private static readonly Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private static string MyFile => Path.Combine(BepInEx.Paths.ConfigPath, "WKMapLoader.presets.txt");
        /// <summary>
        /// Set by LoadForMap; List uses its file name as a heading for the map's presets.
        /// </summary>
        private static string mapFile;

        // The map's own presets win over the player's.
        public static bool TryGet(string tag, out string body)
        {
            // Stays null whenever false is returned.
            body = null;
            // A built-in tag name is never shadowed by a preset.
            if (Tags.BuiltIn(Tags.Word(tag)))
            {
                return false;
            }
            return map.TryGetValue(tag, out body) || mine.TryGetValue(tag, out body);
        }

        public static void LoadForMap(string mapPath)
        {
            Read(MyFile, mine);
            // e.g. maps/foo.obj gives maps/foo_presets.txt.
            mapFile = Path.Combine(Path.GetDirectoryName(mapPath), Path.GetFileNameWithoutExtension(mapPath) + "_presets.txt");
            Read(mapFile, map);
        }

        private static void Read(string file, Dictionary<string, string> into)
        {
            // Clearing first means a missing file leaves the table empty rather than stale.
            into.Clear();
            if (!File.Exists(file))
            {
                return;
            }
            foreach (string raw in File.ReadAllLines(file))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                // Skips blank lines, '#' comments, and lines whose '=' is missing or comes first
                // (no name).
                if (line.Length == 0 || line.StartsWith("#") || eq <= 0)
                {
                    continue;
                }
                string name = line.Substring(0, eq).Trim();
                string tags = line.Substring(eq + 1).Trim();
                // Bad names and empty bodies are dropped silently; a repeated name keeps its last
                // line.
                if (ValidName(name) == null && tags.Length > 0)
                {
                    into[name] = tags;
                }
            }
        }

        private static void Save()
        {
            // The config folder may not exist yet on a first save.
            Directory.CreateDirectory(Path.GetDirectoryName(MyFile));
            List<string> lines = new List<string>
            {
                "# WK Map Loader presets: name = tag; tag; tag",
                "# Name an object (or a tag empty) after a preset and it gets these tags. Edit here or in game:",
                "#   setpreset <name> <tag / tag / tag>   removepreset <name>   presets   (the console splits commands at ;)"
            };
            // The file is rebuilt sorted by name behind the fixed header, so hand-written comments
            // and dropped lines are not kept.
            lines.AddRange(mine.OrderBy(k => k.Key).Select(k => k.Key + " = " + k.Value));
            File.WriteAllLines(MyFile, lines);
        }

        // A preset name stands where a tag does, so it obeys the same rule: one word.
        // The map's own presets file is checked the same way.
        private static string ValidName(string name)
        {
            // One word only: letters, digits, underscore and hyphen.
            if (!Regex.IsMatch(name, @"^[A-Za-z0-9_\-]+$"))
            {
                return $"'{name}': a preset name is one word (letters, digits, _ and -).";
            }
            // Compared in lower case, so a name differing from a tag only in case is also refused.
            if (Tags.Known(name.ToLowerInvariant()))
            {
                return $"'{name}' is already a tag - pick another name.";
            }
            return null;
        }

        public static string List()
        {
            // Only the player's file is re-read; the map's table stays as LoadForMap left it.
            Read(MyFile, mine);
            if (mine.Count == 0 && map.Count == 0)
            {
                return "No presets yet. Make one: setpreset <name> <tag / tag>, e.g.  setpreset redpad pad / checkpoint / msg 'Saved!'";
            }
            List<string> lines = mine.OrderBy(k => k.Key).Select(k => k.Key + " = " + k.Value + (map.ContainsKey(k.Key) ? "   (this map has its own)" : "")).ToList();
            if (map.Count > 0)
            {
                lines.Add("From " + Path.GetFileName(mapFile) + ":");
                lines.AddRange(map.OrderBy(k => k.Key).Select(k => "  " + k.Key + " = " + k.Value));
            }
            return string.Join("\n", lines);
        }

        public static string Set(string[] args)
        {
            // Needs a name and at least one tag word.
            if (args.Length < 2)
            {
                return "setpreset <name> <tag / tag>   e.g.  setpreset redpad pad / checkpoint / msg 'Saved!'";
            }
            Read(MyFile, mine);
            // Example: args redpad, pad, /, checkpoint join to "pad / checkpoint" and are stored
            // as "pad; checkpoint".
            string name = args[0];
            // '/' separates tags, like ';' does - inside quotes either may stand (msg text).
            string tags = string.Join("; ", Tags.SplitOutsideQuotes(string.Join(" ", args.Skip(1)), '/').Select(t => t.Trim()).Where(t => t.Length > 0));
            string problem = ValidName(name);
            if (problem != null)
            {
                return problem;
            }
            // A word that is not a tag may still be a preset.
            List<string> unknown = tags.Split(';').Select(t => t.Trim()).Where(t => t.Length > 0 && !Tags.Known(Tags.Word(t)) && !TryGet(t, out _)).ToList();
            // Unknown words do not block saving; they are only listed in the reply.
            mine[name] = tags;
            Save();
            // Stored presets take effect on the map's next reload.
            return $"Preset '{name}' = {tags}. Press F8 to reload the map." + (unknown.Count > 0 ? "\nNot tags (yet): " + string.Join(", ", unknown) : "");
        }

        public static string Remove(string[] args)
        {
            if (args.Length < 1)
            {
                return "removepreset <name>";
            }
            Read(MyFile, mine);
            // Matches the name ignoring case and touches only the player's presets, never the
            // map's.
            if (!mine.Remove(args[0]))
            {
                return $"No preset called '{args[0]}'.";
            }
            Save();
            return $"Preset '{args[0]}' removed.";
        }
    }
}
