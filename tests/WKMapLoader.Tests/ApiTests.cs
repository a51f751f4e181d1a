using System;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace WKMapLoader.Tests;

/// <summary>MapApi as another plug-in uses it: the example plug-in that the game program loads beside the map loader.</summary>
public class ApiTests
{
    static readonly Node Floor = new("solid", At: new[] { 0f, -0.5f, 0f }, Size: new[] { 20f, 1f, 20f });
    static readonly Node Spawn = new("spawn", At: new[] { 0f, 0f, -6f });

    // One run: outside, in a map with the example's tag, preset and action, in another map, and out again.
    static readonly Lazy<string> Run = new(() =>
    {
        var g = new GameRun();
        g.Map("spinners", Floor, Spawn,
            new Node("turnstile 90", At: new[] { 4f, 1f, 0f }, Size: new[] { 2f, 2f, 0.2f }),
            new Node("solid; spin 45", At: new[] { -4f, 1f, 0f }, Size: new[] { 1f, 1f, 1f }),
            new Node("solid; spin fast", At: new[] { 0f, 1f, 4f }, Size: new[] { 1f, 1f, 1f }),
            new Node("start; set cheers 5; cheer Bob Ann; msg 'cheers now {cheers}'"));
        g.Map("other", Floor, Spawn);
        return g.Type("spinners", "loadmap spinners", "@wait 1", "spinners", "mapinfo", "spinners cheer Cid", "@wait 1", "spinners",
            "loadmap other", "@wait 1", "spinners", "@newrun", "@wait 1", "spinners", "@wait 1", "spinners");
    });

    // What each 'spinners' said: inside or not, resets, ticks, and what spins.
    static Match[] Said => Regex.Matches(Run.Value, @"\[MapLoader\] (In|Not in) a custom map: (\d+) resets, (\d+) ticks; spinning: (.*)").ToArray();
    static int Number(int said, int group) => int.Parse(Said[said].Groups[group].Value);

    [Fact]
    public void TaggedAndPresetPartsGetTheHandlersSpin()
    {
        var spinning = Regex.Match(Said[1].Groups[4].Value, @"turnstile 90 at (\d+)°, solid; spin 45 at (\d+)°");
        Assert.True(spinning.Success, Said[1].Value);
        // 90 and 45 degrees a second, for the same frames.
        Assert.InRange(int.Parse(spinning.Groups[1].Value), 90, 120);
        Assert.InRange(int.Parse(spinning.Groups[1].Value) - 2 * int.Parse(spinning.Groups[2].Value), -2, 2);
        Assert.DoesNotContain("Unknown tags", Run.Value);
    }

    [Fact]
    public void TheActionRunsWithItsArgumentsAndSharesTheMapsVariables()
    {
        Assert.Contains("[Header] Go Bob Ann! Cheer 6 in spinners\n[Header] cheers now 6", Run.Value.Replace("\r", ""));
        Assert.Contains("[Header] Go Cid! Cheer 7 in spinners", Run.Value);
    }

    // The command is registered a frame after the console was set up, so it is there by the refresh.
    [Fact]
    public void TheCommandExistsAndTellsInsideFromOutside()
    {
        Assert.Equal(new[] { "Not in", "In", "In", "In", "In", "Not in", "Not in" }, Said.Select(m => m.Groups[1].Value));
        Assert.Equal("Not in a custom map: 0 resets, 0 ticks; spinning: nothing", Said[0].Value.Substring(12).TrimEnd());
    }

    [Fact]
    public void MapResetFollowsEnteringLoadingAndLeavingAndTickEveryFrameInside()
    {
        int[] resets = Enumerable.Range(0, Said.Length).Select(i => Number(i, 2)).ToArray();
        Assert.True(resets[1] > resets[0] && resets[4] > resets[3] && resets[5] > resets[4], string.Join(", ", resets));
        Assert.Equal(resets[5], resets[6]);
        // 'spinners cheer Cid' and '@wait 1' run 5 + 50 + 5 frames in the map; none count outside.
        Assert.Equal(60, Number(3, 3) - Number(2, 3));
        Assert.Equal(Number(5, 3), Number(6, 3));
    }

    [Fact]
    public void AThrowingTagHandlerIsLoggedAndTheBuildGoesOn()
    {
        Assert.Contains("[Error  :WK Map Loader] Tag 'spin fast' on 'solid; spin fast': System.FormatException", Run.Value);
        Assert.Contains("Map 'spinners' ready.", Run.Value);
        Assert.Contains("6 objects - 4 solid", Run.Value);
    }

    [Fact]
    public void RegisteringAWordAgainReplacesItWhateverItsCase()
    {
        string ran = null;
        MapApi.RegisterAction("ApiTwice", _ => ran = "first");
        MapApi.RegisterAction("APITWICE", args => ran = string.Join(" ", args));
        Actions.Run("apiTwice 1 2", null);
        Assert.Equal("1 2", ran);
        MapApi.RegisterPreset("ApiBox", _ => "deco");
        MapApi.RegisterPreset("apibox", args => "solid; apiTwice " + args[0]);
        Assert.Equal(new[] { "solid", "apiTwice 3" }, Tags.Split("APIBOX 3"));
    }
}
