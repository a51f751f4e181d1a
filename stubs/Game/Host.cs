// Stand-in for the game and its mod loader: boots a small world, starts every plug-in found beside
// the game the way the loader does, and turns typed lines into console commands or host words.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace Game;

public partial class Host
{
    /// <summary>Frames run after each typed line, so what it started gets going.</summary>
    public const int FramesPerLine = 5;

    public static Host Boot(string gameFolder)
    {
        // A fresh game process: no patches, no objects, no plug-ins.
        new Harmony("host").UnpatchAll();
        EngineLoop.Reset();
        var host = new Host();
        World.Build();
        var dir = AppContext.BaseDirectory;
        var plugins = Directory.GetFiles(dir, "*.dll")
            .Where(f => !Path.GetFileName(f).StartsWith("Microsoft.") && !Path.GetFileName(f).StartsWith("System."))
            .Select(f => { try { return Assembly.LoadFrom(f); } catch { return null; } })
            .Where(a => a != null && a.GetReferencedAssemblies().Any(r => r.Name == "BepInEx"));
        Chainloader.Start(gameFolder, plugins);
        EngineLoop.Frames(FramesPerLine);
        return host;
    }

    public static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>One typed line: a host word after '@', else a console line.</summary>
    public void Type(string line)
    {
        line = line.Trim();
        if (line.Length == 0 || line.StartsWith("#")) return;
        if (line.StartsWith("@"))
        {
            var words = line.Substring(1).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length > 0 && !HostWord(words[0].ToLowerInvariant(), words.Skip(1).ToArray()))
                Console.WriteLine("Unknown host word: " + words[0]);
        }
        else if (CommandConsole.instance != null)
        {
            Console.WriteLine("> " + line);
            CommandConsole.instance.ExecuteLine(line);
        }
        EngineLoop.Frames(FramesPerLine);
    }
}
