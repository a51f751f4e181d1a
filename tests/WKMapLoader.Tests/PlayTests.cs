using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Xunit;

namespace WKMapLoader.Tests;

/// <summary>Playing a map: its parts, triggers, actions, the session and presets.</summary>
public class PlayTests
{
    // Every map stands on a 20 x 20 floor with its top at y = 0; the spawn is at z = -6.
    static readonly Node Floor = new("Floor", new[] { 0f, -0.5f, 0f }, new[] { 20f, 1f, 20f }, new[] { new Node("solid") });
    static readonly Node Spawn = new("spawn", new[] { 0f, 0f, -6f });

    // A box whose tags sit on a child empty; glTF's x is mirrored, so it stands at -x in the game.
    static Node Part(string name, float x, float y, float z, string tags, float w = 0.5f, float h = 0.5f, float d = 0.2f)
        => new(name, new[] { x, y, z }, new[] { w, h, d }, new[] { new Node(tags) });
    static Node Button(string name, string tags) => Part(name, 0, 1, 5, "button; " + tags);
    static Node Pad(string name, float x, float z, string tags) => Part(name, x, 0.05f, z, "pad; " + tags, 2, 0.1f, 2);
    static Node Zone(string name, float x, float z, string tags) => Part(name, x, 1, z, "zone; " + tags, 2, 2, 2);

    // Map 'm' (the floor, the spawn and the parts) loaded, then the lines typed.
    static string Play(Node[] parts, params string[] lines)
    {
        var g = new GameRun();
        g.Map("m", parts.Concat(new[] { Floor, Spawn }).ToArray());
        return g.Type(new[] { "loadmap m", "@wait 1" }.Concat(lines).ToArray());
    }

    // Each part is found after the one before it.
    static void InOrder(string output, params string[] parts)
    {
        int at = 0;
        foreach (var part in parts)
        {
            int i = output.IndexOf(part, at, StringComparison.Ordinal);
            Assert.True(i >= 0, $"'{part}' missing after position {at} in:\n{output}");
            at = i + part.Length;
        }
    }

    static int Count(string output, string part) => Regex.Matches(output, Regex.Escape(part)).Count;

    const string Grip = "layer Interactable No Collide With Anything";

    [Fact]
    public void PartsBuildAsTheirTagsSay()
    {
        var g = new GameRun();
        var path = g.Map("m", Floor, Spawn,
            Part("Grip", 0, 2, 5, "handhold"), Part("Ghost", 2, 2, 5, "handhold; pass"), Part("Plant", 4, 0.5f, 0, "deco"),
            Part("Glass", 6, 0.5f, 0, "invisible"), Part("Barrier", 8, 1, 0, "enemywall"), Part("Slick", -4, 0.5f, 0, "smooth"),
            new Node("Red", new[] { -6f, 0.5f, 0f }, new[] { 1f, 1f, 1f }, Material: "RedPaint"),
            new Node("Stone", new[] { -8f, 0.5f, 0f }, new[] { 1f, 1f, 1f }, Material: "wk_Concrete"),
            Part("Lamp", 0, 4, 0, "lamp 8 #ff0000"),
            new Node("Bulb", new[] { 0f, 6f, 0f }, Children: new[] { new Node("Light", LightColor: new[] { 0f, 0f, 1f }, LightRange: 5f) }));
        // The map writer names materials only: RedPaint gets its glTF base colour here.
        File.WriteAllText(path, File.ReadAllText(path).Replace("{\"name\":\"RedPaint\"}",
            "{\"name\":\"RedPaint\",\"pbrMetallicRoughness\":{\"baseColorFactor\":[1,0,0,1]}}"));
        var output = g.Type("loadmap m", "@wait 1", "mapinfo", "@parts");

        Assert.Contains("12 objects - 4 solid, 2 handholds, 4 other, 3 with ledges, 2 lights", output);
        Assert.Contains("Floor: layer Default; renderer [WKMap_Blockout]; MeshCollider\n", output);
        Assert.Contains($"grip: {Grip}; renderer [WKMap_Blockout]; MeshCollider; CL_Handhold; ObjectTagger\n[Host]       solid_core: layer Default; MeshCollider", output);
        Assert.Contains($"grip: {Grip}; renderer [WKMap_Blockout]; MeshCollider (trigger); MapPass; CL_Handhold", output);
        Assert.Equal(3, Count(output, $"grip: {Grip}; MeshCollider; CL_Handhold"));
        Assert.Contains("Plant: layer Default; renderer [WKMap_Blockout]\n", output);
        Assert.Contains("Glass: layer Default; MeshCollider\n", output);
        Assert.Contains("Barrier: layer Ignore Raycast; MeshCollider\n", output);
        Assert.Contains("Slick: layer Default; renderer [WKMap_Blockout]; MeshCollider\n", output);
        Assert.Contains("Red: layer Default; renderer [WKMap_Tint_FF0000]; MeshCollider", output);
        Assert.Contains("Stone: layer Default; renderer [Concrete]; MeshCollider", output);
        Assert.Contains("maplight_Lamp: layer Default; CL_Lamp; light #FF0000 range 8", output);
        Assert.Contains("Lamp: layer Default; renderer [WKMap_Blockout]\n", output);
        Assert.Contains("maplight_Bulb: layer Default; CL_Lamp; light #0000FF range 5", output);
    }

