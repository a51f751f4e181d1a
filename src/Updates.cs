/*
 * Carries map names from older loader versions forward. A fixed Renames table maps an old tag word
 * to a new one when the tag takes an allowed number of values. Part applies that table to one name
 * part and Name to a whole ';' string; Tags.Split also calls Part while parsing. Scan and
 * UpdateFile read a map's JSON, either as plain text or from a .glb's JSON chunk, and rewrite
 * every "name" string value with a regex. UpdateFile then writes the result back, keeps the
 * original in old_versions and stamps the map's .txt. Script emits a Blender Python script that
 * repeats the same renaming on .blend objects.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace WKMapLoader
{
    // How old-version names carry forward between updates: each rename below maps an old
    // tag word to its new word, when the tag takes the given number of values.
    internal static class Updates
    {
        // The loader version written into an updated map's .txt
        public const string Current = "1.4";

        /// <summary>
        /// One rename rule. min and max bound, inclusively, the count of space- or tab-separated
        /// values after the word.
        /// </summary>
        private class Rename
        {
            /// <summary>
            /// version is read only by Script, which writes it into the generated table.
            /// </summary>
            public string version;       // loader version that introduced the rename
            public string from, to;      // tag word; no match when the tag takes fewer than min or more than max values
            public int min, max;
            public Rename(string version, string from, string to, int min, int max) { this.version = version; this.from = from; this.to = to; this.min = min; this.max = max; }
        }

        /// <summary>
        /// Part takes the first rule whose word and value range fit. Example: 'bind sword' becomes
        /// 'keepitem sword', while 'give' with no values stays as written.
        /// </summary>
        private static readonly Rename[] Renames =
        {
            new Rename("1.4", "give",   "giveitem",     1, 2),
            new Rename("1.4", "perk",   "giveperk",     1, 2),
            new Rename("1.4", "effect", "giveeffect",   1, 2),
            new Rename("1.4", "bind",   "keepitem",     1, 2),
            new Rename("1.4", "unbind", "takeitem",     1, 1),
        };

        public static bool IsOld(string word)
        {
            // Exact comparison, so the word must arrive in lower case, as Tags.Word gives it.
            return Renames.Any(r => r.from == word);
        }

        // One name part: only its first word is renamed, the rest is kept as written.
        public static string Part(string part)
        {
            // Group 1 keeps leading whitespace and group 3 everything after the first word with
            // its original spacing, so only the word changes; Singleline lets group 3 span
            // newlines. An empty or all-whitespace part does not match and comes back unchanged.
            Match m = Regex.Match(part ?? "", @"^(\s*)(\S+)(.*)$", RegexOptions.Singleline);
            if (!m.Success)
                return part;
            string word = m.Groups[2].Value.ToLowerInvariant();
            // Splits on spaces and tabs, unlike Tags.Args, and ignores quotes, so "give 'A B'"
            // counts two values.
            int values = m.Groups[3].Value.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).Length;
            foreach (Rename r in Renames)
            {
                if (word != r.from || values < r.min || values > r.max)
                    continue;
                // The new word is written in the rule's case: 'Give rebar' becomes 'giveitem
                // rebar'.
                return m.Groups[1].Value + r.to + m.Groups[3].Value;
            }
            return part;
        }

        public static string Name(string name)
        {
            // Parts are joined back with ';', so a name with nothing to rename comes back
            // identical, and RenameNames relies on that to skip it. Unlike Tags.Split, this
            // removes no .001 suffix and collapses no whitespace.
            return string.Join(";", Tags.SplitOutsideQuotes(name ?? "", ';').Select(Part));
        }

        // Names in a file that would change on update
        public static List<(string from, string to)> Scan(string path)
        {
            // Renames in memory only: the new JSON is discarded and just the old/new pairs are
            // kept. A failure is logged and returns the pairs found so far.
            var found = new List<(string, string)>();
            try
            {
                string json = ReadJson(path, out _);
                RenameNames(json, found);
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Update scan of {Path.GetFileName(path)} failed: {e.Message}"); }
            return found;
        }

        // Renames the old names in a map file; the originals are kept in old_versions and the
        // map's .txt gains a 'loader: <Current>' line
        public static int UpdateFile(string path)
        {
            // Unlike Scan, failures here are not caught and reach the caller.
            string json = ReadJson(path, out byte[][] chunks);
            var found = new List<(string, string)>();
            string updated = RenameNames(json, found);
            // Nothing to rename means no file is touched.
            if (found.Count == 0)
                return 0;
            string dir = Path.GetDirectoryName(path);
            string oldDir = Path.Combine(dir, "old_versions");
            Directory.CreateDirectory(oldDir);
            string stamp = DateTime.Now.ToString("yyyy-MM-dd_HHmmss", CultureInfo.InvariantCulture);
            string Keep(string file)
            {
                string target = Path.Combine(oldDir, Path.GetFileName(file));
                return File.Exists(target) ? Path.Combine(oldDir, Path.GetFileNameWithoutExtension(file) + "_" + stamp + Path.GetExtension(file)) : target;
            }
            // chunks is null for a file without the glTF header, which is written back as UTF-8
            // text.
            byte[] bytes = chunks == null ? Encoding.UTF8.GetBytes(updated) : BuildGlb(updated, chunks);
            // The new content is written to a temporary file first, and the original is moved away
            // before the temporary file takes its name, so a failed write leaves the original map
            // in place.
            string tmp = path + ".updating";
            File.WriteAllBytes(tmp, bytes);
            File.Move(path, Keep(path));
            File.Move(tmp, path);
            string info = Path.Combine(dir, Path.GetFileNameWithoutExtension(path) + ".txt");
            var lines = new List<string>();
            if (File.Exists(info))
            {
                // Copied, not moved, because the .txt is rewritten in place below.
                File.Copy(info, Keep(info));
                lines = File.ReadAllLines(info).ToList();
            }
            // Drops any earlier 'loader:' line, in any case or indentation, so the file ends with
            // exactly one.
            lines.RemoveAll(l => l.TrimStart().StartsWith("loader:", StringComparison.OrdinalIgnoreCase));
            lines.Add("loader: " + Current);
            File.WriteAllLines(info, lines);
            Plugin.Log.LogInfo($"Updated map {Path.GetFileName(path)}: " + string.Join(", ", found.Select(f => $"'{f.Item1}' -> '{f.Item2}'")));
            // Counts changed name strings; a name that appears twice counts twice.
            return found.Count;
        }

        // A .glb is a small fixed container: JSON chunk first, BIN later. Other chunks stay byte-for-byte.
        private static string ReadJson(string path, out byte[][] chunks)
        {
            // A file shorter than 12 bytes or without the glTF magic is read as UTF-8 text, and
            // chunks stays null.
            byte[] data = File.ReadAllBytes(path);
            chunks = null;
            if (data.Length < 12 || BitConverter.ToUInt32(data, 0) != 0x46546C67) // "glTF", Little Endian
                return Encoding.UTF8.GetString(data);
            var all = new List<byte[]>();
            string json = null;
            // Chunks start after the 12-byte header. Each is copied whole with its 8-byte length
            // and type header, so BuildGlb can write non-JSON chunks back unchanged.
            int pos = 12;
            while (pos + 8 <= data.Length)
            {
                int length = BitConverter.ToInt32(data, pos);
                byte[] chunk = new byte[8 + length];
                Buffer.BlockCopy(data, pos, chunk, 0, 8 + length);
                uint type = BitConverter.ToUInt32(data, pos + 4);
                if (type == 0x4E4F534A) // "JSON"
                    json = Encoding.UTF8.GetString(data, pos + 8, length);
                all.Add(chunk);
                pos += 8 + length;
            }
            // Scan logs this, while UpdateFile passes it on.
            if (json == null)
                throw new Exception("no JSON chunk in .glb");
            chunks = all.ToArray();
            return json;
        }

        private static string RenameNames(string json, List<(string, string)> found)
        {
            // Matches every "name" string value anywhere in the JSON; group 2 is the raw value and
            // may hold escaped quotes. It is unescaped, renamed through Name and re-escaped only
            // when it changed, so untouched names keep their original bytes.
            return Regex.Replace(json, @"(""name""\s*:\s*"")((?:[^""\\]|\\.)*)("")", m =>
            {
                string old = Unescape(m.Groups[2].Value);
                string updated = Name(old);
                if (updated == old)
                    return m.Value;
                found.Add((old, updated));
                return m.Groups[1].Value + Escape(updated) + m.Groups[3].Value;
            });
        }

        // Rebuilds a .glb in full: length fields recomputed, 4-byte alignment, JSON still padded with spaces.
        private static byte[] BuildGlb(string json, byte[][] chunks)
        {
            byte[] jsonBytes = Encoding.UTF8.GetBytes(json);
            // The outer % 4 turns a needed 4 into 0. Example: 4001 bytes get 3 padding bytes, and
            // 4000 bytes get none.
            int padding = (4 - jsonBytes.Length % 4) % 4;
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms))
            {
                w.Write(0x46546C67u);
                w.Write(2u);
                w.Write(0u); // placeholder total length; patched below
                foreach (byte[] ch in chunks)
                {
                    bool isJson = BitConverter.ToUInt32(ch, 4) == 0x4E4F534A;
                    if (isJson)
                    {
                        // The JSON chunk keeps its place among the chunks, but its length now
                        // includes the padding, so any chunk after it starts 4-byte aligned.
                        w.Write(jsonBytes.Length + padding);
                        w.Write(0x4E4F534Au);
                        w.Write(jsonBytes);
                        for (int i = 0; i < padding; i++)
                            w.Write((byte)0x20);
                    }
                    else
                        w.Write(ch);
                }
                w.Flush();
                byte[] bytes = ms.ToArray();
                // The total length covers the 12-byte header and every chunk.
                BitConverter.GetBytes((uint)bytes.Length).CopyTo(bytes, 8);
                return bytes;
            }
        }

        // escape sequences decoded, when there are any
        private static string Unescape(string s)
        {
            // Strings without a backslash skip Regex.Unescape entirely.
            return s.IndexOf('\\') < 0 ? s : Regex.Unescape(s);
        }

        private static string Escape(string s)
        {
            var sb = new StringBuilder();
            foreach (char c in s)
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            return sb.ToString();
        }

        // The update script for .blend files, written next to the maps.
        public static void WriteScript(string mapsDir)
        {
            try
            {
                // Written as UTF-8 without a byte-order mark. A failure is only logged.
                File.WriteAllText(Path.Combine(mapsDir, "update_map.py"), Script(), new UTF8Encoding(false));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Could not write update_map.py: " + e.Message); }
        }

        public static string Script()
        {
            // Each Renames entry becomes one Python tuple line, so the script's rules follow the
            // loader's table.
            string table = string.Join("\n", Renames.Select(r => $"    (\"{r.version}\", \"{r.from}\", \"{r.to}\", {r.min}, {r.max}),"));
            // The Python mirrors SplitOutsideQuotes and Part so that a renamed .blend exports the
            // names UpdateFile would produce; a change to those C# rules needs the same change
            // here. Doubled quotes are the verbatim-string escape for one quote. Names that would
            // exceed Blender's 63 characters are skipped and listed instead.
            return @"# WK Map Loader 1.4 - update_map.py
# Brings the tag names in your .blend up to date with WK Map Loader 1.4, so your next export uses the new names.
# It only renames objects whose name (or part of it, between ';') starts with an old tag word. Nothing else changes.
# Running it twice is safe: names that are already new are left alone.
#
# HOW TO RUN IT
#  1. Open your map's .blend in Blender. Save a copy first to be safe: File > Save Copy...
#  2. Click the 'Scripting' tab at the top of the Blender window (far right of the tab row;
#     scroll the tab row with the mouse wheel if you can't see it).
#  3. In the big Text Editor panel, click 'Open' (top bar of the panel) and pick this file:
#     update_map.py in your WKMapLoader\maps folder.
#     (Or click 'New' and paste this whole file into the empty text.)
#  4. Click the Run Script button (the triangle 'play' icon at the top right of the Text Editor), or hover the
#     Text Editor and press Alt+P.
#  5. A small box lists what was renamed. Save the .blend (Ctrl+S) and export your .glb as usual.
#
# Renames in this script (version, old word, new word, number of values the old tag takes):
import bpy, re

RENAMES = [
" + table + @"
]


def split_outside_quotes(s, sep):
    # same as the loader: ';' inside 'quoted text' doesn't split
    parts, cur, open_q = [], """", None
    for i, c in enumerate(s):
        if open_q is None and c in ""'\"""" and (i == 0 or s[i - 1].isspace()):
            open_q = c
        elif open_q is not None and c == open_q and (i == len(s) - 1 or s[i + 1].isspace() or s[i + 1] == sep):
            open_q = None
        elif open_q is None and c == sep:
            parts.append(cur)
            cur = """"
            continue
        cur += c
    parts.append(cur)
    return parts


def update_part(part):
    m = re.match(r""^(\s*)(\S+)(.*)$"", part, re.S)
    if not m:
        return part
    word, values = m.group(2).lower(), len(m.group(3).split())
    for version, old, new, lo, hi in RENAMES:
        if word == old and lo <= values <= hi:
            return m.group(1) + new + m.group(3)
    return part


def update_name(name):
    return "";"".join(update_part(p) for p in split_outside_quotes(name, "";""))


changed, too_long = [], []
for ob in bpy.data.objects:
    new = update_name(ob.name)
    if new == ob.name:
        continue
    if len(new) > 63:
        too_long.append(ob.name)
        continue
    old = ob.name
    ob.name = new
    changed.append((old, ob.name))

lines = [""%s  ->  %s"" % c for c in changed]
lines += [""TOO LONG for Blender (63 max), rename by hand: "" + n for n in too_long]
print(""update_map.py: %d renamed"" % len(changed))
for l in lines:
    print(""  "" + l)


def draw(self, context):
    if not lines:
        self.layout.label(text=""Already up to date: nothing to rename."")
    for l in lines[:40]:
        self.layout.label(text=l)
    if len(lines) > 40:
        self.layout.label(text=""...and %d more (see the system console)"" % (len(lines) - 40))
    if changed:
        self.layout.label(text=""Now save the .blend (Ctrl+S) and export as usual."")


if not bpy.app.background:  # no window when Blender runs from a command line: the list above is printed instead
    bpy.context.window_manager.popup_menu(draw, title=""WK Map Loader 1.4: %d names updated"" % len(changed), icon=""INFO"")
";
        }
    }
}
