/*
 * Keeps two case-insensitive tables from preset name to a "; "-joined tag list: one read from the
 * global config file, one read from a file beside the loaded map. Lookups try the map table first.
 * LoadForMap sets the map table and its file path, so map presets only exist after it runs. The
 * console commands reread the global file before acting, and only the global file is ever written;
 * the map file is read only.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;

namespace WKMapLoader
{
    // Presets: a name that stands for a set of tags, so a long trigger isn't typed out every time.
    //   Where a preset can be defined:
    //     1. WKMapLoader.presets.txt in BepInEx/config/ - global, kept across maps.
    //     2. <mapname>_presets.txt in the map folder next to the .map file - this map only; it wins over the global one.
    //     3. in game: setpreset / removepreset, which edit the global file.
    internal static class Presets
    {
        /// <summary>
        /// Contents of the global file; the console commands read and change only this table.
        /// </summary>
        private static readonly Dictionary<string, string> mine = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static string MyFile { get { return Path.Combine(Paths.ConfigPath, "WKMapLoader.presets.txt"); } }
        private static string mapFile;

        // tag -> saved value, own tags only.
        public static bool TryGet(string tag, out string body)
        {
            body = null;
            if (Tags.BuiltIn(Tags.Word(tag))) return false;   // a built-in never takes a saved meaning
            // The map table is checked first, so a map preset overrides a global one of the same
            // name, matched regardless of case.
            return map.TryGetValue(tag, out body) || mine.TryGetValue(tag, out body);
        }

        public static void LoadForMap(string mapPath)
        {
            Read(MyFile, mine);
            // For "maps/castle.map" this gives "maps/castle_presets.txt".
            mapFile = Path.Combine(Path.GetDirectoryName(mapPath), Path.GetFileNameWithoutExtension(mapPath) + "_presets.txt");
            Read(mapFile, map);
        }

        private static void Read(string file, Dictionary<string, string> into)
        {
            // Cleared first so a reread drops entries gone from the file; a missing file leaves
            // the table empty.
            into.Clear();
            if (!File.Exists(file)) return;
            foreach (string line in File.ReadAllLines(file))
            {
                string s = line.Trim(), name, body;
                int eq = s.IndexOf('=');
                // eq <= 0 skips lines with no '=' and lines starting with '=', which have an empty
                // name.
                if (s.Length == 0 || s.StartsWith("#") || eq <= 0) continue;
                name = s.Substring(0, eq).Trim(); body = s.Substring(eq + 1).Trim();
                // "redpad = pad; checkpoint" stores "redpad" -> "pad; checkpoint". Bad names and
                // empty bodies are dropped without a message, and a later line with the same name
                // replaces an earlier one.
                if (ValidName(name) == null && body.Length > 0) into[name] = body;
            }
        }

        private static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(MyFile));
            var lines = new List<string>
            {
                "# WK Map Loader presets: name = tag; tag; tag",
                "# Name an object (or a tag empty) after a preset and it gets these tags. Edit here or in game:",
                "#   setpreset <name> <tag / tag / tag>   removepreset <name>   presets   (the console splits commands at ;)"
            };
            // The whole file is rewritten as these header lines plus sorted entries, so anything
            // else hand-written in it is not kept.
            lines.AddRange(mine.OrderBy(k => k.Key).Select(k => k.Key + " = " + k.Value));
            File.WriteAllLines(MyFile, lines);
        }

        private static string ValidName(string name)
        {
            // Returns the message to show the player, or null when the name is usable.
            if (!Regex.IsMatch(name, @"^[A-Za-z0-9_\-]+$")) return "'" + name + "': a preset name is one word (letters, digits, _ and -).";
            if (Tags.Known(name.ToLowerInvariant())) return "'" + name + "' is already a tag - pick another name.";
            return null;
        }

        // ------------------------------------------------------------------ console

        public static string List()
        {
            // Only the global table is reread here; the map table still holds what LoadForMap
            // read.
            Read(MyFile, mine);
            if (mine.Count == 0 && map.Count == 0)
                return "No presets yet. Make one: setpreset <name> <tag / tag>, e.g.  setpreset redpad pad / checkpoint / msg 'Saved!'";
            var lines = mine.OrderBy(k => k.Key).Select(k => k.Key + " = " + k.Value + (map.ContainsKey(k.Key) ? "   (this map has its own)" : "")).ToList();
            if (map.Count > 0)
            {
                lines.Add("From " + Path.GetFileName(mapFile) + ":");
                lines.AddRange(map.OrderBy(k => k.Key).Select(k => "  " + k.Key + " = " + k.Value));
            }
            return string.Join("\n", lines);
        }

        public static string Set(string[] args)
        {
            if (args.Length < 2) return "setpreset <name> <tag / tag>   e.g.  setpreset redpad pad / checkpoint / msg 'Saved!'";
            Read(MyFile, mine);
            // Arguments "redpad pad / checkpoint" become name "redpad" and body "pad; checkpoint".
            // A '/' inside quotes does not split.
            string name = args[0], body = string.Join("; ", Tags.SplitOutsideQuotes(string.Join(" ", args.Skip(1)), '/').Select(t => t.Trim()).Where(t => t.Length > 0));
            string bad = ValidName(name);
            if (bad != null) return bad;
            // Unknown tags are still saved - they may arrive later - but listed back to the player.
            var suspect = body.Split(';').Select(t => t.Trim()).Where(t => t.Length > 0 && !Tags.Known(Tags.Word(t)) && !TryGet(t, out var _)).ToList();
            // This replaces any existing global preset of that name.
            mine[name] = body;
            Save();
            return "Preset '" + name + "' = " + body + ". Press F8 to reload the map." + (suspect.Count > 0 ? "\nNot tags (yet): " + string.Join(", ", suspect) : "");
        }

        public static string Remove(string[] args)
        {
            if (args.Length < 1) return "removepreset <name>";
            Read(MyFile, mine);
            // Only global presets can be removed; a name defined only in the map file reports as
            // not found.
            if (!mine.Remove(args[0])) return "No preset called '" + args[0] + "'.";
            Save();
            return "Preset '" + args[0] + "' removed.";
        }
    }
}