    [Fact]
    public void NotesSettingsLabelsSignsAndTitlesShow()
    {
        var g = new GameRun();
        g.Map("m", Floor, Spawn, new Node("note hello", new[] { 3f, 0.2f, 3f }), new Node("godmode; ambient 0.3", new[] { 0f, 1f, -9f }),
            Part("Door", -3, 1, 5, "name 'Old Door'; description 'It is locked'", 1, 2, 0.2f),
            Part("Board", 3, 1, -5, "sign 'SCRUB WALL'", 2, 1, 0.1f), Part("Tower", -3, 1, -8, "title 'The Top'", 1, 2, 1));
        File.WriteAllText(Path.Combine(g.Maps, "m_hello.txt"), "A note for you");
        var output = g.Type("loadmap m", "@wait 1", "@world", "@player", "mapambient",
            "@aim 3 1 5", "@texts", "@goto 3 0 0", "@aim 3 1 5", "@texts", "@aim 3 1 -20", "@texts");

        Assert.Contains("[Host] item 'Item_Note' at (-3.00, 0.20, 3.00); text:A note for you", output);
        Assert.Contains("godmode on", output);
        Assert.Contains("Map ambient = +0.3 (light offset).", output);
        Assert.Contains("text 'sign_text' on 'Board' at (-3.00, 1.00, -4.93): SCRUB WALL", output);
        Assert.Contains("text 'sign_text' on 'Board' at (-3.00, 1.00, -5.07): SCRUB WALL", output);
        Assert.Contains("text 'title_text' on 'Tower' at (3.00, 1.00, -8.00): The Top", output);
        // The label shows only when aimed at from within reach (8 m).
        Assert.Equal(1, Count(output, "text 'map_label' at (3.00, 2.25, 5.00): <b>Old Door</b> | <size=55%>It is locked</size>"));
        InOrder(output, "camera at (3.00, 1.60, 0.00)", "text 'map_label'", "camera at (3.00, 1.60, 0.00)");
    }

    [Fact]
    public void TriggersRunTheirActions()
    {
        var output = Play(new[]
        {
            Button("Btn", "msg Pressed"), Pad("Pad", 5, 0, "msg 'On the pad'"), Zone("Zone", -5, 0, "msg 'In the zone'"),
            new Node("start; msg Started", new[] { 0f, 0f, -8f }),
        }, "@press Btn", "@goto -5 0 0", "@wait 0.2", "@goto 5 0 0", "@wait 0.2");
        InOrder(output, "[Header] Started", "pressed 'Btn'", "[Header] Pressed", "[Header] On the pad", "[Header] In the zone");
    }

    [Fact]
    public void PadsAndZonesFireOncePerVisitWithinTheirBounds()
    {
        var output = Play(new[] { Pad("Pad", 5, 0, "add p; msg 'pad {p}'"), Zone("Zone", -5, 0, "add z; msg 'zone {z}'") },
            "@goto -6.2 0 0", "@goto 6.2 0 0", "@goto -6 0 0", "@wait 1", "@goto 6 0 0", "@wait 1",
            "@goto 0 0 0", "@goto -5 0 0", "@goto 5 0 0");
        InOrder(output, "[Header] pad 1", "[Header] zone 1", "[Header] pad 2", "[Header] zone 2");
        Assert.Equal(4, Count(output, "[Header]"));
    }

