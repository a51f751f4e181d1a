/*
 * Runs a timed hold-grabbing game on one or two walls and draws its menu and scoreboard on every
 * wall screen. Menu changes settings while no wall is busy; StandPressed or BeginCountdown starts
 * a three-second countdown, and Tick moves a lane from countdown to running through Go and on to
 * the result through Finish. While a lane runs, Tick lights holds on a fixed schedule and counts
 * expired ones as misses, and OnGrab scores grabs. The lanes, scores, in-memory best table and
 * menu cursor are shared static state that ScreenText reads to build its text. Nothing advances
 * unless Tick is called regularly. LitMaterial and MakeLamp build the coloured look of lit holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace WKMapLoader
{
    /// <summary>
    /// Whack-a-mole on a wall: press the red button to start, then grab the
    /// lit hold before it goes out. Settings are changed on the wall screens
    /// with the arrow keys.
    ///
    /// "Multiplayer" is either co-op, with one scoreboard, or competitive,
    /// with one score per player.
    /// </summary>
    internal static class GlowGame
    {
        /// <summary>
        /// A lane moves Idle to Countdown (BeginCountdown), Countdown to Running (Go), then Running
        /// to Result (Finish) or back to Idle (EndRound). A Result lane drops to Idle when the menu
        /// is used or a new countdown begins.
        /// </summary>
        private enum State { Idle, Countdown, Running, Result }

        /// <summary>One playfield. Each plays its own game, against its own wall.</summary>
        private class Lane { public int id; public State state; public float countEnd; public float endTime; public float nextLight; public int lastCount; public bool warned10; public System.Random rng = new System.Random(); }
        /// <summary>
        /// Tallies for one scorer, held at indexes 1 to 4 of scores. pressed counts grabs and
        /// missed counts holds that expired while lit. reactions keeps seconds from lighting to
        /// grab, and newBest is set by Finish.
        /// </summary>
        private class Score { public int pressed; public int missed; public bool newBest; public readonly List<float> reactions = new List<float>(); }

        /// <summary>
        /// Only Multiplayer, Coop and SharedTrail together choose the mode; see TwoWalls and
        /// ColoredHolds.
        /// </summary>
        public static bool Multiplayer;
        public static bool Coop;
        public static bool SharedTrail;
        /// <summary>
        /// Used only in co-op or with a shared wall; the menu keeps it between 2 and 4.
        /// </summary>
        public static int Players = 2;
        /// <summary>
        /// Seconds a lit hold stays lit before Tick counts it as missed.
        /// </summary>
        public static float Lifespan = 3f;
        /// <summary>
        /// Seconds between scheduled lightings on a running lane.
        /// </summary>
        public static float Interval = 1f;
        /// <summary>
        /// Game length in seconds; BeginCountdown can overwrite it.
        /// </summary>
        public static float Duration = 60f;

        // slider steps
        private const float LifeStep = 0.5f, LifeMin = 0.5f, LifeMax = 10f;
        /// <summary>
        /// Each arrow press moves by one step and is clamped, so Interval runs 0.25, 0.5, ... up to
        /// 5.
        /// </summary>
        private const float IntStep = 0.25f, IntMin = 0.25f, IntMax = 5f;
        private const float DurStep = 15f, DurMin = 15f, DurMax = 600f;

        // With a wall each, the two walls sit this far to either side of the centre.
        public const float LaneOffset = 10.75f;

        internal const int MaxLamps = 6;

        /// <summary>
        /// Indexed by player number minus one. Holds that are not per-player coloured always use
        /// the first entry.
        /// </summary>
        internal static readonly Color[] PlayerColors =
        {
            new Color(0.20f, 1.00f, 0.30f),   // green
            new Color(0.25f, 0.55f, 1.00f),   // blue
            new Color(1.00f, 0.55f, 0.10f),   // orange
            new Color(1.00f, 0.30f, 0.80f)    // pink
        };
        /// <summary>
        /// Parallel to PlayerColors, shown on the menu's Colors row.
        /// </summary>
        private static readonly string[] ColorNames = { "green", "blue", "orange", "pink" };
        /// <summary>
        /// Indexed by map, whose values 0 and 1 match what VariantOf returns.
        /// </summary>
        private static readonly string[] MapNames = { "Flat Wall", "Cylinder" };

        /// <summary>
        /// Index 0 is left empty so lanes[id] lines up with lane numbers 1 and 2.
        /// </summary>
        private static readonly Lane[] lanes =
        {
            null,
            new Lane { id = 1 },
            new Lane { id = 2 }
        };
        /// <summary>
        /// Index 0 is empty so a player number indexes its own Score directly.
        /// </summary>
        private static readonly Score[] scores =
        {
            null, new Score(), new Score(), new Score(), new Score()   // 1..4
        };

        // Best scores are kept per settings, in memory. Records from before a
        // restart are gone.
        private static readonly Dictionary<string, int> best = new Dictionary<string, int>();

        /// <summary>
        /// Which settings page the menu shows; Menu flips it between 0 and 1.
        /// </summary>
        private static int tab;     // 0 game, 1 power-ups
        /// <summary>
        /// Menu cursor; row 0 is the tab bar and rows from 1 are settings.
        /// </summary>
        private static int row;
        private static int map;
        /// <summary>
        /// Time before which a non-forced RefreshScreens does nothing.
        /// </summary>
        private static float nextScreen;

        // -- maps -----------------------------------------------------------
        // A glow wall is built from sections whose names contain "_flat" or
        // "_cyl". The active map decides which of those sections are playable.
        private const string Dim = "#6FBF6F", Bright = "#C8FFC8", Hi = "#FFFFFF";

        /// <summary>0 flat, 1 cylinder, or -1 for something that belongs to neither, such as a screen.</summary>
        internal static int VariantOf(string name)
        {
            // "_cyl" is tested first, so a name containing both markers counts as cylinder.
            name = name.ToLowerInvariant();
            return name.Contains("_cyl") ? 1 : name.Contains("_flat") ? 0 : -1;
        }

        internal static bool OnMap(int variant)
        {
            // Pieces with no variant show on every map.
            return variant < 0 || variant == map;
        }

        internal static bool InPlay(MapGlowHold h, int lane)
        {
            // A hold is playable only on its own lane and for the current map.
            return h.lane == lane && OnMap(h.variant);
        }

        /// <summary>Two competitive players have a wall each. The others share one.</summary>
        private static bool TwoWalls => Multiplayer && !Coop && !SharedTrail;

        /// <summary>Competitive with one shared wall: holds are coloured per player.</summary>
        private static bool ColoredHolds => Multiplayer && !Coop && SharedTrail;
        /// <summary>
        /// Lane 2 takes part only when each competitive player has a wall.
        /// </summary>
        private static int WallCount => TwoWalls ? 2 : 1;
        /// <summary>
        /// Lane 1 alone, or lanes 1 and 2, skipping the empty index 0.
        /// </summary>
        private static IEnumerable<Lane> Active => lanes.Skip(1).Take(WallCount);

        /// <summary>1, 2, or up to 4: one result column per scorer.</summary>
        private static int Scorers => Multiplayer && !Coop ? (TwoWalls ? 2 : Players) : 1;

        /// <summary>Whose score and holds belong to this lane.</summary>
        private static IEnumerable<int> PlayersOn(int lane)
        {
            // With a wall each, lane 2 belongs to player 2. On a shared competitive wall every
            // player from 1 to Players owns holds there. Otherwise player 1 stands for everyone.
            return TwoWalls ? new[] { lane } : (ColoredHolds ? Enumerable.Range(1, Players) : new[] { 1 });
        }

        private static string ScorerName(int p) => Multiplayer ? (Coop ? "Team" : "P" + p) : "You";
        /// <summary>
        /// Every player but the second in two-wall mode plays on lane 1.
        /// </summary>
        private static Lane LaneFor(int p) => TwoWalls ? lanes[p] : lanes[1];
        /// <summary>
        /// On a shared competitive wall the tag takes the player's hold colour; otherwise it is a
        /// bold name.
        /// </summary>
        internal static string PlayerTag(int p) => ColoredHolds
            ? "<color=" + Hex(PlayerColors[p - 1]) + "><b>P" + p + "</b></color>"
            : "<b>" + ScorerName(p) + "</b>";
        internal static bool Started(int p) => LaneFor(p).state != State.Idle;
        internal static bool Done(int p) => LaneFor(p).state == State.Result;

        /// <summary>
        /// True during a countdown or a game on any active lane; it locks the menu.
        /// </summary>
        private static bool Busy => Active.Any(l => l.state == State.Countdown || l.state == State.Running);
        public static bool Running => Active.Any(l => l.state == State.Running);
        /// <summary>
        /// Checks the lane itself, whether or not it is active in the current mode.
        /// </summary>
        internal static bool IsOpen(int lane) { return lane >= 1 && lane <= 2 && lanes[lane].state == State.Running; }
        internal static int LampCount { get { return MapGlowHold.All.Count(h => h.HasLamp); } }

        private static string Who(Lane l) => TwoWalls ? "P" + l.id + " " : "";

        /// <summary>
        /// Puts a wall section where the current mode wants it: to one side
        /// per lane with a wall each, otherwise at the centre.
        /// </summary>
        internal static void PlaceLane(MapLane l)
        {
            // With a wall each, lane 1 moves 10.75 units one way and lane 2 the other. The second
            // argument is false only for lane 2 while walls are shared.
            float dx = TwoWalls ? (l.lane == 1 ? -LaneOffset : LaneOffset) : 0f;
            l.Place(dx, l.lane == 1 || TwoWalls);
        }

        private static void ApplyLayout()
        {
            // Iterates a copy of the list.
            foreach (var l in MapLane.All.ToList()) if (l != null) PlaceLane(l);
        }

        /// <summary>One settings row.</summary>
        private class Item { public string label; public string value; public Action<int> change; public Color? color; }

        private static List<Item> Items()
        {
            // The empty entry keeps list indexes equal to menu rows.
            var list = new List<Item> { null };   // tab bar occupies row 0
            if (tab == 0)
            {
                // Wraps both ways: with two maps, map 0 and d = -1 gives (0 - 1 + 2) % 2 = 1.
                list.Add(new Item { label = "Map", value = MapNames[map], change = d => { map = (map + d + MapNames.Length) % MapNames.Length; } });
                // Toggles ignore the direction, so left and right both flip.
                list.Add(new Item { label = "Multiplayer", value = Multiplayer ? "ON" : "OFF", change = d => { Multiplayer = !Multiplayer; } });
                if (Multiplayer)
                {
                    list.Add(new Item { label = "Mode", value = Coop ? "Co-op" : "Comp", change = d => { Coop = !Coop; } });
                    if (!Coop) list.Add(new Item { label = "Trails", value = SharedTrail ? "1 shared" : "1 per player", change = d => { SharedTrail = !SharedTrail; } });
                    // Player count appears only where Players matters.
                    if (Coop || SharedTrail)
                        list.Add(new Item { label = "Player count", value = Players.ToString(),
                            change = d => { Players = Mathf.Clamp(Players + d, 2, 4); } });
                }
                list.Add(new Item { label = "Btn lifespan", value = string.Format("{0:0.0} s", Lifespan),
                    change = d => { Lifespan = Mathf.Clamp(Lifespan + d * LifeStep, LifeMin, LifeMax); } });
                list.Add(new Item { label = "Interval", value = string.Format("{0:0.00} s", Interval),
                    change = d => { Interval = Mathf.Clamp(Interval + d * IntStep, IntMin, IntMax); } });
                list.Add(new Item { label = "Duration", value = string.Format("{0:0} s", Duration),
                    change = d => { Duration = Mathf.Clamp(Duration + d * DurStep, DurMin, DurMax); } });
            }
            else
            {
                for (int i = 0; i < PowerUps.Names.Length; i++)
                {
                    // The for variable is shared by every lambda, so each row captures its own
                    // copy.
                    int k = i;
                    list.Add(new Item { label = PowerUps.Shapes[k] + " - " + PowerUps.Names[k],
                        value = PowerUps.Enabled[k] ? "ON" : "OFF", color = PowerUps.Colors[k],
                        change = d => { PowerUps.Enabled[k] = !PowerUps.Enabled[k]; } });
                }
                list.Add(new Item { label = "Max at once", value = PowerUps.MaxAtOnce.ToString(),
                    change = d => { PowerUps.MaxAtOnce = Mathf.Clamp(PowerUps.MaxAtOnce + d, 1, 10); } });
                list.Add(new Item { label = "Spawn every", value = string.Format("{0:0} s", PowerUps.SpawnEvery),
                    change = d => { PowerUps.SpawnEvery = Mathf.Clamp(PowerUps.SpawnEvery + d * 5f, 5f, 60f); } });
            }
            return list;
        }

        public static void Menu(string key)
        {
            // Settings are locked while any active wall counts down or runs.
            if (Busy) return;

            // Any key press dismisses a finished result and goes back to the menu.
            foreach (var l in Active) if (l.state == State.Result) l.state = State.Idle;

            var items = Items();
            // Switching Multiplayer off removes rows, so the saved cursor may be past the end.
            row = Mathf.Clamp(row, 0, items.Count - 1);

            int dir = key == "left" ? -1 : key == "right" ? 1 : 0;
            // Up and down wrap: from row 0 with five rows, up lands on row 4.
            if (key == "up") row = (row + items.Count - 1) % items.Count;
            else if (key == "down") row = (row + 1) % items.Count;
            else if (dir != 0 && row == 0) tab = 1 - tab;
            else if (dir != 0) { items[row].change(dir); ApplyLayout(); }

            RefreshScreens(true);
        }

        /// <summary>The red button under a wall. Each wall has its own.</summary>
        public static void StandPressed(int lane)
        {
            // Lane 2's button does nothing unless each player has a wall.
            if (lane < 1 || lane > WallCount) return;
            var l = lanes[lane];
            // A press during a countdown or game is ignored; from Idle or Result it starts anew.
            if (l.state == State.Countdown || l.state == State.Running) return;
            BeginCountdown(lane);
        }

        public static void BeginCountdown(int lane, float seconds = 0f)
        {
            // A positive seconds value replaces the Duration setting, which stays changed
            // afterwards.
            if (seconds > 0f) Duration = seconds;

            // Refuses to start when the current map has no playable holds on this lane.
            if (!MapGlowHold.All.Any(h => InPlay(h, lane)))
            {
                MapSession.ShowTitle("No glow holds here");
                return;
            }
            var l = lanes[lane];
            // Every wall that has ended clears at once.
            foreach (var other in Active) if (other.state == State.Result) other.state = State.Idle;

            l.state = State.Countdown;
            // lastCount starts at 4 so that Tick's first value, ceil(3 - tiny) = 3, differs and
            // shows "3".
            l.countEnd = Time.time + 3f;
            l.lastCount = 4;
            RefreshScreens(true);
        }

        private static void Go(Lane l)
        {
            l.state = State.Running;
            // Only the scores belonging to this lane are reset, so the other wall's tallies
            // survive.
            foreach (int p in PlayersOn(l.id))
            {
                var s = scores[p]; s.pressed = s.missed = 0; s.reactions.Clear(); s.newBest = false;
            }
            l.warned10 = false;
            l.endTime = Time.time + Duration;
            // The first hold lights 0.3 s after GO rather than on the same frame.
            l.nextLight = Time.time + 0.3f;

            // Seeded from the settings, so games with the same settings light the same way.
            l.rng = new System.Random(StableHash(Settings));
            // The lane's barriers get Set(false) at the start; EndRound sets them back to true.
            foreach (var b in MapBarrier.All) if (b.lane == l.id) b.Set(false);
            PowerUps.StartLane(l.id);

            MapSession.ShowTitle(Who(l) + "GO!");
            Plugin.Say("Glow wall " + Who(l) + ": " + Settings);
            RefreshScreens(true);
        }

        /// <summary>
        /// Stops every wall's game; a running one shows its result if asked.
        /// </summary>
        public static void Stop(bool showScore)
        {
            // With showScore a running game goes to Result; countdowns and games without it drop
            // to Idle.
            foreach (var l in Active.ToList())
            {
                if (l.state == State.Running && showScore) Finish(l);
                else if (l.state == State.Running || l.state == State.Countdown) EndRound(l);
            }
            RefreshScreens(true);
        }

        /// <summary>Drops both lanes back to idle, for a fresh lobby.</summary>
        public static void Reset()
        {
            // Both lanes, including an inactive lane 2, are set to Idle. Holds and barriers are
            // left as they are.
            foreach (var l in lanes.Skip(1)) l.state = State.Idle;
            PowerUps.Reset();
        }

        /// <summary>
        /// Used both for aborting and, through Finish, for normal ends. Holds still lit are
        /// switched off without counting as missed.
        /// </summary>
        private static void EndRound(Lane l)
        {
            l.state = State.Idle;
            foreach (var h in MapGlowHold.All.ToList()) if (h.lane == l.id) h.SetLit(false);
            foreach (var b in MapBarrier.All) if (b.lane == l.id) b.Set(true);
            PowerUps.ClearLane(l.id);
            // Runs after the barriers are back so the check finds the active front barrier.
            MoveOutOfLane(l.id);
        }

        /// <summary>
        /// Once the barrier is back, a player still on the wall side of it is
        /// moved just behind it onto the floor.
        /// </summary>
        private static void MoveOutOfLane(int lane)
        {
            // Only the local player is considered.
            var p = ENT_Player.playerObject;
            if (p == null) return;
            foreach (var b in MapBarrier.All)
            {
                // Only active barriers of this lane whose name contains "front" count.
                if (b == null || b.lane != lane || !b.name.Contains("front") || !b.gameObject.activeInHierarchy) continue;
                var floor = b.transform.parent;
                if (floor == null) continue;
                // The player's position is turned into the floor's local space so it can be
                // compared with the barrier's local position.
                Vector3 local = floor.InverseTransformPoint(p.transform.position);
                Vector3 wall = b.transform.localPosition;
                // A larger local z than the barrier's means the player is already on the floor
                // side.
                if (local.z > wall.z) continue;                    // already outside
                // More than 11.75 units sideways from the barrier means the player is by another
                // wall.
                if (Mathf.Abs(local.x - wall.x) > 11.75f) continue; // not this lane's wall
                // The player lands 4 units past the barrier and 1.2 up, keeping their rotation;
                // only the first matching barrier is used.
                p.Teleport(floor.TransformPoint(new Vector3(wall.x, 1.2f, wall.z + 4f)), p.transform.rotation, false);
                return;
            }
        }

        private static string ModeText
        {
            get
            {
                return !Multiplayer ? "1 player"
                    : Coop ? "co-op x" + Players
                    : SharedTrail ? "comp x" + Players + ", shared wall"
                    : "comp, wall each";
            }
        }

        /// <summary>One line that names everything that could change a result.</summary>
        private static string Settings
        {
            get
            {
                // Example: "Flat Wall, 1 player, lifespan 3 s, every 1 s, 60 s". The string is the
                // key for best scores and the seed source, so any setting change starts a separate
                // record.
                return string.Format("{0}, {1}, lifespan {2:0.#} s, every {3:0.##} s, {4:0} s",
                    MapNames[map], ModeText, Lifespan, Interval, Duration);
            }
        }

        private static void Finish(Lane l)
        {
            EndRound(l);
            // EndRound sets Idle, so the state is raised to Result afterwards.
            l.state = State.Result;
            string s = Settings;
            foreach (int p in PlayersOn(l.id))
            {
                var sc = scores[p];
                // With no record yet b is -1, so even a score of 0 is a new best. On a shared wall
                // players are checked in order, so a later player must beat a record an earlier
                // one just set.
                int b = best.TryGetValue(s, out var cur) ? cur : -1;
                sc.newBest = sc.pressed > b;
                if (sc.newBest) best[s] = sc.pressed;
                Plugin.Say(string.Format("Glow wall {0}: {1} pressed, {2} missed, {3}, {4}, avg reaction {5}, fastest {6}{7}",
                    ScorerName(p), sc.pressed, sc.missed, Pct(sc), Rate(sc), AvgRx(sc), BestRx(sc),
                    sc.newBest ? ", new best" : ""));
            }
            MapSession.ShowTitle("GAME OVER...");
        }

        /// <summary>Someone grabbed a hold. In competitive play the point goes
        /// to the player the hold was lit for.</summary>
        public static void OnGrab(MapGlowHold h)
        {
            // The hold's lane is clamped to 1 or 2 before indexing.
            var l = lanes[Math.Max(1, Math.Min(2, h.lane))];
            // The owner is read before the hold is switched off and is used below to find that
            // owner's remaining lit holds.
            int owner = h.owner;
            // The grabbed hold goes dark even when no game runs on its lane.
            h.SetLit(false);
            if (l.state != State.Running) return;

            // In single or co-op play player 1 gets every point. Otherwise the owner, clamped to 1
            // to 4, gets it; with a wall each the owner is the lane number.
            int p = (Coop || !Multiplayer) ? 1 : Mathf.Clamp(owner, 1, 4);
            var s = scores[p];
            s.pressed++;
            s.reactions.Add(Time.time - h.litAt);
            MapSession.ShowTitle(Scorers > 1 ? ScorerName(p) + ": " + s.pressed : s.pressed.ToString());
            // When the scorer has no other lit hold on this lane, a new one lights at once. With
            // shared timing the next scheduled light is also pushed back a full Interval;
            // per-player coloured holds leave the shared schedule alone.
            if (!MapGlowHold.All.Any(x => x.lane == l.id && x.lit && x.owner == owner))
            {
                LightNext(l, Time.time, owner);
                if (!ColoredHolds) l.nextLight = Time.time + Interval;
            }
            RefreshScreens(true);
        }

        public static void Tick()
        {
            float now = Time.time;
            bool anyRunning = false;

            foreach (var l in Active.ToList())
            {
                if (l.state == State.Countdown)
                {
                    anyRunning = true;
                    // Seconds left rounded up: 2.4 remaining shows 3.
                    int n = Mathf.CeilToInt(l.countEnd - now);
                    // A change is shown only while n is positive, so "0" never appears.
                    if (n != l.lastCount && n > 0)
                    {
                        l.lastCount = n;
                        MapSession.ShowTitle(Who(l) + n);
                        RefreshScreens(true);
                    }
                    // Go runs on the frame the countdown ends, and the lane waits for the next
                    // Tick to light holds.
                    if (now >= l.countEnd) Go(l);
                    continue;
                }
                if (l.state != State.Running) continue;
                anyRunning = true;

                foreach (var h in MapGlowHold.All.ToList())
                {
                    // A lit hold whose litUntil has passed counts as a miss for its scorer, found
                    // the same way as in OnGrab.
                    if (h.lane != l.id || !h.lit || now < h.litUntil) continue;
                    int p = (Coop || !Multiplayer) ? 1 : Mathf.Clamp(h.owner, 1, 4);
                    h.SetLit(false);
                    scores[p].missed++;
                }

                // The end is checked after expiries, so holds that run out on the final frame
                // still count as missed.
                if (now >= l.endTime) { Finish(l); RefreshScreens(true); continue; }

                // Given once per game and only for games longer than 15 s.
                if (!l.warned10 && Duration > 15f && l.endTime - now <= 10f)
                {
                    l.warned10 = true;
                    MapSession.ShowTitle(Who(l) + "10 s left");
                }

                if (now < l.nextLight) continue;
                // Keeps a steady rhythm, but after a stall restarts from now instead of catching
                // up. For example, nextLight 10, Interval 1 and now 12.5 gives 11, which is past,
                // so it becomes 13.5.
                l.nextLight = l.nextLight + Interval;
                if (l.nextLight < now) l.nextLight = now + Interval;
                // One hold per player on this lane. Its owner is the player on a shared
                // competitive wall, otherwise the lane number.
                foreach (int p in PlayersOn(l.id)) LightNext(l, now, ColoredHolds ? p : l.id);
            }

            // PowerUps gets only the ids of lanes that are running.
            PowerUps.Tick(Active.Where(x => x.state == State.Running).Select(x => x.id).ToList());
            // The refresh is not forced, so the screens update at most every 0.1 s.
            if (anyRunning) RefreshScreens(false);
        }

        private static void LightNext(Lane l, float now, int owner)
        {
            // Positions are rounded to hundredths and sorted y, x, z, giving a fixed order so the
            // seeded random start picks the same holds each game.
            var free = MapGlowHold.All.Where(h => InPlay(h, l.id))
                .OrderBy(h => Mathf.Round(h.home.y * 100f)).ThenBy(h => Mathf.Round(h.home.x * 100f))
                .ThenBy(h => Mathf.Round(h.home.z * 100f)).ToList();
            if (free.Count == 0) return;
            // The search starts at a random index and wraps. With 5 holds and start 3, if holds 3
            // and 4 are lit it picks hold 0.
            int start = l.rng.Next(free.Count);
            var color = ColoredHolds ? PlayerColors[Mathf.Clamp(owner - 1, 0, 3)] : PlayerColors[0];
            for (int k = 0; k < free.Count; k++)
            {
                var h = free[(start + k) % free.Count];
                // Lit or held holds are skipped; if every hold is busy nothing lights.
                if (!h.lit && !h.Held) { h.owner = owner; h.SetLit(true, color); h.litAt = now; h.litUntil = now + Lifespan; return; }
            }
        }

        /// <summary>FNV-1a, because string.GetHashCode() is not stable between runs.</summary>
        private static int StableHash(string s)
        {
            unchecked
            {
                // FNV-1a offset basis and prime; the final mask clears the sign bit so the seed is
                // non-negative.
                int h = (int)2166136261;
                foreach (char c in s) h = (h ^ c) * 16777619;
                return h & 0x7fffffff;
            }
        }

        private static string Clock(float t)
        {
            // Minutes, then seconds with one decimal: 75.5 gives "1:15.5" and 9.5 gives "0:09.5".
            int m = (int)(t / 60f); float s = t % 60f;
            return string.Format("{0}:{1:00.0}", m, s);
        }

        // -- screens --------------------------------------------------------

        public static void RefreshScreens(bool force)
        {
            if (MapScreen.All.Count == 0) return;
            // Non-forced calls within 0.1 s of the last refresh are skipped; forced calls always
            // redraw and restart the window.
            if (!force && Time.time < nextScreen) return;
            nextScreen = Time.time + 0.1f;
            // The text is built once and the same string goes to every screen.
            string s = ScreenText();
            foreach (var sc in MapScreen.All) sc.SetText(s);
        }

        private static string Hex(Color c) { return "#" + ColorUtility.ToHtmlStringRGB(c); }
        /// <summary>
        /// The returned strings use rich-text tags such as align, size, pos and color.
        /// </summary>
        private static string Title(string s) { return "<align=center><size=130%><b>" + s + "</b></size></align>\n"; }
        private static string Hint(string s) { return "\n<align=center><size=65%><color=" + Dim + ">" + s + "</color></size></align>"; }

        private static string Row(string label, params string[] values)
        {
            var sb = new StringBuilder("<pos=4%><color=" + Dim + ">" + label + "</color><color=" + Bright + ">");
            // One value sits at 52% of the width. Several spread over 58% starting at 40%, so two
            // values land at 40% and 69%.
            float left = values.Length <= 1 ? 52f : 40f;
            float step = values.Length <= 1 ? 0f : 58f / values.Length;
            for (int i = 0; i < values.Length; i++)
                sb.Append(string.Format("<pos={0:0}%>{1}", left + i * step, values[i]));
            return sb.Append("</color>\n").ToString();
        }

        private static string Pct(Score s)
        {
            int t = s.pressed + s.missed;
            // Example: 30 pressed and 10 missed gives 75%. With nothing pressed or missed it shows
            // "-".
            return t > 0 ? string.Format("{0:0}%", 100f * s.pressed / t) : "-";
        }

        private static string Rate(Score s)
        {
            // Uses the current Duration: 45 presses over 60 s gives 45.0/min.
            return string.Format("{0:0.0}/min", s.pressed / Duration * 60f);
        }

        private static string AvgRx(Score s)
        {
            return s.reactions.Count > 0 ? string.Format("{0:0.00} s", s.reactions.Average()) : "-";
        }

        private static string BestRx(Score s)
        {
            return s.reactions.Count > 0 ? string.Format("{0:0.00} s", s.reactions.Min()) : "-";
        }

        /// <summary>
        /// The settings have two pages: the game itself, and the power-ups.
        /// </summary>
        private static string TabBar()
        {
            // The inactive tab is dim and the active one is white and bold. It is underlined only
            // when the cursor is on row 0.
            string T(int i, string name)
            {
                if (i != tab) return "<color=" + Dim + ">" + name + "</color>";
                return row != 0 ? "<color=" + Hi + "><b>" + name + "</b></color>"
                                : "<color=" + Hi + "><u><b>" + name + "</b></u></color>";
            }
            return "<align=center><size=90%>" + T(0, "GAME") + "      " + T(1, "POWER-UPS") + "</size></align>\n";
        }

        private static string ScreenText()
        {
            var sb = new StringBuilder();
            var lanesOn = Active.ToList();

            // While every active wall is idle the screens show the settings menu instead of
            // scores.
            if (lanesOn.All(l => l.state == State.Idle))
            {
                sb.Append(TabBar());
                sb.Append(Title(tab == 0 ? "GLOW WALL" : "POWER-UPS"));
                var items = Items();
                // Clamped again because the row list may have shrunk since the cursor was last
                // set.
                row = Mathf.Clamp(row, 0, items.Count - 1);
                // Starts at 1 because row 0 is the tab bar drawn above.
                for (int i = 1; i < items.Count; i++)
                {
                    var it = items[i];
                    // a power-up row shows in its own colour
                    string label = it.color.HasValue ? "<color=" + Hex(it.color.Value) + ">" + it.label + "</color>" : it.label;
                    sb.Append(i == row
                        ? "<pos=4%><color=" + Hi + "><u>" + label + "</u><pos=62%><u>" + it.value + "</u></color>\n"
                        : "<pos=4%><color=" + Dim + ">" + label + "</color><pos=62%><color=" + Bright + ">" + it.value + "</color>\n");
                }
                if (tab == 0 && ColoredHolds)
                    sb.Append(Row("Colors", string.Join("  ", Enumerable.Range(0, Players)
                        .Select(i => string.Format("<color={0}>P{1} {2}</color>", Hex(PlayerColors[i]), i + 1, ColorNames[i])))));
                string hint = tab == 1 ? "fly through a power-up to use it"
                    : TwoWalls ? "each player presses the red btn at their wall"
                    : "press the red btn at the wall to start";
                sb.Append(Hint(hint + "<br>up/down = row   left/right = change   top row = tabs"));
                return sb.ToString();
            }

            // Over means no active wall is still counting down or running.
            bool over = lanesOn.All(l => l.state == State.Result || l.state == State.Idle);
            sb.Append(Title(over ? "GAME OVER..." : "GLOW WALL"));

            // One column per scorer, with a header row only when there are several.
            int n = Scorers;
            var cols = Enumerable.Range(1, n).ToList();
            if (n > 1) sb.Append(Row("", cols.Select(PlayerTag).ToArray()));

            if (!over)
                sb.Append(Row("Time left", cols.Select(p =>
                {
                    var l = LaneFor(p);
                    // During a countdown it shows whole seconds, never below 1.
                    return l.state == State.Countdown ? "<b>" + Mathf.Max(1, Mathf.CeilToInt(l.countEnd - Time.time)) + "</b>"
                        : l.state == State.Running ? Clock(Mathf.Max(0f, l.endTime - Time.time))
                        : l.state == State.Result ? "done" : "press red btn";
                }).ToArray()));
            // "-" until the scorer's lane has left Idle.
            sb.Append(Row("Missed", cols.Select(p => Started(p) ? scores[p].missed.ToString() : "-").ToArray()));

            // Result rows appear once any wall has finished; columns whose lane has not finished
            // show "-".
            if (lanesOn.Any(l => l.state == State.Result))
            {
                sb.Append(Row("Accuracy", cols.Select(p => Done(p) ? Pct(scores[p]) : "-").ToArray()));
                sb.Append(Row("Press rate", cols.Select(p => Done(p) ? Rate(scores[p]) : "-").ToArray()));
                sb.Append(Row("Avg reaction", cols.Select(p => Done(p) ? AvgRx(scores[p]) : "-").ToArray()));
                sb.Append(Row("Fastest", cols.Select(p => Done(p) ? BestRx(scores[p]) : "-").ToArray()));
                sb.Append(Row("Best", cols.Select(p =>
                {
                    if (!Done(p)) return "-";
                    if (scores[p].newBest) return "NEW!";
                    // A best already recorded under the current settings.
                    return best.TryGetValue(Settings, out int b) ? b.ToString() : "-";
                }).ToArray()));
            }

            // One scorer gets a bare number; several get a tag and a number each.
            string pressed = n == 1 ? (Started(1) ? scores[1].pressed.ToString() : "-")
                : string.Join("   ", cols.Select(p => PlayerTag(p) + " " + (Started(p) ? scores[p].pressed.ToString() : "-")));
            sb.Append("\n<align=center><size=140%><color=" + Hi + ">Pressed btns - " + pressed + "</color></size></align>\n");
            // A winner is named only in competitive play once every scorer's lane has finished.
            if (over && n > 1 && cols.All(Done) && !Coop)
            {
                int top = cols.Max(p => scores[p].pressed);
                // Ties for the top score show "Draw!".
                var winners = cols.Where(p => scores[p].pressed == top).ToList();
                sb.Append("<align=center><b>" + (winners.Count > 1 ? "Draw!" : ScorerName(winners[0]) + " wins!") + "</b></align>\n");
            }

            // The play-again hint is left off while any wall is busy.
            sb.Append(Hint(Settings + (!Busy ? "<br>red btn = play again   arrows = settings" : "")));
            return sb.ToString();
        }

        // -- art ------------------------------------------------------------

        // One material per (gray, colour, dull), made the first time it is asked for.
        private static readonly Dictionary<(Material, Color, bool), Material> litCache =
            new Dictionary<(Material, Color, bool), Material>();
        /// <summary>
        /// One 2x2 texture per colour, shared by every material of that colour.
        /// </summary>
        private static readonly Dictionary<Color, Texture2D> colorTex = new Dictionary<Color, Texture2D>();

        /// <summary>
        /// A copy of the gray material with its textures replaced by a flat
        /// colour. A dull one has its emission, gloss and shimmer turned off.
        /// </summary>
        public static Material LitMaterial(Material gray, Color color, bool dull = false)
        {
            if (gray == null) return null;
            // A cached entry that has since been destroyed compares equal to null and is rebuilt.
            if (litCache.TryGetValue((gray, color, dull), out var cached) && cached != null) return cached;

            if (!colorTex.TryGetValue(color, out var tex) || tex == null)
            {
                // Point filtering keeps the four equal pixels a flat colour.
                tex = new Texture2D(2, 2) { filterMode = FilterMode.Point };
                tex.SetPixels(Enumerable.Repeat(color, 4).ToArray());
                tex.Apply();
                colorTex[color] = tex;
            }

            // Copies the gray material so its other settings carry over; the name records the
            // colour and whether it is dull.
            var m = new Material(gray) { name = (dull ? "WKMap_GlowDull_" : "WKMap_GlowLit_") + ColorUtility.ToHtmlStringRGB(color) };
            foreach (string p in m.GetTexturePropertyNames())
            {
                // Only texture slots already filled are replaced.
                if (m.GetTexture(p) == null) continue;

                // Detail maps carry no colour; replacing them would strip the shading.
                string lp = p.ToLowerInvariant();
                if (lp.Contains("noise") || lp.Contains("normal") || lp.Contains("bump")) continue;

                // A dull material gets a black emission texture, so it does not glow.
                m.SetTexture(p, dull && lp.Contains("emis") ? Texture2D.blackTexture : tex);
            }
            if (dull)
            {
                // Zeroes every emission colour and every emission, gloss, smoothness, metal and
                // specular float, then turns off the _EMISSION keyword.
                foreach (string p in m.GetPropertyNames(MaterialPropertyType.Vector))
                    if (p.ToLowerInvariant().Contains("emis")) m.SetColor(p, Color.black);
                foreach (string p in m.GetPropertyNames(MaterialPropertyType.Float))
                {
                    string lp = p.ToLowerInvariant();
                    if (lp.Contains("emis") || lp.Contains("gloss") || lp.Contains("smooth") || lp.Contains("metal") || lp.Contains("spec"))
                        m.SetFloat(p, 0f);
                }
                m.DisableKeyword("_EMISSION");
            }
            // These shader properties are set only where the material has them; lit copies get
            // emission 3 and shimmer 1, dull copies 0.
            if (m.HasProperty("_EmissionMultiplier")) m.SetFloat("_EmissionMultiplier", dull ? 0f : 3f);
            if (m.HasProperty("_ShimmerColor")) m.SetColor("_ShimmerColor", color);
            if (m.HasProperty("_Shimmer")) m.SetFloat("_Shimmer", dull ? 0f : 1f);
            if (m.HasProperty("_ShimmerSpeed")) m.SetFloat("_ShimmerSpeed", 2f);
            if (m.HasProperty("_ShimmerFrequency")) m.SetFloat("_ShimmerFrequency", 1f);

            // Stored under the same key the lookup above uses, so later calls return this
            // instance.
            litCache[(gray, color, dull)] = m;
            return m;
        }

        /// <summary>
        /// Puts a coloured lamp 0.4 units in front of and just above a lit
        /// hold, so the colour also shows around it.
        /// </summary>
        public static GameObject MakeLamp(Transform hold, Color color)
        {
            var lampObject = new GameObject("glow_lamp");
            // Parented without keeping world position, then placed in world space 0.4 along the
            // hold's forward and 0.01 up.
            lampObject.transform.SetParent(hold, false);
            lampObject.transform.position = hold.position + hold.forward * 0.4f + Vector3.up * 0.01f;

            var lamp = lampObject.AddComponent<CL_Lamp>();
            lamp.lampActive = true;
            // The lamp reaches 2.5 units in the given colour at full intensity.
            lamp.range = lamp.curRange = 2.5f;
            lamp.startColor = lamp.color = color;
            lamp.intensity = 1f;
            lamp.attentuation = 1;
            lamp.emissiveMult = 1f;
            lamp.bypassLightmap = 1f;
            lamp.fadeStart = lamp.fadeTarget = 1f;
            return lampObject;
        }
    }
}
