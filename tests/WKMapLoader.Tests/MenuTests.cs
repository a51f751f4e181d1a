using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace WKMapLoader.Tests;

public class MenuTests
{
    static readonly Node[] Floor = { new Node("solid", At: new[] { 0f, -0.5f, 0f }, Size: new[] { 10f, 1f, 10f }), new Node("spawn", At: new[] { 0f, 0f, 2f }) };

    static void Png(string path, int width, int height) => File.WriteAllBytes(path, new Texture2D(width, height).EncodeToPNG());

    [Fact]
    public void CustomTabListsTheMapsAndPlayingACardBuildsItsMap()
    {
        var g = new GameRun();
        g.Map("cave", Floor);
        g.Map("beta_run", Floor);
        g.Map("zed", Floor);
        File.WriteAllText(Path.Combine(g.Maps, "cave.txt"), "title: Cave Run\r\nClimb.\nHold on.");
        File.WriteAllText(Path.Combine(g.Maps, "zed.txt"), "Not yet.\n hidden \n");
        Png(Path.Combine(g.Maps, "cave.png"), 4, 2);
        Png(Path.Combine(g.Maps, "cave_bg.png"), 8, 6);

        // The second opening builds a new menu: one CUSTOM tab again, and its cards are the ones that play.
        var output = g.Type("@menu", "@menu", "@tab CUSTOM", "@card cave", "@wait 1", "@where", "@modetext");

        Assert.Equal(2, Regex.Matches(output, @"\[Host\] Play menu tabs: CAMPAIGN \(x 0\), EVENTS \(x 200\), CUSTOM \(x 400\)\n").Count);
        Assert.Contains("[Host] page 'CUSTOM': 2 card(s)\n"
            + "[Host] Card beta_run: capsule 'BETA RUN', intro 'Beta Run', about 'Custom map: Beta Run.\\nBuilt in a 3D tool", output);
        Assert.Contains("[Host] Card cave: capsule 'CAVE RUN', intro 'Cave Run', about 'Climb.\\nHold on.', art 4x2, backdrop 8x6", output);
        Assert.DoesNotContain("zed", output);
        Assert.Contains("[Host] player at (0.00, 0.00, 2.00), level 'map_cave'", output);
        Assert.Contains("[Host] mode text: Cave Run\n", output);
    }

    [Fact]
    public void LevelListNamingAMapGetsItBuiltOrAPlaceholderBeforeThereIsAPlayer()
    {
        var g = new GameRun();
        g.Map("cave", Floor);
        g.Map("pit", Floor);

        // The Play menu sits on the main menu, where no player exists.
        var output = g.Type("@levels map_cave", "@menu", "@levels map_pit map_nope M1_Silos");

        Assert.Contains("Built 'map_cave' from", output);
        Assert.Contains("[Host] level map_cave: holder 'map_cave' with level 'map_cave'", output);
        Assert.Contains("[Host] level map_pit: holder 'map_pit' without a level", output);
        Assert.DoesNotContain("from " + Path.Combine(g.Maps, "pit.gltf"), output);
        Assert.Contains("[Host] level map_nope: none", output);
        Assert.Contains("[Host] level M1_Silos: holder 'M1_Silos' with level 'M1_Silos'", output);
    }

    [Fact]
    public void WithNoMapsTheTabShowsAnEmptyPage()
    {
        var output = new GameRun().Type("@menu", "@tab CUSTOM");

        Assert.Contains("CUSTOM tab added with 0 map card(s)", output);
        Assert.Contains("[Host] page 'CUSTOM': 0 card(s)", output);
    }

    [Fact]
    public void TheGamesOwnCustomTabIsShownAndFilled()
    {
        var g = new GameRun();
        g.Map("cave", Floor);

        var output = g.Type("@menu custom", "@tab CUSTOM", "@card cave", "@wait 1", "@where", "@menu custom empty", "@tab CUSTOM");

        Assert.Contains("[Host] Play menu tabs: CAMPAIGN (x 0), EVENTS (x 200), CUSTOM (x 400)\n", output);
        Assert.Contains("level 'map_cave'", output);
        // A page with no card of its own borrows one and keeps its heading.
        Assert.Equal(2, Regex.Matches(output, @"\[Host\] page 'Custom': 1 card\(s\)\n\[Host\] Card cave: capsule 'CAVE'").Count);
    }

    [Theory]
    [InlineData("title:  \nThe page.", "capsule 'MY MAP', intro 'My Map', about 'The page.'")]
    [InlineData("title: Solo", "capsule 'SOLO', intro 'Solo', about ''")]
    [InlineData("loader: glow\nJust words.\n", "capsule 'MY MAP', intro 'My Map', about 'Just words.'")]
    public void TheTextFileGivesTitleAndAboutPage(string text, string card)
    {
        var g = new GameRun();
        g.Map("my_map", Floor);
        File.WriteAllText(Path.Combine(g.Maps, "my_map.txt"), text);

        Assert.Contains("[Host] Card my_map: " + card + ", art none", g.Type("@menu", "@tab CUSTOM"));
    }
}