    [Fact]
    public void ItemActionsFillAndEmptyTheInventory()
    {
        var output = Play(new[]
        {
            Button("Keep", "keepitem rebar 2"), Button("Give", "giveitem food 2; clear; giveitem flaregun"),
            Button("Take", "takeitem rebar"), Button("Old", "give rebar_explosive 3; bind pitons"),
        }, "@press Keep", "@inventory", "@press Give", "@inventory", "@press Take", "@inventory", "@press Old", "@inventory");
        InOrder(output, "[Header] rebars - kept", "inventory: Item_Rebar x2",
            "[Header] +2 foods", "[Header] +1 flaregun", "inventory: Item_Rebar x2, Item_Food x2, Item_Flaregun",
            "inventory: Item_Food x2, Item_Flaregun",
            "[Header] +3 boom-bars", "[Header] pitons - kept", "inventory: Item_Food x2, Item_Flaregun, Item_Rebar_Explosive x3, Item_Pitons");
    }

    [Fact]
    public void PlayerActionsMoveAndKill()
    {
        var output = Play(new[]
        {
            Part("High", 8, 4.5f, 8, "solid", 2, 1, 2), new Node("point top", new[] { 8f, 5f, 8f }), Pad("Check", 5, 0, "checkpoint"),
            Button("ToTop", "teleport top"), Button("ToSpawn", "teleport spawn"), Button("ToCheck", "teleport"),
            Button("Reset", "reset"), Button("Kill", "kill"), Button("Up", "launch 5"),
        }, "@press ToTop", "@wait 1", "@where", "@press ToSpawn", "@where", "@goto -5 0 0", "@wait 0.2",
           "@goto 0 0 -6", "@press ToCheck", "@wait 1", "@where", "@goto 0 0 -6", "@press Reset", "@wait 1", "@where",
           "@press Kill", "@goto 0 0 -6", "@press Up", "@wait 0.8", "@where");
        InOrder(output, "player at (-8.00, 5.00, 8.00)", "player at (0.00, 0.00, -6.00)", "[Header] Checkpoint",
            "player at (-5.00, 0.10, 0.00)", "Fell off - back to your checkpoint.", "player at (-5.00, 0.10, 0.00)",
            "[Game] The player died.", "pressed 'Up'");
        var y = float.Parse(Regex.Match(output.Substring(output.LastIndexOf("pressed 'Up'")), @"player at \(0\.00, ([\d.]+), -6\.00\)").Groups[1].Value, CultureInfo.InvariantCulture);
        Assert.InRange(y, 4f, 5.2f);
    }

    [Fact]
    public void VarsAndTheTimerShowInMessages()
    {
        var output = Play(new[]
        {
            Button("Vars", "set name Ann Lee; add coins 2; add coins; msg 'Hi {name}, {coins} coins, {falls} falls on {map}, {nothing}'"),
            Button("Go", "timer start"), Button("Stop", "timer stop"), Button("Show", "msg '{timer} best {best}'"),
        }, "@press Show", "@press Vars", "@press Go", "@wait 1", "@press Stop", "@press Go", "@wait 2", "@press Stop", "@press Show");
        InOrder(output, "[Header] 0:00.00 best -", "[Header] Hi Ann Lee, 3 coins, 0 falls on m, 0");
        Assert.Matches(@"\[Header\] 0:01\.\d\d  NEW BEST!\n(.|\n)*\[Header\] 0:02\.\d\d\n(.|\n)*\[Header\] 0:02\.\d\d best 0:01\.\d\d", output);
    }

    [Fact]
    public void PerksBindingsTrinketsAndEffectsReachThePlayer()
    {
        var output = Play(new[]
        {
            Button("Perk", "giveperk lookout 1; applybinding heavy; givetrinket climber"),
            Button("Fx", "giveeffect refill; giveeffect temp_jump 2; giveeffect sticky_hands 5; giveeffect jump_boost; giveeffect slow_fall 4"),
        }, "@press Perk", "@inventory", "@wait 1", "@inventory", "@press Fx", "@player", "@inventory");
        InOrder(output, "[Header] +Climber's Kit", "inventory: Item_Pitons",
            "perks: Perk_Lookout (Lookout), Perk_Binding_Heavy (Heavy Burden), Perk_Featherfall (Featherfall)",
            "perks: Perk_Binding_Heavy (Heavy Burden), Perk_Featherfall (Featherfall)", "extra jumps 2, grip 999/999",
            "buffs: wkmap_grabAnything [grabAnything 1] losing 0.2/s, wkmap_addJumpBoost [addJumpBoost 0.5], wkmap_slow_fall [slow_fall 1] losing 0.25/s");
    }

