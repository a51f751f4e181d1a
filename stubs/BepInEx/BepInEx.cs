// Stand-in for the mod loader: the plug-in base class and attribute, its paths, config files,
// log sources, the chain loader that starts plug-ins, and the loader's Harmony extension.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// Version stays a string here; BepInEx parses it into a System.Version.
        /// </summary>
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        public static string GameRootPath { get; internal set; }
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            // Throws when Start did not register this GUID; BepInEx then builds a new PluginInfo
            // instead.
            Info = Bootstrap.Chainloader.PluginInfos[meta.GUID];
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>
        /// Lays out the loader's folders under the game folder and starts every plug-in class of
        /// the given assemblies on a game object of its own; each plug-in's location is its file
        /// in BepInEx/plugins.
        /// </summary>
        public static void Start(string gameRoot, IEnumerable<Assembly> assemblies)
        {
            Paths.GameRootPath = Path.GetFullPath(gameRoot);
            Directory.CreateDirectory(Paths.PluginPath);
            Directory.CreateDirectory(Paths.ConfigPath);
            PluginInfos.Clear();
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            foreach (var asm in assemblies)
                foreach (var type in asm.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    var meta = type.GetCustomAttribute<BepInPlugin>();
                    if (meta == null) continue;
                    var info = new PluginInfo
                    {
                        Metadata = meta,
                        Location = Path.Combine(Paths.PluginPath, Path.GetFileName(asm.Location)),
                    };
                    // A repeated GUID replaces the earlier entry and both plug-ins start; BepInEx
                    // loads only one.
                    PluginInfos[meta.GUID] = info;
                    Console.WriteLine($"[Info   :   BepInEx] Loading [{meta.Name} {meta.Version}]");
                    info.Instance = (BaseUnityPlugin)manager.AddComponent(type);
                }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        /// <summary>
        /// Writes straight to standard output, where BepInEx raises LogEvent for its listeners.
        /// </summary>
        void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        public void LogDebug(object data) => Write("Debug", data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value neither raises SettingChanged nor saves the file, unlike BepInEx.
        /// </summary>
        public T Value { get; set; }
    }

    /// <summary>An ini-style file: '[Section]' lines, then 'Key = Value' lines; '#' starts a comment.</summary>
    public class ConfigFile
    {
        readonly string path;
        public ConfigFile(string path) { this.path = path; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Each call rereads the file and makes a new entry; BepInEx loads the file once and
            // returns an already bound entry again.
            var entry = new ConfigEntry<T> { Value = defaultValue };
            var lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
            string current = null;
            foreach (var line in lines.Select(l => l.Trim()))
            {
                if (line.StartsWith("[") && line.EndsWith("]")) current = line.Substring(1, line.Length - 2);
                else if (current == section && line.Contains('=') && !line.StartsWith("#")
                    && line.Substring(0, line.IndexOf('=')).Trim() == key)
                {
                    entry.Value = (T)Convert.ChangeType(line.Substring(line.IndexOf('=') + 1).Trim(),
                        typeof(T), System.Globalization.CultureInfo.InvariantCulture);
                    return entry;
                }
            }
            // A missing entry is written with its default, as the loader does.
            if (!lines.Contains("[" + section + "]")) lines.AddRange(new[] { "", "[" + section + "]" });
            int at = lines.IndexOf("[" + section + "]") + 1;
            lines.InsertRange(at, new[] { "", "## " + description, "# Setting type: " + typeof(T).Name,
                "# Default value: " + defaultValue, $"{key} = {defaultValue}" });
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
            return entry;
        }
    }
}

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        // The loader's own Harmony has this overload; Lib.Harmony patches one class through its
        // class processor.
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
