/*
 * These tests drive a game run by typing console commands, then check the printed shader-global
 * lines, the report text and the files written under the game folders. Dev builds a run whose
 * config file switches the Dev section's DevTools setting on or off, and it adds a plain map made
 * of a floor and a spawn. Rebar runs the rebar-course session once through a Lazy, and two tests
 * read its output and maps folder. Fx and Numbers pull values out of the output. The last theory
 * fills the static BoomLog.Attempts list directly, so it clears the list first.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using WKMapLoader;
using Xunit;

namespace WKMapLoader.Tests;

/// <summary>Fog and ambient, dumptextures and the developer tools, run through the game program.</summary>
public class DevTests
{
    static readonly Node Floor = new("Floor", At: new[] { 0f, -0.5f, 0f }, Size: new[] { 20f, 1f, 20f });
    static readonly Node Spawn = new("spawn", At: new[] { 0f, 0f, -9f });

    static GameRun Dev(bool on = true)
    {
        var g = new GameRun();
        // File.WriteAllText creates no folders, so the config folder must exist before the write.
        Directory.CreateDirectory(g.Config);
        // A bool is formatted as True or False, so the file reads "[Dev]" then "DevTools = True"
        // (or False).
        File.WriteAllText(Path.Combine(g.Config, "rentenex.wkmaploader.cfg"), $"[Dev]\nDevTools = {on}\n");
        g.Map("plain", Floor, Spawn);
        return g;
    }

    // The shader globals printed by each '@fx', in order.
    static string[] Fx(string output) => output.Split('\n').Where(l => l.StartsWith("[Host] _FOG")).Select(l => l.Trim()).ToArray();

    /// <summary>
    /// The pattern takes an optional minus sign and fraction, parsed with the invariant culture.
    /// For example, "Walls 6.0, 9.0 m" gives [6, 9], but any digits inside labels are picked up
    /// too.
    /// </summary>
    static float[] Numbers(string text) => Regex.Matches(text, @"-?\d+(\.\d+)?").Select(m => float.Parse(m.Value, CultureInfo.InvariantCulture)).ToArray();

    [Fact]
    public void FogAndAmbientScaleTheGamesGlobalsInsideAMap()
    {
        var g = new GameRun();
        // The floor's name carries the map settings fog 0.8 and ambient 0.2.
        g.Map("foggy", Floor with { Name = "solid; fog 0.8; ambient 0.2" }, Spawn);
        var output = g.Type("@fx", "loadmap foggy", "@wait 1", "@fx", "mapfog",
            "mapfog 0.5", "@fx", "mapambient 0.3", "@fx", "mapambient 0.3 bright", "@fx", "mapambient 0", "@fx", "mapambient");
        var fx = Fx(output);
        // The game's own: fog multiplier 2, light offset 0.1, world brightness 1.
        Assert.Equal("[Host] _FOG (0.30, 0.32, 0.35, 2.00) _FOGMULT 2 _LIGHTOFFSET 0.1 _WORLDBRIGHT 1", fx[0]);
        // Inside the map, the fog multiplier is 2 × 0.8 = 1.6, and the ambient 0.2 is added to the
        // 0.1 offset to give 0.3.
        Assert.Equal("[Host] _FOG (0.30, 0.32, 0.35, 1.60) _FOGMULT 1.6 _LIGHTOFFSET 0.3 _WORLDBRIGHT 1", fx[1]);
        Assert.Contains("Map fog = 0.8x the game's fog", output);
        // mapfog 0.5 gives 2 × 0.5 = 1, while the map's ambient offset stays.
        Assert.Contains("_FOGMULT 1 _LIGHTOFFSET 0.3", fx[2]);
        // mapambient 0.3 gives 0.1 + 0.3 = 0.4.
        Assert.Contains("_LIGHTOFFSET 0.4 _WORLDBRIGHT 1", fx[3]);
        // The bright form puts the offset back to 0.1 and raises world brightness to 1 + 0.3.
        Assert.Contains("_LIGHTOFFSET 0.1 _WORLDBRIGHT 1.3", fx[4]);
        Assert.Contains("_LIGHTOFFSET 0.1 _WORLDBRIGHT 1", fx[5]);
        Assert.Contains("Map ambient off.", output);
    }

    [Fact]
    public void FullBrightKeepsTheAmbientOutAndFogOffIsNotScaled()
    {
        var g = new GameRun();
        g.Map("plain", Floor, Spawn);
        // Fullbright is set before both mapambient forms, and fog is turned off before mapfog 3.
        var fx = Fx(g.Type("loadmap plain", "@wait 1", "@fxdata fullbright on", "mapambient 0.3 bright", "@fx",
            "mapambient 0.3", "@fx", "@fxdata fog off", "mapfog 3", "@fx"));
        Assert.Contains("_LIGHTOFFSET 0.1 _WORLDBRIGHT 1", fx[0]);
        Assert.Contains("_LIGHTOFFSET 0.1 _WORLDBRIGHT 1", fx[1]);
        // The trailing space stops a value such as "0.6" from passing, so the multiplier must be
        // exactly 0 and not scaled by 3.
        Assert.Contains("_FOGMULT 0 ", fx[2]);
    }

    [Fact]
    public void DumpTexturesWritesAReadablePngPerGameMaterialAndACatalog()
    {
        var g = new GameRun();
        var output = g.Type("dumptextures");
        var dir = Path.Combine(g.Folder, "BepInEx", "plugins", "texture_dump");
        Assert.Contains("Saved 3 textures + _catalog.txt to " + dir, output);
        foreach (var (name, w, h) in new[] { ("Concrete", 8, 8), ("Metal_Plate", 32, 16), ("Rock_Wall", 16, 16) })
        {
            var png = File.ReadAllBytes(Path.Combine(dir, name + ".png"));
            // These four bytes are the PNG file signature's start: 137, then the letters P, N and
            // G.
            Assert.Equal(new byte[] { 137, 80, 78, 71 }, png[..4]);
            // The width and height are big-endian 32-bit values at bytes 16–19 and 20–23. They sit
            // in the IHDR chunk, after the 8-byte signature and the chunk's 4-byte length and
            // 4-byte type.
            Assert.Equal((w, h), (png[16] << 24 | png[17] << 16 | png[18] << 8 | png[19], png[20] << 24 | png[21] << 16 | png[22] << 8 | png[23]));
        }
        var catalog = File.ReadAllLines(Path.Combine(dir, "_catalog.txt"));
        Assert.Contains("Metal_Plate | T_Metal_Plate | 32x16 | Dark Machine/SHDR_Base", catalog);
        // UI and sprite materials, and one without a texture, are left out.
        Assert.Equal(4, catalog.Length);
        // Three PNGs and the catalog make four files, so any extra dump file fails here.
        Assert.Equal(4, Directory.GetFiles(dir).Length);
    }

    [Fact]
    public void WinseqFliesOnlyInsideAMapAndStops()
    {
        var g = Dev();
        // The first winseq comes before loadmap and must be refused.
        var output = g.Type("winseq", "loadmap plain", "@wait 1", "winseq 8", "@sprint 1", "winseq stop", "@where");
        Assert.Contains("winseq only works inside a custom map.", output);
        Assert.Contains("[Header] CONGRADULATIONS!", output);
        // Sprint 1.6 x 5 is 35 m/s in flight, 8 times over: 280 m in a second.
        Assert.Contains("[Host] sprinted to (0.00, 0.00, -289.00)", output);
        // After winseq stop, @where finds the player back at the spawn in the custom map.
        Assert.Contains("[Host] player at (0.00, 0.00, -9.00), level 'map_plain'", output);
    }

    [Fact]
    public void JumpstatsPrintsEachJump()
    {
        // Stats are on for the first jump and off for the second, so exactly one Jump line may
        // appear.
        var output = Dev().Type("jumpstats", "@goto 0 0 -9", "@sprint 1 jump", "jumpstats", "@goto 0 0 -9", "@sprint 1 jump");
        Assert.Contains("Jump stats ON", output);
        Assert.Matches(@"Jump: 6\.\d m far, 1\.1 m high, 0\.9\d s, landed", output);
        Assert.Contains("Jump stats OFF.", output);
        Assert.Single(Regex.Matches(output, @"\[MapLoader\] Jump: "));
    }

    /// <summary>
    /// Both rebar tests share this one run. The first rebarcourse has no run to measure yet, the
    /// 1.5 sprint jump supplies one, and the second rebarcourse writes and loads the course.
    /// </summary>
    static readonly Lazy<(string output, string maps)> Rebar = new(() =>
    {
        var g = Dev();
        return (g.Type("rebarcourse", "@goto 0 0 -9", "@sprint 1.5 jump", "rebarcourse", "@wait 1", "@where"), g.Maps);
    });

    [Fact]
    public void RebarcourseWaitsForARunThenWritesAndLoadsTheCourse()
    {
        var (output, maps) = Rebar.Value;
        Assert.Contains("No running speed measured yet", output);
        Assert.Contains("Calibrated to your real sprint jump (6.4 m)", output);
        foreach (var file in new[] { "rebar_course.obj", "rebar_course.mtl", "rebar_course_note.txt", "rebar_course_report.txt" })
            Assert.True(File.Exists(Path.Combine(maps, file)), file);
        Assert.Contains("Map 'rebar_course' ready.", output);
        Assert.Contains("level 'map_rebar_course'", output);
    }

    [Fact]
    public void EachRebarGapIsOutOfReachWithKRebarsAndReachableWithOneMore()
    {
        var report = File.ReadAllText(Path.Combine(Rebar.Value.maps, "rebar_course_report.txt"));
        // Report rows start with a single digit and " | ". Each row is parsed with Numbers, so
        // element 0 is that count, and elements 1 and 2 are the values this test calls max and
        // min.
        var rows = report.Split('\n').Where(l => Regex.IsMatch(l, @"^\d \| ")).Select(Numbers).ToArray();
        var gaps = Numbers(report.Split("gaps (edge to edge):")[1].Split('\n')[0]);
        // Gap k is checked against rows k and k+1, giving one gap fewer than the rows minus one.
        Assert.Equal(rows.Length - 2, gaps.Length);
        for (int k = 0; k < gaps.Length; k++)
        {
            float max = rows[k][1], nextMax = rows[k + 1][1], nextMin = rows[k + 1][2];
            Assert.True(gaps[k] > max, $"gap {k + 1} within reach of {k} rebars");
            // If the next count's min clears max by more than 0.75, the gap must lie between max +
            // 0.75 and that min. Otherwise it must be the midpoint of the two maxima, to within
            // 0.1. For example, max 6.4, nextMax 7.0 and nextMin 6.9 fall in the second case,
            // giving a gap of about 6.7.
            if (nextMin > max + 0.75f) Assert.InRange(gaps[k], max + 0.75f, nextMin);
            else
            {
                Assert.Equal((max + nextMax) / 2, gaps[k], 0.1f);
                Assert.Contains($"gap {k + 1}: {k + 1} rebars barely beat {k}", report);
            }
        }
    }

    [Fact]
    public void BlastsAreLoggedAndSizeTheBoomCourse()
    {
        var g = Dev();
        // Four blasts are near the player, two of them after @jump. The blast at x 30 is far away
        // and must not be logged.
        var output = g.Type("@boom 0 -0.5 0", "@wait 2", "@goto 0 0 0", "@boom 0 -1 0", "@wait 2",
            "@goto 0 0 0", "@jump", "@boom 0 0 0", "@wait 2", "@goto 0 0 0", "@jump", "@boom 0 -0.5 0", "@wait 2",
            "@boom 30 0 0", "@wait 2", "boomreport", "boomcourse", "@wait 1", "@where",
            "boomcourse test", "@wait 1", "boomclear", "boomcourse", "@wait 1");
        Assert.Contains("Boom #1 (ground): blast 0.5 m away, push 0° from straight up -> 2.7 m up", output);
        Assert.Contains("Boom #4 (mid-air)", output);
        Assert.DoesNotContain("Boom #5", output);
        // The CSV must hold five lines for the four logged attempts.
        Assert.Equal(5, File.ReadAllLines(Path.Combine(g.Maps, "boom_log.csv")).Length);
        Assert.Contains("Boom report (4 attempts, also in boom_log.csv):", output);
        // Wall n needs n+1 blasts: one from the ground, the rest in the air.
        var sizing = Regex.Match(output, @"reached ([\d.]+) m \(ground\) / ([\d.]+) m \(mid-air\)\. Walls ([^m]+) m");
        Assert.True(sizing.Success, output);
        float ground = float.Parse(sizing.Groups[1].Value, CultureInfo.InvariantCulture), air = float.Parse(sizing.Groups[2].Value, CultureInfo.InvariantCulture);
        var walls = Numbers(sizing.Groups[3].Value);
        Assert.Equal(5, walls.Length);
        // For example, 2.7 m from the ground and 3 m mid-air give walls near 5.7, 8.7, 11.7, 14.7
        // and 17.7, each within 0.3.
        for (int n = 0; n < 5; n++) Assert.Equal(ground + (n + 1) * air, walls[n], 0.3f);
        Assert.Contains("level 'map_boom_course'", output);
        Assert.Contains("Boom course rebuilt - test walls (boomcourse test).", output);
        Assert.Contains("Boom log cleared (boom_log.csv kept).", output);
        // After boomclear there are no attempts, so the default 3.0 m per bar gives walls from 6.0
        // to 18.0 in steps of 3.0.
        Assert.Contains("Boom course rebuilt - default 3.0 m per boom-bar (no attempts logged). Walls 6.0, 9.0, 12.0, 15.0, 18.0 m", output);
        Assert.Contains("default 3.0 m per boom-bar", File.ReadAllText(Path.Combine(g.Maps, "boom_course_report.txt")));
    }

    [Fact]
    public void MapmatListsSetsReplaysAndResetsByValueType()
    {
        // mapmat is refused before loadmap, then it lists the defaults. The _Shimmer value abc
        // must make mapmat fail. F8 reloads the map with the overrides, and reset followed by F8
        // reloads it without them.
        var output = Dev().Type("mapmat", "loadmap plain", "@wait 1", "mapmat", "mapmat _Color 0.5", "mapmat _Smoothness 0.8",
            "mapmat _MainTex white", "mapmat _NoiseTex other", "mapmat _Shimmer abc", "@key F8", "@wait 1", "mapmat", "mapmat reset",
            "@key F8", "@wait 1", "mapmat");
        Assert.Contains("Load a custom map first.", output);
        Assert.Contains("_MainTex (Texture) = WKMap_BlockoutTex", output);
        Assert.Contains("_Smoothness (Float) = 0.2", output);
        Assert.Contains("_Color = 0.5 on 1 map materials.", output);
        Assert.Contains("mapmat failed: ", output);
        var cleared = output.LastIndexOf("Material overrides cleared - F8 to reload.");
        // This is the text between the last "ready" line before the clear message and that
        // message, which is the listing after the first F8 reload.
        var reloaded = output.Substring(0, cleared).Substring(output.LastIndexOf("Map 'plain' ready.", cleared));
        Assert.Contains("_MainTex (Texture) = UnityWhite", reloaded);
        Assert.Contains("_NoiseTex (Texture) = UnityGrey", reloaded);
        Assert.Contains("_Color (Color) = RGBA(0.500, 0.500, 0.500, 1.000)", reloaded);
        Assert.Contains("_Smoothness (Float) = 0.8", reloaded);
        Assert.Contains("_Shimmer (Float) = 0", reloaded);
        // The last "ready" comes from the reload after mapmat reset, so the defaults must be back.
        var reset = output.Substring(output.LastIndexOf("Map 'plain' ready."));
        Assert.Contains("_Smoothness (Float) = 0.2", reset);
        Assert.Contains("_Color (Color) = RGBA(1.000, 1.000, 1.000, 1.000)", reset);
    }

    [Fact]
    public void WithoutDevToolsTheCommandsAreMissingAndBlastsUnlogged()
    {
        var g = Dev(on: false);
        // The @boom is typed before any command, so a missing boom log proves that blasts are not
        // logged without DevTools.
        var output = g.Type("@boom 0 -0.5 0", "@wait 2", "jumpstats", "boomreport", "winseq", "mapmat", "boomcourse", "rebarcourse", "boomclear");
        foreach (var word in new[] { "winseq", "jumpstats", "rebarcourse", "boomcourse", "boomreport", "boomclear", "mapmat" })
            Assert.Contains("Unknown command: " + word, output);
        Assert.DoesNotContain("Boom #", output);
        Assert.False(File.Exists(Path.Combine(g.Maps, "boom_log.csv")));
    }

    // Ground rises, then mid-air rises (a rise of 1 m or less did not work); the heights per bar.
    [Theory]
    [InlineData("1.5 2 3 4 5", "", true, 2f, 2f)]
    [InlineData("3", "2.5 4 0.9 6", true, 4f, 4f)]
    [InlineData("2 6", "3 5 7 9", true, 2f, 5f)]
    [InlineData("3 0.5", "8", false, 0f, 0f)]
    public void PerBarHeightsTakeTheLowQuarterAndShareOneMode(string ground, string air, bool usable, float perGround, float perAir)
    {
        // Attempts is static and earlier tests add blasts to it, so it is emptied first.
        BoomLog.Attempts.Clear();
        // Each case adds its ground rises first, then its mid-air rises.
        foreach (var (rises, midAir) in new[] { (ground, false), (air, true) })
            foreach (var r in Numbers(rises)) BoomLog.Attempts.Add(new BoomLog.Attempt { rise = r, midAir = midAir });
        // The third result is not checked; only the usable flag and the two per-bar heights are.
        Assert.Equal(usable, BoomLog.PerBarHeights(out var g, out var a, out _));
        Assert.Equal((perGround, perAir), (g, a));
    }
}