    [Fact]
    public void WorldActionsPlaceThingsAndLoadMaps()
    {
        var g = new GameRun();
        g.Map("other", Floor, Spawn);
        g.Map("m", Floor, Spawn, Pad("Crates", -5, -3, "placeentity crate"), Zone("Vend", -5, 3, "placeprefab vending"),
            Button("Bad", "giveitem; teleport nowhere; msg 'still runs'"), Part("Next", 1, 1, 5, "button; map other"));
        var output = g.Type("loadmap m", "@wait 1", "@goto 5 0 -3", "@wait 0.2", "@goto 5 0 3", "@wait 0.2", "@world",
            "@press Bad", "@press Next", "@wait 1", "@where");
        Assert.Contains("GameEntity 'Prop_Crate(Clone)' at (5.00, 0.97, -3.00), its bottom at y 0.47, in 'map_m(Clone)', up (0.00, 1.00, 0.00)", output);
        Assert.Matches(@"ENV_VendingMachine 'prop_vendingmachine_1' at \(5\.00, [\d.]+, 3\.00\), its bottom at y 0, in 'map_m\(Clone\)'", output);
        InOrder(output, "Action 'giveitem' failed", "No 'point nowhere' in this map.", "[Header] still runs",
            "Loading map 'other'", "level 'map_other'");
    }

    [Fact]
    public void FallingReturnsToTheStartOrTheCheckpointAndLeavingResets()
    {
        var output = Play(new[]
        {
            new Node("start; msg 'Start {falls}'", new[] { 0f, 0f, -8f }), new Node("godmode", new[] { 0f, 0f, -9f }),
            Pad("Check", 5, 0, "checkpoint"), Button("Perk", "giveperk lookout; giveeffect jump_boost"),
        }, "@goto 15 0 0", "@wait 3", "@where", "@goto -5 0 0", "@wait 0.2", "@goto -15 0 0", "@wait 3", "@where",
           "@press Perk", "@newrun", "@wait 1", "@where", "@player", "@inventory");
        InOrder(output, "[Header] Start 0", "[Header] Start 1", "Fell off - back to the start.", "player at (0.00, 0.00, -6.00)",
            "[Header] Checkpoint", "Fell off - back to your checkpoint.", "player at (-5.00, 0.10, 0.00)",
            "level 'M1_Silos'", "godmode off", "perks: none", "buffs: none");
        Assert.Equal(2, Count(output, "[Header] Start"));
    }

    [Fact]
    public void WinningFliesFiresFireworksThenShowsTheWinScreen()
    {
        var output = Play(new[] { Button("Win", "win") }, "@press Win", "@player", "@wait 2", "@world", "@wait 7", "@player", "@wait 1.5", "@player");
        InOrder(output, "[Header] CONGRADULATIONS!", "YOU WIN! Noclip + 5x speed",
            "noclip on, speeds 5 walk 8 sprint 2.5 crouch 4 swim", "projectiles in flight", "noclip on",
            "[Game] Win screen: the run is won.", "noclip off, speeds 1 walk 1.6 sprint 0.5 crouch 0.8 swim");
    }

    [Fact]
    public void PresetsAreEditedInTheConsoleAndAMapsOwnFileWins()
    {
        var g = new GameRun();
        g.Map("m", Floor, Spawn, Part("Btn", 0, 1, 5, "hello"));
        var output = g.Type("setpreset hello button / msg 'Hello there'", "setpreset pad msg x", "setpreset bad! x", "presets",
            "loadmap m", "@wait 1", "@press Btn");
        InOrder(output, "Preset 'hello' = button; msg 'Hello there'.", "'pad' is already a tag", "a preset name is one word",
            "hello = button; msg 'Hello there'", "[Header] Hello there");
        Assert.Contains("hello = button; msg 'Hello there'", File.ReadAllText(Path.Combine(g.Config, "WKMapLoader.presets.txt")));

        File.WriteAllText(Path.Combine(g.Maps, "m_presets.txt"), "hello = button; msg 'From the map'");
        output = g.Type("loadmap m", "@wait 1", "@press Btn", "removepreset hello", "removepreset hello");
        InOrder(output, "[Header] From the map", "Preset 'hello' removed.", "No preset called 'hello'.");
    }

    [Fact]
    public void PresetsExpandFiveDeep()
    {
        var g = new GameRun();
        g.Map("m", Floor, Spawn, Part("Deep", 0, 1, 5, "a1"), Part("Deeper", 1, 1, 5, "a0"));
        Directory.CreateDirectory(g.Config);
        File.WriteAllText(Path.Combine(g.Config, "WKMapLoader.presets.txt"),
            "a0 = a1\na1 = a2\na2 = a3\na3 = a4\na4 = a5\na5 = button; msg Deep\n");
        var output = g.Type("loadmap m", "@wait 1", "mapinfo", "@press Deep", "@press Deeper");
        InOrder(output, "Unknown tags (ignored): 'a5' on 'Deeper'", "[Header] Deep", "no button on 'Deeper'");
    }

