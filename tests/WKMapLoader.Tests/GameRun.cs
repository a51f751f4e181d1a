using System;
using System.Diagnostics;
using System.IO;

namespace WKMapLoader.Tests;

/// <summary>Runs the game program on a fresh game folder and types lines into it, as a user does.</summary>
public class GameRun
{
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "wkml-tests", Guid.NewGuid().ToString("N"));
    public string Maps => Path.Combine(Folder, "BepInEx", "plugins", "maps");
    public string Config => Path.Combine(Folder, "BepInEx", "config");

    public GameRun() { Directory.CreateDirectory(Maps); }

    /// <summary>A map in the maps folder; 'name.glb' makes a .glb, a plain name a .gltf.</summary>
    public string Map(string name, params Node[] nodes)
        => Gltf.Write(Path.Combine(Maps, Path.HasExtension(name) ? name : name + ".gltf"), nodes);

    /// <summary>Everything the program printed while the lines were typed.</summary>
    public string Type(params string[] lines)
    {
        var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Game.dll")}\" \"{Folder}\"")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        using var p = Process.Start(start);
        var err = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEndAsync();
        foreach (var line in lines) p.StandardInput.WriteLine(line);
        p.StandardInput.Close();
        if (!p.WaitForExit(120_000)) { p.Kill(); throw new TimeoutException("the game did not end"); }
        return output.Result + err.Result;
    }
}
