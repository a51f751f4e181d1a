/*
 * Runs the game with the plug-in through a GameRun harness and checks the console output of the
 * map commands: maps, loadmap, mapspawn, mapinfo and the F8 and F9 keys. Type sends a sequence of
 * lines and returns everything printed. The "@" lines are used for harness actions such as
 * waiting, moving the player, pressing a key and printing the player's position. Many tests count
 * repeated messages, because a reload or a return to spawn must print the same line again.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace WKMapLoader.Tests;

/// <summary>The plug-in started by the loader, and maps loaded from the console.</summary>
public class StartTests
{
    static readonly Node Floor = new("solid", At: new[] { 0f, -0.5f, 0f }, Size: new[] { 20f, 1f, 20f });
    // glTF (2, 0, 3) is (-2, 0, 3) in the engine's space.
    static readonly Node Spawn = new("spawn", At: new[] { 2f, 0f, 3f });
    /// <summary>
    /// The level is named "map_" plus the map's name, as "map_old" for old.obj also shows.
    /// </summary>
    const string AtSpawn = "[Host] player at (-2.00, 0.00, 3.00), level 'map_tower'";

    /// <summary>
    /// Regex.Escape makes the brackets and dots in the messages match literally, so this counts the
    /// plain text's occurrences.
    /// </summary>
    static int Count(string text, string what) => Regex.Matches(text, Regex.Escape(what)).Count;

    [Fact]
    public void TheLoaderStartsThePlugin()
    {
        var g = new GameRun();
        var output = g.Type("maps", "frobnicate");

        Assert.Contains("Maps folder: " + g.Maps, output);
        Assert.True(Directory.Exists(g.Maps));
        Assert.DoesNotContain("failed", output);
        Assert.DoesNotContain("Unknown command: maps", output);
        Assert.Contains("Unknown command: frobnicate", output);
        // Starting the plug-in must also write its config file, with DevTools off by default.
        Assert.Contains("DevTools = False", File.ReadAllText(Path.Combine(g.Config, "rentenex.wkmaploader.cfg")));
    }

    [Fact]
    public void MapsListsTheMapFilesOfEveryPluginFolder()
    {
        var g = new GameRun();
        Assert.Contains("No maps (.glb) in " + g.Maps, g.Type("maps"));

        g.Map("alpha", Floor);
        g.Map("beta.glb", Floor);
        g.Map("beta", Floor); // the .glb of the same name wins
        File.WriteAllText(Path.Combine(g.Maps, "gamma.obj"), "");
        File.WriteAllText(Path.Combine(g.Maps, "readme.txt"), "");
        // Maps kept in another plug-in's folder are listed too, while readme.txt is not.
        Gltf.Write(Path.Combine(g.Folder, "BepInEx", "plugins", "OtherMod", "delta.gltf"), Floor);
        var listed = g.Type("maps").Split('\n').First(l => l.StartsWith("[MapLoader] Maps: "));

        // "[MapLoader] Maps: " is 18 characters long, so Substring(18) leaves only the
        // comma-separated names, which are sorted because the listing order is not fixed.
        Assert.Equal(new[] { "alpha", "beta", "delta", "gamma" },
            listed.Substring(18).Trim().Split(", ").OrderBy(n => n));
    }

    [Theory]
    [InlineData("tower.gltf")]
    [InlineData("tower.glb")]
    public void LoadmapBuildsTheMapAndF8ReloadsIt(string file)
    {
        var g = new GameRun();
        g.Map(file, Floor, Spawn);
        // After moving away to (5, 0, 5), F8 reloads the map and puts the player back at the
        // spawn, so "ready" and the spawn position each appear twice.
        var output = g.Type("loadmap tower", "@wait 1", "@where", "@goto 5 0 5", "@key F8", "@wait 1", "@where");

        Assert.Equal(2, Count(output, "[MapLoader] Map 'tower' ready."));
        Assert.Equal(2, Count(output, AtSpawn));
    }

    [Fact]
    public void LoadmapSaysWhatIsWrongAndKeepsTheLastMap()
    {
        var g = new GameRun();
        g.Map("tower", Floor, Spawn);
        g.Map("empty");
        // "empty" has no objects and fails to load, so the F8 afterwards reloads "tower", the last
        // map that loaded, which is why "ready" counts twice.
        var output = g.Type("loadmap nowhere", "loadmap tower", "@wait 1", "loadmap empty", "@goto 5 0 5", "@key F8", "@wait 1", "@where");

        Assert.Contains("[MapLoader] Map not found: nowhere", output);
        // Besides the not-found message, the available maps are listed, in either order.
        Assert.Matches(@"\[MapLoader\] Maps: (empty, tower|tower, empty)", output);
        Assert.Contains("[MapLoader] Could not read empty.gltf: file has no objects", output);
        Assert.Equal(2, Count(output, "[MapLoader] Map 'tower' ready."));
        Assert.Contains(AtSpawn, output);
    }

    [Fact]
    public void LoadmapReadsAnObjWithItsMtlAndOldStyleNames()
    {
        var g = new GameRun();
        Obj.Write(Path.Combine(g.Maps, "old.obj"), "old.mtl",
            ("floor", null, new[] { 0f, -0.5f, 0f }, new[] { 20f, 1f, 20f }),
            ("spawn_1", null, new[] { 3f, 0.5f, 4f }, new[] { 1f, 1f, 1f }),
            ("checkpoint_3", null, new[] { 0f, 0.5f, -3f }, new[] { 1f, 1f, 1f }),
            ("light_0.6", "warm", new[] { 0f, 5f, 0f }, new[] { 0.2f, 0.2f, 0.2f }),
            ("handhold_a", "red", new[] { 0f, 2f, 6f }, new[] { 2f, 2f, 0.5f }));
        File.WriteAllText(Path.Combine(g.Maps, "old.mtl"), "newmtl red\nKd 1 0 0\nnewmtl warm\nKd 1 0.8 0.5\n");
        var output = g.Type("loadmap old", "@wait 1", "@where", "mapinfo");

        // The "spawn_1" object at (3, 0.5, 4) puts the player at X -3 after mirroring.
        Assert.Contains("[Host] player at (-3.00, 0.00, 4.00), level 'map_old'", output);
        Assert.Contains("Map 'old' (.obj): 5 objects - 2 solid, 1 handholds, 0 other, 1 with ledges, 1 lights, 1 triggers", output);
        // Old-style names such as spawn_1, checkpoint_3 and light_0.6 are all understood, so no
        // unknown tags are reported.
        Assert.DoesNotContain("Unknown tags", output);
        // The checkpoint is the start: it ran its 'giveitem rebar 3' on entering the map.
        Assert.Contains("[Header] +3 rebars", output);
    }

    [Fact]
    public void MapspawnAndF9GoBackToTheSpawn()
    {
        var g = new GameRun();
        g.Map("tower", Floor, Spawn);
        var output = g.Type("mapspawn", "@key F9", "loadmap tower", "@wait 1", "@goto 5 0 5", "mapspawn", "@where",
            "@goto 5 0 5", "@key F9", "@where");

        // Both mapspawn and F9 refuse before any map is loaded, and after loading each one returns
        // the player to the spawn, giving two messages of each kind.
        Assert.Equal(2, Count(output, "[MapLoader] Not in a custom map."));
        Assert.Equal(2, Count(output, AtSpawn));
    }

    [Fact]
    public void MapinfoShowsTheLastMapsCountsAndUnknownTags()
    {
        var g = new GameRun();
        g.Map("info", Floor,
            new Node("handhold", At: new[] { 0f, 2f, 5f }, Size: new[] { 2f, 2f, 1f }),
            new Node("wall", At: new[] { 5f, 2f, 0f }, Size: new[] { 1f, 4f, 4f }, Children: new[] { new Node("deco; frobnicate 3") }),
            new Node("light 5", At: new[] { 0f, 6f, 0f }));
        var output = g.Type("mapinfo", "loadmap info", "@wait 1", "mapinfo");

        Assert.Contains("[MapLoader] No map loaded yet.", output);
        Assert.Contains("[MapLoader] 1 unknown tag(s) - type 'mapinfo' to see them.", output);
        // "light 5" has no size, so it counts as a light; the empty child "deco; frobnicate 3"
        // gives "wall" its tags, and "frobnicate 3" is reported as unknown while "deco" is not.
        Assert.Contains("[MapLoader] Map 'info' (.gltf): 4 objects - 1 solid, 1 handholds, 1 other, 1 with ledges, 1 lights, 0 triggers;", output);
        Assert.Contains("Unknown tags (ignored): 'frobnicate 3' on 'wall'", output);
    }
}