    [Theory]
    [InlineData("button; msg 'a; b'; giveitem rebar 2.001", "button|msg 'a; b'|giveitem rebar 2")]
    [InlineData("  pad ;;  msg   hi   there ", "pad|msg hi there")]
    [InlineData("msg don't; win", "msg don't|win")]
    [InlineData("Give rebar 2; unbind x; bind a b c; perk fast 5; effect refill", "giveitem rebar 2|takeitem x|bind a b c|giveperk fast 5|giveeffect refill")]
    public void NamesSplitIntoTags(string name, string tags) => Assert.Equal(tags, string.Join("|", Tags.Split(name)));

    [Theory]
    [InlineData("'SCRUB WALL'", "SCRUB WALL")]
    [InlineData("\"two words\"", "two words")]
    [InlineData("'half", "'half")]
    [InlineData("'mixed\"", "'mixed\"")]
    public void QuotesAreStrippedInPairs(string text, string shown) => Assert.Equal(shown, Tags.Text(text));

    [Theory]
    [InlineData("pad; frobnicate", "pad|frobnicate")]
    [InlineData("Cube.001", "")]
    [InlineData("giveitem", "")]
    [InlineData("giveitem a b c", "")]
    public void OwnNamesAreTagsOnlyWhenTheFirstPartIsValid(string name, string tags)
        => Assert.Equal(tags, string.Join("|", Tags.FromOwnName(name)));

    [Theory]
    [InlineData("checkpoint_3_pistol", "button|clear|giveitem pistol 3|legacystart")]
    [InlineData("Checkpoint.002", "button|clear|giveitem rebar 1|legacystart")]
    [InlineData("Big_win_seq", "button|win")]
    [InlineData("Save_2", "pad|checkpoint")]
    [InlineData("lamp-2.5", "lamp 2.5")]
    [InlineData("wall_handhold_pass", "handhold|pass")]
    [InlineData("NoteIntro.003", "note noteintro")]
    [InlineData("tp_spawn", "button|teleport")]
    [InlineData("Cube", "")]
    public void OldNamesBecomeTags(string name, string tags) => Assert.Equal(tags, string.Join("|", Tags.Legacy(name)));

    [Theory]
    [InlineData("give rebar 2", "giveitem rebar 2")]
    [InlineData("give", "give")]
    [InlineData("give a b c", "give a b c")]
    [InlineData("UNBIND x", "takeitem x")]
    [InlineData("unbind x y", "unbind x y")]
    public void OldWordsAreRenamedByTheirValueCount(string tag, string renamed) => Assert.Equal(renamed, Updates.Part(tag));

    [Fact]
    public void VarsExpandBuiltInsFirstAndUnknownsAsZero()
    {
        Vars.Reset();
        Vars.MapName = "expand-test";
        Actions.Run("set Map mine", null);
        Actions.Run("add coins 2.5", null);
        Actions.Run("add coins", null);
        Actions.Run("set word abc", null);
        Actions.Run("add word", null);
        Assert.Equal("expand-test 3.5 1 0 - 0:00.00 {my var} plain", Vars.Expand("{map} {COINS} {word} {nothing} {best} {timer} {my var} plain"));
        Assert.Equal("1:15.50", Vars.Clock(75.5f));
    }

    // No map part reaches this: a part's unknown words are not actions. Other plug-ins run actions by name.
    [Fact]
    public void UnknownWordsAndFailuresAreSaidAndTheRestRuns()
    {
        // The plug-in's log, made by reflection so that this assembly names no loader type (the
        // game program starts what does).
        var log = typeof(Plugin).GetField("Log", BindingFlags.Static | BindingFlags.NonPublic);
        log.SetValue(null, log.GetValue(null) ?? Activator.CreateInstance(log.FieldType, "PlayTests"));
        var said = new StringWriter();
        var console = Console.Out;
        Console.SetOut(said);
        try { Actions.RunAll(new[] { "frobnicate 1", "giveitem", "set after yes" }, null); }
        finally { Console.SetOut(console); }
        Assert.Contains("[MapLoader] Unknown action 'frobnicate 1'.", said.ToString());
        Assert.Contains("[MapLoader] Action 'giveitem' failed", said.ToString());
        Assert.Equal("yes", Vars.Get("after"));
    }
}
