/*
 * Loads map files (.glb, .gltf, .obj) from plugin folders and turns them into a one-level run of
 * the game, and adds console commands and hotkeys to manage them. LoadMap finds the file with
 * FindMapPath. BuildHolder samples the floor under the player, prepares the blockout material and
 * calls BuildTemplate, which turns each tagged part into objects under an inactive template; the
 * result is registered as the only level of a private asset database. Generation is then
 * restarted, and AfterGeneration keeps the shared busy flag set until the world reports loaded.
 * Each frame Update re-registers commands on a new console, ticks the map session, toggles map
 * fog, detects entry into a map_ level and resets the player after a fall. The material fields
 * (blockout, its source, tints, overrides) are shared by map building and the mapmat command.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace WKMapLoader
{
    [BepInPlugin("rentenex.wkmaploader", "WK Map Loader", "1.3.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Assigned in Awake; Say and the static helpers write through it, so they must not run
        /// before Awake.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;
        internal static Plugin Instance;
        /// <summary>
        /// Key under which the single custom asset database is added to and removed from
        /// CL_AssetManager; Register and Unregister must use the same value.
        /// </summary>
        private const string DatabaseId = "wkcustommaps";

        // Dark Machine textures tile once per this many map units.
        private const float UvScale = 1f;
        // Basic handholds: flat upward faces up to this angle double as ledges.
        private const float LedgeMaxUpAngle = 60f;
        private const float LedgeHeight = 0.1f; // hang band, roughly a knuckle tall
        /// <summary>
        /// Base name of the last map file that parsed. F8 and a bare 'loadmap' reload it.
        /// BuildHolder updates it only after a successful read, so a broken file leaves the
        /// previous name in place.
        /// </summary>
        private string lastMap = "example";
        /// <summary>
        /// The 'maps' folder beside the plugin DLL, created in Awake. It is the first folder
        /// searched and the output folder for generated dev courses and blast logs.
        /// </summary>
        private string mapsDir;
        /// <summary>
        /// Root of the current map, kept inactive and across scene loads. BuildTemplate destroys it
        /// and builds a new one on every load, so only one map template exists at a time.
        /// </summary>
        private GameObject template;
        /// <summary>
        /// Null until the first Register and again after any scene change (Unregister), so the next
        /// Register creates and adds a fresh database.
        /// </summary>
        private WKAssetDatabase database;
        /// <summary>
        /// Console that already holds this plugin's commands. When CommandConsole.instance is a
        /// different object, or this is cleared by ForceCommandRefresh, Update registers everything
        /// again.
        /// </summary>
        private CommandConsole registeredConsole;
        /// <summary>
        /// Negative infinity means no fall reset at all. BuildTemplate sets it to 6 units below the
        /// lowest mesh bounds of the map.
        /// </summary>
        private float fallResetY = float.NegativeInfinity;
        /// <summary>
        /// Once the new input system throws, this stays true and KeyDown uses legacy input for the
        /// rest of the session.
        /// </summary>
        private bool newInputFailed;
        internal string LastMapInfo = "No map loaded yet.";
        /// <summary>
        /// True from LoadMap's coroutine start until the world loads or 30 s pass. While set,
        /// LoadMap is ignored and neither map entry nor fall reset is checked.
        /// </summary>
        private bool busy;
        private ConfigEntry<bool> devTools;
        /// <summary>
        /// Level object for which CheckEnteredMap already ran. Comparing by reference makes entry
        /// fire once per loaded level instance.
        /// </summary>
        private M_Level enteredLevel;
        /// <summary>
        /// Clone of a game material whose colour textures are replaced by the generated tile. Null
        /// before the first map and briefly during 'mapmat reset'.
        /// </summary>
        private Material blockoutMat;
        /// <summary>
        /// Game material that blockoutMat was cloned from. It is used to reuse the clone when the
        /// source is unchanged, and to stand in when the player is standing on one of this plugin's
        /// own WKMap_ materials.
        /// </summary>
        private Material blockoutSource;
        /// <summary>
        /// Names of the texture properties that received the blockout tile; TintedBlockout swaps
        /// only these on its clones.
        /// </summary>
        private readonly List<string> blockoutTexProps = new List<string>();
        private Dictionary<string, Material> gameMats;
        /// <summary>
        /// Tinted clones keyed by the 8-bit-snapped colour. It is cleared whenever a new blockout
        /// is made, since every tint is a copy of the blockout.
        /// </summary>
        private readonly Dictionary<Color, Material> tintCache = new Dictionary<Color, Material>();
        /// <summary>
        /// Property/value pairs from 'mapmat'. They are applied again to every blockout created
        /// later, so they survive map reloads.
        /// </summary>
        private readonly Dictionary<string, string> matOverrides = new Dictionary<string, string>();
        /// <summary>
        /// Case-insensitive, so each missing wk_ material name is reported once per session however
        /// many parts use it.
        /// </summary>
        private readonly HashSet<string> warnedMats = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Order is priority: when one folder holds the same base name in several formats,
        /// AllMapFiles keeps the earliest, e.g. cyan.glb over cyan.obj.
        /// </summary>
        private static readonly string[] MapExts = { ".glb", ".gltf", ".obj" };

        private void Awake()
        {
            Log = Logger;
            Instance = this;
            // Info.Location is the plugin DLL path, so the folder sits beside the DLL wherever the
            // plugin was installed.
            mapsDir = Path.Combine(Path.GetDirectoryName(Info.Location), "maps");
            Directory.CreateDirectory(mapsDir);
            // Any active-scene change drops the custom database; the next BuildHolder registers a
            // new one through the creation branch of Register.
            SceneManager.activeSceneChanged += (_, __) => Unregister();
            var harmony = new Harmony("rentenex.wkmaploader");
            // The blast-logging patch is applied only if this is on at startup. Dev commands and
            // per-frame tracking read the value again each time they run.
            devTools = Config.Bind("Dev", "DevTools", false,
                "Extra console commands for measuring jumps and blasts (jumpstats, rebarcourse, boomcourse, boomreport, boomclear, mapmat, winseq).");
            if (devTools.Value)
            {
                BoomLog.Init(mapsDir);
                // Each patch group has its own try, so a failing group disables only its own
                // feature and the rest still apply.
                try { harmony.PatchAll(typeof(ExplosionLogPatch)); }
                catch (Exception e) { Log.LogWarning("Boom logging disabled: " + e.Message); }
            }
            // Always patched; Update switches FogPatch.Active so the change only applies while in
            // a custom map.
            try { harmony.PatchAll(typeof(FogPatch)); }
            catch (Exception e) { Log.LogWarning("Fog patch failed (fog stays default): " + e.Message); }
            try
            {
                // One try for the whole group: if an earlier PatchAll throws, the later ones in
                // this group are not applied.
                harmony.PatchAll(typeof(CustomModeGenerationPatch));
                harmony.PatchAll(typeof(TabGroupStartPatch));
                harmony.PatchAll(typeof(GamemodeTextPatch));
                harmony.PatchAll(typeof(MapLevelLookupPatch));
            }
            catch (Exception e) { Log.LogWarning("Custom menu patches failed (no CUSTOM tab): " + e.Message); }
            try
            {
                // Same grouping as the menu patches: a failure here stops the remaining stock
                // patches but leaves the others.
                harmony.PatchAll(typeof(Stock.PerkCardsPatch));
                harmony.PatchAll(typeof(Stock.PerkPickPatch));
                harmony.PatchAll(typeof(Stock.NoneBuyPatch));
                harmony.PatchAll(typeof(Stock.NoneFreePatch));
                harmony.PatchAll(typeof(Stock.VendingPatch));
            }
            catch (Exception e) { Log.LogWarning("Stock patches failed (machines keep the game's stock): " + e.Message); }
            Log.LogInfo("WK Map Loader loaded. Maps folder: " + mapsDir);
        }

        private void Unregister()
        {
            // Nothing was registered, so there is nothing to remove.
            if (database == null) return;
            try { CL_AssetManager.RemoveDatabase(DatabaseId); }
            catch (Exception e) { Log.LogWarning("RemoveDatabase failed: " + e.Message); }
            database = null;
        }

        private void Update()
        {
            // The console object can be replaced while the game runs; registering on every new
            // instance keeps the commands available.
            if (CommandConsole.instance != null && CommandConsole.instance != registeredConsole)
            {
                registeredConsole = CommandConsole.instance;
                RegisterCommands();
            }

            // lastMap starts as "example", so F8 before any load looks for a map with that name.
            if (KeyDown(Key.F8, KeyCode.F8)) LoadMap(lastMap);
            if (KeyDown(Key.F9, KeyCode.F9)) BackToSpawn();

            // May be null outside a run. The tracking and session calls below receive it
            // regardless.
            var player = ENT_Player.playerObject;
            if (devTools.Value)
            {
                RebarCourse.Track(player);
                BoomLog.Track(player);
            }
            if (InCustomMap())
            {
                MapSession.Tick(player);
            }
            else
            {
                // Called every frame while outside a map, not just once on leaving.
                MapSession.OnLeftMap();
            }

            FogPatch.Active = InCustomMap();
            CheckEnteredMap();
            // Skipped while busy, because positions are in flux during generation. fallResetY
            // stays negative infinity until a map is built, so the comparison fails before that.
            if (!busy && player != null && player.transform.position.y < fallResetY && InCustomMap()) ResetToStart();
        }

        internal static bool InCustomMap()
        {
            // Null-conditional chain: no loader, no current level or no level component all give
            // null and so "not in a custom map".
            var level = WorldLoader.instance?.GetCurrentLevel()?.GetLevel();
            // Relies on the map_ prefix that BuildTemplate gives every template; any level named
            // that way counts as custom.
            return level != null && level.levelName.StartsWith("map_");
        }

        private void ResetToStart()
        {
            MapSession.OnFall();
        }

        /// <summary>
        /// Clearing the remembered console makes the next Update register every command again,
        /// including MapApi commands added since.
        /// </summary>
        internal void ForceCommandRefresh() { registeredConsole = null; }

        private void RegisterCommands()
        {
            var ic = CultureInfo.InvariantCulture;
            CommandConsole.AddCommand("maps", _ => ListMaps(), true);
            // Arguments are joined with spaces, so 'loadmap my map' searches for a map named "my
            // map"; with no arguments lastMap is reloaded.
            CommandConsole.AddCommand("loadmap", args => LoadMap(args.Length > 0 ? string.Join(" ", args) : lastMap), true);
            CommandConsole.AddCommand("mapspawn", _ => BackToSpawn(), true);
            CommandConsole.AddCommand("mapinfo", _ => Say(LastMapInfo), true);
            CommandConsole.AddCommand("mapfog", args =>
            {
                if (args.Length > 0 && float.TryParse(args[0], NumberStyles.Float, ic, out var s))
                {
                    FogPatch.MapFogScale = Mathf.Max(0f, s);
                    // The echo below shows MapFog when it is set, otherwise FogPatch.MapFogScale;
                    // clearing MapFog lets the console value show and apply.
                    MapSession.MapFog = null; // the console overrides the map's own setting
                }
                Say($"Map fog = {MapSession.MapFog ?? FogPatch.MapFogScale:0.##}x the game's fog (custom maps only).");
            }, true);
            CommandConsole.AddCommand("mapambient", args =>
            {
                if (args.Length > 0)
                {
                    // Ambient gives null for a missing, unparsable or non-positive value, so
                    // 'mapambient 0' turns it off. A second word 'bright' selects world-brightness
                    // mode instead of a light offset.
                    MapSession.MapAmbient = Ambient(args);
                    MapSession.AmbientAsBright = args.Length > 1 && args[1].ToLowerInvariant() == "bright";
                }
                Say(MapSession.MapAmbient is float a
                    ? $"Map ambient = +{a:0.###} ({(MapSession.AmbientAsBright ? "world brightness" : "light offset")})."
                    : "Map ambient off.");
            }, true);
            CommandConsole.AddCommand("dumptextures", _ => DumpTextures(), true);
            CommandConsole.AddCommand("presets", _ => Say(Presets.List()), true);
            CommandConsole.AddCommand("setpreset", args => Say(Presets.Set(args)), true);
            CommandConsole.AddCommand("removepreset", args => Say(Presets.Remove(args)), true);
            // The delegate is copied into a loop-local variable so each registered lambda calls
            // its own handler.
            foreach (var kv in MapApi.commands)
            {
                var run = kv.Value;
                CommandConsole.AddCommand(kv.Key, args => run(args), true);
            }
            // Dev commands are added only if DevTools is on when this registration runs.
            if (!devTools.Value) return;
            CommandConsole.AddCommand("winseq", args =>
            {
                // 'winseq stop' returns before the speed and in-map checks run.
                if (args.Length > 0 && args[0] == "stop") { MapSession.Teleport(null); return; }
                // A numeric first argument sets the fly speed, with a floor of 1, before the win
                // sequence starts; e.g. 'winseq 0.2' flies at 1.
                if (args.Length > 0 && float.TryParse(args[0], NumberStyles.Float, ic, out var speed))
                    MapSession.WinFlySpeed = Mathf.Max(1f, speed);
                if (!InCustomMap()) { Say("winseq only works inside a custom map."); return; }
                MapSession.Win();
            }, true);
            CommandConsole.AddCommand("jumpstats", _ => RebarCourse.ToggleJumpStats(), true);
            CommandConsole.AddCommand("rebarcourse", args =>
            {
                // Defaults are 6 bars, limit 0.3 and gap 30; the bar count is clamped, so
                // 'rebarcourse 20' gives 12 bars and 'rebarcourse 1' gives 2.
                int bars = args.Length > 0 && int.TryParse(args[0], out var b) ? Mathf.Clamp(b, 2, 12) : 6;
                float limit = args.Length > 1 && float.TryParse(args[1], NumberStyles.Float, ic, out var l) ? l : 0.3f;
                float gap = args.Length > 2 && float.TryParse(args[2], NumberStyles.Float, ic, out var g) ? g : 30f;
                var name = RebarCourse.Generate(mapsDir, bars, limit, gap);
                // Generate returns null when it produced nothing, and then no load is attempted.
                if (name != null) LoadMap(name);
            }, true);
            CommandConsole.AddCommand("boomcourse", args =>
            {
                // The test flag is set before generating, so it affects the course written by this
                // call.
                BoomCourse.TestMode = args.Length > 0 && args[0] == "test";
                LoadMap(BoomCourse.Generate(mapsDir, 0f));
            }, true);
            CommandConsole.AddCommand("boomreport", _ => BoomLog.Report(), true);
            CommandConsole.AddCommand("boomclear", _ => BoomLog.Clear(), true);
            CommandConsole.AddCommand("mapmat", MapMatCommand, true);
        }

        internal IEnumerable<string> AllMapFiles()
        {
            // Search order: this plugin's own maps folder, then every folder named 'maps' anywhere
            // under the plugins path, then each direct subfolder of the plugins path.
            var dirs = new List<string> { mapsDir };
            try
            {
                // If the scan throws, the warning is logged and only the plugin's own maps folder
                // is searched.
                dirs.AddRange(Directory.GetDirectories(Paths.PluginPath, "maps", SearchOption.AllDirectories)
                    .Where(d => !string.Equals(Path.GetFullPath(d), Path.GetFullPath(mapsDir), StringComparison.OrdinalIgnoreCase)));
                dirs.AddRange(Directory.GetDirectories(Paths.PluginPath));
            }
            catch (Exception e) { Log.LogWarning("Map folder scan failed: " + e.Message); }

            // Full paths are de-duplicated case-insensitively and missing folders dropped. Files
            // are then grouped by folder plus base name, and each group keeps the extension
            // earliest in MapExts. The sequence is lazy, so each caller rescans the disk.
            return dirs.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(Directory.Exists).SelectMany(d => Directory.GetFiles(d))
                .Where(f => MapExts.Contains(Path.GetExtension(f).ToLowerInvariant()))
                .GroupBy(f => Path.Combine(Path.GetDirectoryName(f), Path.GetFileNameWithoutExtension(f)),
                    StringComparer.OrdinalIgnoreCase)
                .Select(g => g.OrderBy(f => Array.IndexOf(MapExts, Path.GetExtension(f).ToLowerInvariant())).First());
        }

        internal string FindMapPath(string name)
        {
            // A name that ends in a map extension must match the full file name; any other name
            // matches the base name. Both are case-insensitive.
            bool hasExt = MapExts.Contains(Path.GetExtension(name).ToLowerInvariant());
            // The first folder in search order wins when two folders hold the same name. Since
            // AllMapFiles already dropped lower-priority formats, 'cyan.obj' finds nothing when
            // cyan.glb sits beside it, while 'cyan' finds the .glb.
            return AllMapFiles().FirstOrDefault(f =>
                string.Equals(hasExt ? Path.GetFileName(f) : Path.GetFileNameWithoutExtension(f), name,
                    StringComparison.OrdinalIgnoreCase));
        }

        private void ListMaps()
        {
            // Distinct merges maps with the same base name in different folders into one entry.
            var names = AllMapFiles().Select(Path.GetFileNameWithoutExtension).Distinct().ToArray();
            Say(names.Length == 0 ? "No maps (.glb) in " + mapsDir : "Maps: " + string.Join(", ", names));
        }

        private void LoadMap(string name)
        {
            // A load requested while generation is still pending is dropped without a message.
            if (busy) return;
            var player = ENT_Player.playerObject;
            var loader = WorldLoader.instance;
            if (player == null || loader == null) { Say("No run active - start a run first."); return; }

            var path = FindMapPath(name);
            // The message is followed by the current map list to help correct the name.
            if (path == null) { Say("Map not found: " + name); ListMaps(); return; }

            var holder = BuildHolder(path);
            // BuildHolder already reported why the file could not be read.
            if (holder == null) return;

            // The run is restarted with exactly one preloaded level, and the player is placed at
            // that level's start.
            var p = new WorldLoader.GenerationParameters
            {
                generationType = WorldLoader.GenerationParameters.GenerationType.Level,
                endType = WorldLoader.GenerationParameters.ReachEndType.ExitToNextLevel,
                preloadLevels = new List<M_Level.LevelAssetHolder> { holder },
                setPlayerPositionToStartLevel = true,
            };

            // BuildHolder has already set lastMap, so this names the map being loaded rather than
            // the previous one.
            Say($"Loading map '{lastMap}'...");
            loader.RestartGenerationFromLevelList(p);
            // The coroutine runs synchronously up to its first yield, so busy is already true when
            // this call returns.
            StartCoroutine(AfterGeneration());
        }

        internal void LoadMapSoon(string name)
        {
            // The name is checked now so a typo is reported at once; the actual load waits a
            // frame.
            if (FindMapPath(name) == null) { Say("Map not found: " + name); return; }
            StartCoroutine(Deferred());
            IEnumerator Deferred()
            {
                yield return null; // loading from inside a console command tears the scene mid-execution
                LoadMap(name);
            }
        }

        // A .txt file next to the map with a line 'hidden' (maps/cyan.glb + maps/cyan.txt).
        internal static bool IsHiddenMap(string mapPath)
        {
            try
            {
                var hide = Path.Combine(Path.GetDirectoryName(mapPath), Path.GetFileNameWithoutExtension(mapPath) + ".txt");
                // Any line that is 'hidden' after trimming, in any case, hides the map. A missing
                // or unreadable file leaves it visible.
                return File.Exists(hide) && File.ReadAllLines(hide).Any(l => string.Equals(l.Trim(), "hidden", StringComparison.OrdinalIgnoreCase));
            }
            catch { return false; }
        }

        private IEnumerator AfterGeneration()
        {
            busy = true;
            // At least one frame passes before WorldLoader.isLoaded is polled.
            yield return null;
            // Real time since startup, so the 30 s limit is not stretched or shrunk by the game's
            // time scale.
            float timeout = Time.realtimeSinceStartup + 30f;
            while (!WorldLoader.isLoaded && Time.realtimeSinceStartup < timeout) yield return null;
            // Cleared on timeout too, so a stuck generation does not block further loads.
            busy = false;
            if (!WorldLoader.isLoaded) { Say("Generation did not finish within 30s - check BepInEx log."); yield break; }
            Say($"Map '{lastMap}' ready. F8 = reload, F9 = back to spawn.");
        }

        internal M_Level.LevelAssetHolder BuildHolder(string path)
        {
            var player = ENT_Player.playerObject;
            // Rebuilt on every load so wk_ names resolve against the materials loaded right now.
            BuildGameMaterialCatalog();

            // With no player the map is built on layer 0 and the floor material comes from
            // FallbackWallMaterial.
            int solidLayer = 0;
            Material floorMat = null;
            if (player != null) SampleFloor(player, out solidLayer, out floorMat);
            // Inside a map the floor is one of our own materials; the game material its blockout
            // was cloned from stands in for it.
            if (floorMat != null && floorMat.name.StartsWith("WKMap_")) floorMat = blockoutSource;
            if (floorMat == null) floorMat = FallbackWallMaterial();
            // This has to happen before BuildTemplate, whose material resolution reads blockoutMat
            // and the tint cache.
            MakeBlockoutMaterial(floorMat);

            // Captured before the new template is built; the new level copies its region and
            // subregion, which stay null when there is no current level.
            var current = WorldLoader.instance?.GetCurrentLevel()?.GetLevel();
            M_Level level;
            try { level = BuildTemplate(path, player, solidLayer); }
            catch (Exception e) { Say("Could not read " + Path.GetFileName(path) + ": " + e.Message); Log.LogError(e); return null; }
            // Set only after the file parsed, so a broken map does not replace the F8 target.
            lastMap = Path.GetFileNameWithoutExtension(path);

            var holder = M_Level.LevelAssetHolder.GetNewHolderFromLevel(level);
            holder.region = current != null ? current.region : null;
            holder.subregion = current != null ? current.subRegion : null;
            Register(holder);
            return holder;
        }

        private Material FallbackWallMaterial()
        {
            // Preference goes to a catalogued material on the SHDR_Base shader that has a main
            // texture; otherwise any scene MeshRenderer's material is used. The result may be
            // null, and then MakeBlockoutMaterial leaves blockoutMat as it was.
            var m = gameMats?.Values.FirstOrDefault(x => x != null && x.shader != null
                && x.shader.name == "Dark Machine/SHDR_Base" && x.mainTexture != null);
            if (m == null)
            {
                var any = UnityEngine.Object.FindAnyObjectByType<MeshRenderer>();
                if (any == null) return null;
                m = any.sharedMaterial;
            }
            return m;
        }

        // Fires once per custom-map visit, when the level finishes loading: clears the
        // death goo and starts the map session.
        private void CheckEnteredMap()
        {
            // Waits until no load is pending and the world reports loaded, so the level checked
            // below is the new one.
            if (busy || !WorldLoader.isLoaded) return;
            var level = WorldLoader.instance?.GetCurrentLevel()?.GetLevel();
            // Non-map levels and the level already handled are ignored, so this runs once per map
            // visit.
            if (level == null || level == enteredLevel || !level.levelName.StartsWith("map_")) return;
            enteredLevel = level;
            Log.LogInfo($"Entered custom map '{level.levelName}' at {level.transform.position}; player at {ENT_Player.playerObject?.transform.position}, spawn {level.spawnPosition?.position}");
            // Called with an empty argument array.
            if (DEN_DeathFloor.instance != null) DEN_DeathFloor.instance.DeathGooGoAway(Array.Empty<string>());
            MapSession.OnEnterLevel(level.transform);
        }

        internal void BackToSpawn()
        {
            var level = WorldLoader.instance?.GetCurrentLevel()?.GetLevel();
            // spawnPosition is the 'spawn' marker that BuildTemplate creates, so this works only
            // in levels built by this plugin.
            if (level == null || !level.levelName.StartsWith("map_") || level.spawnPosition == null)
            { Say("Not in a custom map."); return; }
            ENT_Player.playerObject?.Teleport(level.spawnPosition.position, level.spawnPosition.rotation, false);
        }

        private void Register(M_Level.LevelAssetHolder holder)
        {
            // Empty string (not null): AddNewDatabase calls GetGuid() on every holder,
            // and a null reference there fails silently and skips the CUSTOM menu.
            holder.levelAssetReference = new AssetReferenceGameObject("");

            // First registration: the database is created, protected from unused-asset unloading,
            // given non-null list fields, then added. Later calls replace its only holder and ask
            // the manager to refresh, so the database always lists exactly one level.
            if (database == null)
            {
                database = ScriptableObject.CreateInstance<WKAssetDatabase>();
                database.hideFlags = HideFlags.DontUnloadUnusedAsset;
                FillNullLists(database);
                database.id = DatabaseId;
                database.levelAssets.Add(holder);
                CL_AssetManager.AddNewDatabase(DatabaseId, database);
            }
            else
            {
                database.levelAssets.Clear();
                database.levelAssets.Add(holder);
                CL_AssetManager.RefreshDatabaseList();
            }
        }

        private M_Level BuildTemplate(string path, ENT_Player player, int solidLayer)
        {
            // Presets are loaded for this map before its file is parsed.
            Presets.LoadForMap(path);
            // Only .obj goes to ObjReader; .glb and .gltf both go to GlbReader.
            var map = path.EndsWith(".obj", StringComparison.OrdinalIgnoreCase) ? ObjReader.Read(path) : GlbReader.Read(path);
            // Thrown exceptions reach BuildHolder's catch, which reports the file and returns
            // null.
            if (map.Parts.Count == 0) throw new Exception("file has no objects");

            // The old template is destroyed only after the new file parsed, so a failed read keeps
            // the old map intact.
            if (template != null) Destroy(template);
            // Session state is reset before the part loop, since tags below write godmode,
            // ambient, fog and notes into it.
            MapSession.ResetForNewMap();
            string map_name = Path.GetFileNameWithoutExtension(path);
            string folder = Path.GetDirectoryName(path);
            Vars.MapName = map_name;
            template = new GameObject("map_" + map_name);
            // Kept inactive and across scene loads; the level is built from it through the asset
            // holder.
            template.SetActive(false);
            DontDestroyOnLoad(template);
            var root = template.transform;

            // Collects the handholds and ledges; ConvertHandholds processes this group once all
            // parts are built.
            var holds = new GameObject("grip_group").transform;
            holds.SetParent(root, false);

            // Both helpers compare only Tags.Word of each tag, so arguments after the word do not
            // affect the match.
            bool Has(MapPart p, string w) => p.Tags.Any(t => Tags.Word(t) == w);
            string Find(MapPart p, string w) => p.Tags.FirstOrDefault(t => Tags.Word(t) == w);

            var spawnPart = map.Parts.FirstOrDefault(p => Has(p, "spawn"));
            // Only the 'legacystart' part closest to the spawn gains a 'start' tag. With no spawn
            // part every distance counts as 0, so the first legacystart in file order is chosen.
            if (map.Legacy)
            {
                // Legacy maps: the 'legacystart' part nearest the spawn becomes the start zone.
                map.Parts.Where(p => Has(p, "legacystart")).OrderBy(p => spawnPart == null ? 0f
                    : (p.WorldCenter - spawnPart.WorldCenter).sqrMagnitude).FirstOrDefault()?.Tags.Add("start");
                // Every part then loses 'legacystart', leaving just the added 'start' on the
                // chosen one.
                foreach (var p in map.Parts) p.Tags.Remove("legacystart");
            }

            Vector3? spawnPos = null, exitPos = null;
            Quaternion spawnRot = Quaternion.identity;
            var bounds = new Bounds();
            bool any = false;
            int solids = 0, handholds = 0, decos = 0, ledges = 0, lights = 0, triggers = 0;
            // Sorted and case-insensitive, so the report lists each tag-on-part pair once, in
            // order.
            var unknown = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var part in map.Parts)
            {
                foreach (var t in part.Tags)
                    if (!Tags.Known(Tags.Word(t))) unknown.Add($"'{t}' on '{part.Name}'");
                var pos = part.WorldCenter;

                // One godmode part anywhere applies to the whole map.
                if (Has(part, "godmode")) MapSession.GodmodeMap = true; // map-wide: no dying on this map, period
                var ambTag = Find(part, "ambient");
                // Each ambient tag overwrites the value, so the last one in part order wins; an
                // invalid or non-positive value switches ambient off.
                if (ambTag != null) MapSession.MapAmbient = Ambient(Tags.Args(ambTag));
                var fogTag = Find(part, "fog");
                // A negative fog value is clamped to 0; an unparsable one leaves the previous
                // value.
                if (fogTag != null && float.TryParse(Tags.Args(fogTag)[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var fogScale))
                    MapSession.MapFog = Mathf.Max(0f, fogScale);

                // Spawn parts are consumed here and never built. With several of them, the last
                // one's position and facing win.
                if (Has(part, "spawn"))
                {
                    spawnPos = pos;
                    // Legacy maps face along the part's forward, newer maps along its back.
                    var f = Vector3.ProjectOnPlane(part.Rotation * (map.Legacy ? Vector3.forward : Vector3.back), Vector3.up);
                    // The direction is flattened onto the horizontal plane so only yaw remains; a
                    // direction pointing straight up or down flattens to nearly zero and falls
                    // back to identity.
                    spawnRot = f.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(f) : Quaternion.identity;
                    continue;
                }
                // Exit parts are also consumed and not built; the last one wins.
                if (Has(part, "exit"))
                {
                    exitPos = pos;
                    continue;
                }
                var noteTag = Find(part, "note");
                if (noteTag != null)
                {
                    // A tag 'note a' on map 'cave' reads cave_a.txt from the map's folder; if that
                    // file is missing the note text is empty.
                    string notePath = Path.Combine(folder, map_name + "_" + Tags.Args(noteTag)[0] + ".txt");
                    MapSession.NotesLocal.Add((pos, File.Exists(notePath) ? File.ReadAllText(notePath) : ""));
                    continue;
                }
                var pointTag = Find(part, "point");
                // Point parts become empty positioned objects carrying a MapPoint id, with no
                // mesh.
                if (pointTag != null)
                {
                    var point = new GameObject(part.Name);
                    point.transform.SetParent(root, false);
                    point.transform.localPosition = pos;
                    point.transform.localRotation = part.Rotation;
                    point.AddComponent<MapPoint>().id = Tags.Args(pointTag)[0];
                    continue;
                }

                // A part is a light if tagged light or lamp, or if its file gives a light colour.
                // Lamp parts also keep their mesh; the others stop here.
                bool wantsLight = Has(part, "light") || Has(part, "lamp") || part.LightColor != null;
                if (wantsLight)
                {
                    AddLight(root, part, pos, Find(part, Has(part, "lamp") ? "lamp" : "light"), map.MatColors);
                    lights++;
                    if (!Has(part, "lamp")) continue;
                }

                bool isMesh = part.HasMesh;
                // Parts without a mesh are skipped unless they are a zone, a start area or carry a
                // MapApi tag, which need an object to attach to.
                if (!isMesh && !Has(part, "zone") && !Has(part, "start")
                    && !part.Tags.Any(t => MapApi.tags.ContainsKey(Tags.Word(t)))) continue;
                GameObject go;
                if (isMesh)
                {
                    // BuildMesh also bumps the matching counter and may add a ledge.
                    go = BuildMesh(part, root, holds, player, solidLayer, map.MatColors, ref solids, ref handholds, ref decos, ref ledges);
                }
                else
                {
                    go = new GameObject(part.Name);
                    go.transform.SetParent(root, false);
                    go.transform.localPosition = part.Position;
                    go.transform.localRotation = part.Rotation;
                }

                if (isMesh)
                {
                    // Only mesh parts count toward the bounds. With no mesh parts the bounds stay
                    // empty at the origin, so the default spawn is (0, 1.5, 0) and the fall line
                    // is y = -6.
                    var b = part.WorldBounds();
                    if (any) bounds.Encapsulate(b); else { bounds = b; any = true; }
                }

                // Priority when a part has several: button, then pad, then zone.
                var trigKind = Has(part, "button") ? MapTrigger.Kind.Button
                    : Has(part, "pad") ? MapTrigger.Kind.Pad
                    : Has(part, "zone") ? MapTrigger.Kind.Zone
                    : MapTrigger.Kind.None;
                bool isStart = Has(part, "start");
                if (trigKind != MapTrigger.Kind.None || isStart)
                {
                    // Buttons get their extra setup before the trigger component is added.
                    if (trigKind == MapTrigger.Kind.Button) Buttons.Make(go, player, solidLayer);
                    var trig = go.AddComponent<MapTrigger>();
                    trig.kind = trigKind;
                    trig.onStart = isStart;
                    trig.actions = part.Tags.Where(Tags.IsAction).ToArray();
                    trig.boxCenter = Vector3.zero;
                    // The trigger box is the mesh's local size, or a 2-unit cube for parts with no
                    // mesh.
                    trig.boxSize = isMesh ? part.LocalBounds().size : Vector3.one * 2f;
                    triggers++;
                }

                var nameTag = Find(part, "name");
                if (nameTag != null)
                {
                    var lab = go.AddComponent<MapLabel>();
                    lab.title = Tags.Text(Tags.Rest(nameTag));
                    // Every 'description' tag on the part becomes one line, in tag order.
                    lab.description = string.Join("\n", part.Tags.Where(t => Tags.Word(t) == "description")
                        .Select(t => Tags.Text(Tags.Rest(t))));
                }

                var titleTag = Find(part, "title");
                if (titleTag != null) go.AddComponent<MapTitle>().text = Tags.Text(Tags.Rest(titleTag));

                if (isMesh)
                {
                    var signTag = Find(part, "sign");
                    if (signTag != null)
                    {
                        var sign = go.AddComponent<MapSign>();
                        sign.text = Tags.Text(Tags.Rest(signTag));
                        sign.size = part.LocalBounds().size;
                    }
                }

                if (Has(part, "itemstock") || Has(part, "perkstock") || Has(part, "cardreader"))
                {
                    var st = go.AddComponent<MapStock>();
                    st.items = Stock.Names(part.Tags, "itemstock");
                    st.perks = Stock.Names(part.Tags, "perkstock");
                    // The card reader is on unless a cardreader tag says 'off', so an itemstock or
                    // perkstock tag alone also enables it.
                    st.cardReader = !part.Tags.Any(t => Tags.Word(t) == "cardreader" && Tags.Rest(t).Equals("off", StringComparison.OrdinalIgnoreCase));
                }

                // Tags registered through MapApi run their handlers on the built object.
                foreach (var t in part.Tags)
                {
                    // Each tag with a registered handler runs it; a handler that throws is logged
                    // and the remaining tags still run.
                    if (!MapApi.tags.TryGetValue(Tags.Word(t), out var apply)) continue;
                    try { apply(new MapPartInfo
                    {
                        GameObject = go, Name = part.Name, Tags = part.Tags, MapName = map_name, Scale = part.Scale, SolidLayer = solidLayer,
                        LocalBounds = isMesh ? new Bounds(Vector3.zero, part.LocalBounds().size) : default,
                    }); }
                    catch (Exception e) { Log.LogError($"Tag '{t}' on '{part.Name}': {e}"); }
                }
            }

            // Without a spawn part the player starts 1.5 units above the top centre of the map
            // bounds; e.g. bounds centre (4, 2, 6) with top y 10 gives (4, 11.5, 6).
            var spawn = spawnPos ?? new Vector3(bounds.center.x, bounds.max.y + 1.5f, bounds.center.z);
            var exit = exitPos ?? new Vector3(bounds.center.x, bounds.max.y, bounds.center.z);

            var spawnT = Marker(root, "spawn", spawn);
            spawnT.localRotation = spawnRot;
            // The entrance marker sits at the template's origin.
            var entranceT = Marker(root, "entrance", Vector3.zero);
            var exitT = Marker(root, "exit", exit);

            var level = template.AddComponent<M_Level>();
            FillNullLists(level);
            level.levelName = template.name;
            level.spawnPosition = spawnT;
            level.levelEntrance = entranceT;
            level.levelExit = exitT;
            // Marks the level as the last level of the run.
            level.lastLevel = true;

            // Runs after every part is built, so it sees all the handholds and ledges under
            // grip_group.
            ConvertHandholds(holds.gameObject, player, solidLayer);
            // e.g. a lowest mesh point at y = -2 puts the reset line at y = -8.
            fallResetY = bounds.min.y - 6f;

            // Shown by the 'mapinfo' command. Only the first 20 unknown tags are listed; the
            // remainder appears as a count.
            LastMapInfo = $"Map '{map_name}' ({Path.GetExtension(path)}): {map.Parts.Count} objects - {solids} solid, " +
                $"{handholds} handholds, {decos} other, {ledges} with ledges, {lights} lights, {triggers} triggers; " +
                $"size {bounds.size:0}; spawn {(spawnPos.HasValue ? "set" : "auto")}" +
                (unknown.Count > 0 ? "\nUnknown tags (ignored): " + string.Join(", ", unknown.Take(20)) +
                    (unknown.Count > 20 ? $" ... +{unknown.Count - 20}" : "") : "");
            Log.LogInfo(LastMapInfo);
            if (unknown.Count > 0) Say($"{unknown.Count} unknown tag(s) - type 'mapinfo' to see them.");
            return level;
        }

        // LocalPosition is in the parent's space, so pass the output of part.Rotation * v.
        private GameObject BuildMesh(MapPart part, Transform root, Transform holds, ENT_Player player, int solidLayer,
            Dictionary<string, Color> matColors, ref int solids, ref int handholds, ref int decos, ref int ledges)
        {
            // Same word-only match as in BuildTemplate, bound to this part.
            bool Has(string w) => part.Tags.Any(t => Tags.Word(t) == w);

            // A zone is always treated as deco, and an enemy wall as invisible, so those flags
            // also drive the collider and counter choices below.
            bool isZone = Has("zone");
            bool isHandhold = Has("handhold");
            bool isDeco = (Has("deco") || Has("lamp")) || isZone;
            bool isEnemyWall = Has("enemywall");
            bool isInvisible = Has("invisible") || isEnemyWall;

            var local = part.LocalBounds();
            // The 'handhold_' prefix is what ConvertHandholds looks for in object names; colons in
            // part names are replaced with underscores.
            var go = new GameObject(isHandhold ? "handhold_" + part.Name.Replace(':', '_') : part.Name);
            go.layer = solidLayer;
            go.transform.SetParent(isHandhold ? holds : root, false);
            // The rotation is applied to the bounds centre because the vertices are rebuilt around
            // that centre.
            go.transform.localPosition = part.Rotation * local.center;
            go.transform.localRotation = part.Rotation;

            // Verts are re-centred on the bounds so LocalPosition places the real center.
            var mesh = ObjReader.BuildMesh(part, local.center, UvScale, out var matSlots);
            // A zone without deco gets neither renderer nor collider; its trigger box comes from
            // the part bounds in BuildTemplate.
            if (isZone && !Has("deco")) return go; // start areas etc have no body

            var mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;
            // Each material slot resolves to a game material or a (tinted) blockout.
            if (!isInvisible)
            {
                var mr = go.AddComponent<MeshRenderer>();
                // One material per mesh slot, in slot order.
                mr.sharedMaterials = matSlots.Select(m => ResolveMaterial(m, matColors)).ToArray();
            }

            if (!isDeco)
            {
                // Deco parts, including zones and lamps, get no collider.
                go.AddComponent<MeshCollider>().sharedMesh = mesh;
            }

            // 'pass' handholds get MapPass and no solid core; other non-deco handholds get a solid
            // core; deco handholds get neither.
            if (isHandhold && Has("pass"))
            {
                go.AddComponent<MapPass>();
            }
            else if (isHandhold && !isDeco)
            {
                Buttons.SolidCore(go, solidLayer);
            }

            // Enemy-only walls go on the Ignore Raycast layer.
            if (isEnemyWall && !isDeco) go.layer = EnemyWallLayer;

            // Only plain solids get ledges: handholds, deco, invisible, smooth, button and pad
            // parts are left out.
            bool simple = !isHandhold && !isDeco && !isInvisible && !Has("smooth") && !Has("button") && !Has("pad");
            if (simple)
            {
                // "Basic" handholds: plain solids get a thin ledge collider on their
                // near-flat upward faces, parented to the handhold group.
                var ledge = ObjReader.BuildLedgeMesh(part, local.center,
                    Quaternion.Inverse(part.Rotation) * Vector3.up, LedgeMaxUpAngle, LedgeHeight);
                // The world up vector is turned into the part's own space so the angle test is
                // made against real up. A null result means the part has no face flat enough.
                if (ledge != null)
                {
                    var lgo = new GameObject("handhold:basic:ledge") { layer = solidLayer };
                    lgo.transform.SetParent(holds, false);
                    // grip_group sits at the template origin with no rotation, so copying the
                    // mesh's local pose places the ledge exactly over it.
                    lgo.transform.localPosition = go.transform.localPosition;
                    lgo.transform.localRotation = part.Rotation;
                    lgo.AddComponent<MeshCollider>().sharedMesh = ledge;
                    ledges++;
                }
            }

            // A deco handhold is counted as a handhold, not as deco.
            if (isHandhold) handholds++;
            else if (isDeco || isInvisible) decos++;
            else solids++;
            return go;
        }

        private static Transform Marker(Transform parent, string name, Vector3 localPos)
        {
            var t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.localPosition = localPos;
            return t;
        }

        private static void ApplyMatOverride(Material m, string prop, string value)
        {
            // Properties the material lacks are skipped silently, before any parsing.
            if (m == null || !m.HasProperty(prop)) return;
            // If the index lookup fails the value is treated as a float.
            int idx = m.shader.FindPropertyIndex(prop);
            var type = idx >= 0 ? m.shader.GetPropertyType(idx) : ShaderPropertyType.Float;
            if (type == ShaderPropertyType.Texture)
            {
                // Texture values accept 'none', 'white' or 'black'; any other word sets the grey
                // texture.
                m.SetTexture(prop, value == "none" ? null
                    : value == "white" ? Texture2D.whiteTexture
                    : value == "black" ? Texture2D.blackTexture : Texture2D.grayTexture);
            }
            else if (type == ShaderPropertyType.Color || type == ShaderPropertyType.Vector)
            {
                // Colour and vector properties get a grey of the given level, e.g. '_Color 0.5'
                // sets (0.5, 0.5, 0.5, 1). An unparsable number throws to the caller.
                float f = float.Parse(value, CultureInfo.InvariantCulture);
                m.SetColor(prop, new Color(f, f, f));
            }
            else m.SetFloat(prop, float.Parse(value, CultureInfo.InvariantCulture));
        }

        // Every material we have created and therefore need to touch when mapmat changes.
        private IEnumerable<Material> MapMaterials()
        {
            // A set, so a material found both in the cache and on a renderer is changed only once.
            var set = new HashSet<Material>();
            if (blockoutMat != null) set.Add(blockoutMat);
            foreach (var m in tintCache.Values) if (m != null) set.Add(m);
            // Also catches WKMap materials that are still on renderers but no longer in the tint
            // cache.
            foreach (var r in UnityEngine.Object.FindObjectsOfType<MeshRenderer>())
                foreach (var m in r.sharedMaterials)
                    if (m != null && m.name.StartsWith("WKMap")) set.Add(m);
            return set;
        }

        private void MapMatCommand(string[] args)
        {
            // The blockout only exists after a map was built.
            var cur = blockoutMat;
            if (cur == null) { Say("Load a custom map first."); return; }
            if (args.Length == 0)
            {
                var ic = CultureInfo.InvariantCulture;
                // With no arguments, every shader property of the blockout is listed with its type
                // and current value.
                for (int i = 0; i < cur.shader.GetPropertyCount(); i++)
                {
                    string n = cur.shader.GetPropertyName(i);
                    var t = cur.shader.GetPropertyType(i);
                    string v = t == ShaderPropertyType.Texture ? (cur.GetTexture(n) ? cur.GetTexture(n).name : "none")
                        : t == ShaderPropertyType.Color || t == ShaderPropertyType.Vector ? cur.GetColor(n).ToString()
                        : cur.GetFloat(n).ToString("0.###", ic);
                    Say($"{n} ({t}) = {v}");
                }
                return;
            }
            // 'reset' clears stored overrides and builds a fresh blockout from the game material for
            // the next load; live materials keep their values until a reload.
            if (args[0] == "reset") { matOverrides.Clear(); blockoutMat = null; MakeBlockoutMaterial(blockoutSource); Say("Material overrides cleared - F8 to reload."); return; }
            if (args.Length < 2) { Say("mapmat <property> <value>"); return; }
            try
            {
                int n = 0;
                // n counts every material visited, including ones without the property.
                foreach (var m in MapMaterials()) { ApplyMatOverride(m, args[0], args[1]); n++; }
                // Stored after applying, so blockout materials created later get it too.
                matOverrides[args[0]] = args[1];
                Say($"{args[0]} = {args[1]} on {n} map materials.");
            }
            catch (Exception e) { Say("mapmat failed: " + e.Message); }
        }

        private Material MakeBlockoutMaterial(Material source)
        {
            if (source == null) return null;
            // The cached clone is reused only when it came from the same game material.
            if (blockoutMat != null && blockoutSource == source) return blockoutMat;

            var m = new Material(source);
            m.name = "WKMap_Blockout";

            var tex = MakeBlockoutTexture(Color.white);
            var log = new List<string>();
            // Tints are copies of the old blockout, so they become stale and are dropped.
            blockoutTexProps.Clear();
            tintCache.Clear();
            // Each non-empty texture slot is sorted by name: e.g. _BumpMap becomes none,
            // _EmissionMap becomes black, _MainTex gets the tile; slots containing 'noise' keep
            // their texture.
            foreach (var prop in m.GetTexturePropertyNames())
            {
                if (m.GetTexture(prop) == null) continue;
                string p = prop.ToLowerInvariant();
                if (p.Contains("noise"))
                {
                    // Dissolve masks: a white texture would burn the whole mesh away.
                    log.Add(prop + "=kept");
                }
                else if (p.Contains("normal") || p.Contains("bump"))
                {
                    m.SetTexture(prop, null); // a flat noise normal map would ripple the whole wall
                    log.Add(prop + "=none");
                }
                else if (p.Contains("emiss") || p.Contains("glow"))
                {
                    m.SetTexture(prop, Texture2D.blackTexture);
                    log.Add(prop + "=black");
                }
                else
                {
                    m.SetTexture(prop, tex);
                    // Scale 1 and offset 0 on each tiled slot, so the tile repeats once per UV
                    // unit from the mesh builder.
                    m.SetTextureScale(prop, Vector2.one);
                    m.SetTextureOffset(prop, Vector2.zero);
                    blockoutTexProps.Add(prop);
                    log.Add(prop + "=blockout");
                }
            }
            Log.LogInfo($"Blockout material from '{source.name}' (shader '{source.shader.name}'): {string.Join(", ", log)}");

            // The noise-dissolve materials pulse between texture and black.
            foreach (var f in new[] { "_Shimmer", "_ShimmerOver", "_ShimmerSpeed", "_ShimmerFrequency" })
                if (m.HasProperty(f)) m.SetFloat(f, 0f);

            // Stored mapmat values are applied last so they win over the settings above.
            foreach (var ov in matOverrides) ApplyMatOverride(m, ov.Key, ov.Value);
            blockoutSource = source;
            return blockoutMat = m;
        }

        // Game materials by name, for 'wk_<name>' materials in maps.
        private void BuildGameMaterialCatalog()
        {
            // Case-insensitive, to match wk_ names however they are capitalised.
            gameMats = new Dictionary<string, Material>(StringComparer.OrdinalIgnoreCase);
            foreach (var mat in Resources.FindObjectsOfTypeAll<Material>())
            {
                // This plugin's own materials are left out so a map cannot refer to them.
                if (mat == null || mat.name.StartsWith("WKMap_")) continue;
                // The ' (Instance)' suffix is stripped so runtime copies match their base name;
                // the first material found under a name is kept.
                string key = mat.name.Replace(" (Instance)", "").Trim();
                if (!gameMats.ContainsKey(key)) gameMats[key] = mat;
            }
        }

        private Material ResolveMaterial(string blenderMat, Dictionary<string, Color> mtlColors)
        {
            // Unnamed slots use the plain blockout.
            if (string.IsNullOrEmpty(blenderMat)) return blockoutMat;
            // Only a three-digit numeric suffix is removed: "rock.002" becomes "rock", "rock.02"
            // stays as it is.
            string name = Regex.Replace(blenderMat, @"\.\d{3}$", ""); // blender's duplicate suffix

            if (name.StartsWith("wk_", StringComparison.OrdinalIgnoreCase))
            {
                // e.g. "wk_wall.003" looks up "wall"; if that name is missing, the slot falls
                // through to the colour lookup below.
                string key = name.Substring(3);
                if (gameMats != null && gameMats.TryGetValue(key, out var gm)) return gm;
                if (warnedMats.Add(key))
                    Say($"Game material '{key}' not found - using blockout. Run 'dumptextures' to see names.");
            }

            // The colour table is looked up with the unstripped slot name.
            if (!mtlColors.TryGetValue(blenderMat, out var kd)) return blockoutMat;
            return TintedBlockout(kd.gamma); // .mtl Kd is linear 0-1, vertex colours are sRGB
        }

        // One blockout clone per distinct colour, all sharing the blockout texture.
        private Material TintedBlockout(Color c)
        {
            // No blockout means no tints, and the slot gets null.
            if (blockoutMat == null) return null;
            // Snap to the nearest 8-bit colour so gradients and AO noise share one material.
            c = new Color(
                Mathf.Round(c.r * 255f) / 255f,
                Mathf.Round(c.g * 255f) / 255f,
                Mathf.Round(c.b * 255f) / 255f, 1f);
            if (tintCache.TryGetValue(c, out var m)) return m;
            m = new Material(blockoutMat);
            m.name = "WKMap_Tint_" + ColorUtility.ToHtmlStringRGB(c);
            var tex = MakeBlockoutTexture(c);
            // Only the slots that got the tile are swapped, so kept noise masks and blacked-out
            // emission stay as they were.
            foreach (var prop in blockoutTexProps) m.SetTexture(prop, tex);
            return tintCache[c] = m;
        }

        // "<value>" or "<value> <bright|light>" from the tag / console / MapApi.
        internal static float? Ambient(string[] args)
            => args.Length > 0 && float.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var f) && f > 0 ? (float?)f : null;

        private static void AddLight(Transform root, MapPart part, Vector3 at, string tag, Dictionary<string, Color> matColors)
        {
            var args = tag != null ? Tags.Args(tag) : Array.Empty<string>();
            // Range comes from the tag's first argument, else the file's light range, else 12;
            // e.g. 'light 8' gives range 8.
            float range = part.LightRange ?? 12f;
            if (args.Length > 0 && float.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float r)) range = r;
            var color = new Color(1f, 0.93f, 0.82f);
            string firstMat = part.FaceMats.FirstOrDefault(m => !string.IsNullOrEmpty(m));
            // Colour priority, lowest first: default warm white, then the first named face
            // material's colour, then the file's light colour, then a hex second argument; e.g.
            // 'light 8 ff0000' gives a red light.
            if (part.LightColor != null) color = part.LightColor.Value.gamma;
            else if (firstMat != null && matColors.TryGetValue(firstMat, out var kd)) color = kd.gamma;
            if (args.Length > 1 && ColorUtility.TryParseHtmlString("#" + args[1].TrimStart('#'), out var col)) color = col;
            MatTools.Lamp(root, at, color, range).name = "maplight_" + part.Name;
        }

        /// <summary>
        /// NameToLayer gives -1 for a missing layer; that is clamped to layer 0.
        /// </summary>
        internal static int EnemyWallLayer =>
            Mathf.Max(0, LayerMask.NameToLayer("Ignore Raycast"));

        // Layer for handholds: the game's handhold prefab, else the first layer in the
        // player's interact mask, else the named layer, else the fallback.
        internal static int InteractLayer(ENT_Player player, int fallback)
        {
            // The first handhold type's prefab layer wins when a manager is found.
            var proto = HandholdManagerNow()?.handholdTypes?.FirstOrDefault()?.prefab;
            if (proto != null) return proto.layer;
            // Otherwise the lowest layer in the player's interact mask is used; e.g. a mask with
            // bits 3 and 5 set gives layer 3.
            if (player != null)
                for (int l = 0; l < 32; l++)
                    if ((player.interactMask.value & (1 << l)) != 0) return l;
            int named = LayerMask.NameToLayer("Interactable No Collide With Anything");
            return named >= 0 ? named : fallback;
        }

        /// <summary>
        /// Prefers the static instance, then a HandholdManager on the world loader, else null.
        /// </summary>
        private static HandholdManager HandholdManagerNow() => HandholdManager.instance != null
            ? HandholdManager.instance
            : (WorldLoader.instance != null ? WorldLoader.instance.GetComponent<HandholdManager>() : null);

        // Saves each game material's main texture as PNG plus a catalog, so maps can
        // name them as 'wk_<material>'. Textures are unreadable by default, so copies
        // are made on the GPU and encoded from there.
        private void DumpTextures()
        {
            // If a named maps folder exists on the desktop, output goes to its 'Game Textures'
            // subfolder; otherwise to texture_dump beside the plugin DLL.
            string mapsHome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "White Knuckle Maps");
            var dir = Directory.Exists(mapsHome)
                ? Path.Combine(mapsHome, "Game Textures")
                : Path.Combine(Path.GetDirectoryName(Info.Location), "texture_dump");
            Directory.CreateDirectory(dir);
            var lines = new List<string>
                { "material | texture | size | shader   (use in Blender as material name: wk_<material>)" };
            // Every material gets a catalog line, but a texture shared by several materials is
            // saved once, under the first material name in alphabetical order.
            var saved = new HashSet<Texture>();
            int n = 0;
            foreach (var mat in Resources.FindObjectsOfTypeAll<Material>().OrderBy(x => x.name))
            {
                if (mat == null || mat.shader == null || mat.name.StartsWith("WKMap_")) continue;
                string sh = mat.shader.name;
                // Interface, hidden, text and sprite shaders are skipped, as are materials without
                // a Texture2D main texture.
                if (sh.StartsWith("UI/") || sh.StartsWith("Hidden/") || sh.Contains("TextMesh")
                    || sh.StartsWith("Sprites/") || sh.StartsWith("GUI/")) continue;
                if (!mat.HasProperty("_MainTex")) continue;
                var tex = mat.GetTexture("_MainTex") as Texture2D;
                if (tex == null) continue;
                string mname = mat.name.Replace(" (Instance)", "").Trim();
                lines.Add($"{mname} | {tex.name} | {tex.width}x{tex.height} | {sh}");
                if (!saved.Add(tex)) continue;
                try
                {
                    // Characters not allowed in file names are replaced with underscores.
                    string file = Path.Combine(dir, Safe(mname) + ".png");
                    var copy = ReadableCopy(tex);
                    File.WriteAllBytes(file, copy.EncodeToPNG());
                    UnityEngine.Object.Destroy(copy);
                    n++;
                }
                catch (Exception e) { Log.LogWarning($"Could not save {mname}: {e.Message}"); }
            }
            File.WriteAllLines(Path.Combine(dir, "_catalog.txt"), lines);
            Say($"Saved {n} textures + _catalog.txt to {dir}");
        }

        private static Texture2D ReadableCopy(Texture2D src)
        {
            // Each side is capped at 2048; the blit rescales larger textures into that size.
            int w = Mathf.Min(src.width, 2048), h = Mathf.Min(src.height, 2048);
            // The GPU copy goes through a temporary render target, which can be read back even
            // when the source texture is not readable.
            var rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            var prev = RenderTexture.active;
            Graphics.Blit(src, rt);
            RenderTexture.active = rt;
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex.ReadPixels(new Rect(0, 0, w, h), 0, 0);
            tex.Apply();
            // The previous active render target is restored before the temporary one is released;
            // the caller destroys the returned copy.
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            return tex;
        }

        private static string Safe(string s) => new string(s.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch).ToArray());

        // A tinted 32x32 tile: flat fill with slight noise, darker seams on two edges.
        private static Texture2D MakeBlockoutTexture(Color tint)
        {
            // Example: an inner pixel's shade is 114 to 142 over 128, so a white tint gives
            // channels from about 142 to 177. Seam pixels are 70/128 × 160, which rounds to 88.
            const int n = 32;
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, false);
            tex.name = "WKMap_BlockoutTex";
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Repeat;
            var pixels = new Color32[n * n];
            // A fixed seed gives every tint the same noise pattern, so tinted surfaces differ only
            // in colour.
            var rng = new System.Random(1337);
            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    bool seam = x == 0 || y == 0;
                    float shade = (seam ? 70 : 128 + rng.Next(-14, 15)) / 128f; // flat fill plus AO noise, seams sink
                    // Channels are clamped to 0..255, so bright tints near 1 cannot overflow the
                    // byte.
                    byte Ch(float v) => (byte)Mathf.Clamp(Mathf.RoundToInt(v * shade * 160f), 0, 255);
                    pixels[y * n + x] = new Color32(Ch(tint.r), Ch(tint.g), Ch(tint.b), 255);
                }
            }
            tex.SetPixels32(pixels);
            // Uploads the pixels and drops the CPU copy, so the texture is not readable
            // afterwards.
            tex.Apply(false, true);
            return tex;
        }

        private static void SampleFloor(ENT_Player player, out int layer, out Material mat)
        {
            layer = 0;
            mat = null;
            // The ray starts half a unit above the player's position and goes 100 units down,
            // against the player's jump mask and ignoring triggers.
            if (Physics.Raycast(player.transform.position + Vector3.up * 0.5f, Vector3.down,
                out var hit, 100f, player.jumpMask, QueryTriggerInteraction.Ignore))
            {
                layer = hit.collider.gameObject.layer;
                // The renderer may sit on the collider's object or on one of its parents.
                var r = hit.collider.GetComponent<Renderer>() ?? hit.collider.GetComponentInParent<Renderer>();
                if (r != null) mat = r.sharedMaterial;
                Log.LogInfo($"Floor under player: '{hit.collider.name}', layer {layer} ({LayerMask.LayerToName(layer)})");
            }
            else Log.LogWarning("Nothing under the player - using layer 0.");
        }

        /// <summary>
        /// Move generated handholds to the game's handhold layer, tagged 'Handhold'
        /// with a CL_Handhold, so the grip ray and HoldingPlayer logic pick them up
        /// like real WK handholds.
        /// </summary>
        private static void ConvertHandholds(GameObject root, ENT_Player player, int fallbackLayer)
        {
            // Without a manager the prototype is null and everything below uses the fallback
            // layer.
            var manager = HandholdManagerNow();
            var protoGo = manager?.handholdTypes?.FirstOrDefault()?.prefab;
            if (protoGo != null)
            {
                string comps = string.Join(", ", protoGo.GetComponents<Component>().Select(c => c.GetType().Name));
                Log.LogInfo($"Default handhold type '{manager.handholdTypes[0].name}': layer {protoGo.layer} ({LayerMask.LayerToName(protoGo.layer)}), components [{comps}]");
                Log.LogInfo("Handhold types: " + string.Join(", ", manager.handholdTypes.Select(t => t.name)));
            }

            // Let the game set up the handholds first.
            try { manager?.LoadHandholds(root); }
            catch (Exception e) { Log.LogWarning("HandholdManager.LoadHandholds failed, patching manually: " + e.Message); }

            // Target layer for handholds: the prototype's layer if there is one, else the layer
            // the caller passed.
            int layer = protoGo != null ? protoGo.layer : fallbackLayer;
            int manual = 0;
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
            {
                // Matches any object whose name contains 'handhold' in any case, which includes
                // both 'handhold_' meshes and 'handhold:basic:ledge' colliders.
                if (!t.name.ToLowerInvariant().Contains("handhold") || t.gameObject == root) continue;
                var go = t.gameObject;
                bool changed = false;

                // An object without a collider gets a MeshCollider built from its own mesh filter.
                if (go.GetComponent<Collider>() == null) { go.AddComponent<MeshCollider>().sharedMesh = go.GetComponent<MeshFilter>()?.sharedMesh; changed = true; }
                var tagger = go.GetComponent<ObjectTagger>() ?? go.AddComponent<ObjectTagger>();
                if (!tagger.HasTag("Handhold")) { tagger.AddTag("Handhold"); changed = true; }
                if (go.GetComponent<CL_Handhold>() == null) { go.AddComponent<CL_Handhold>(); changed = true; }
                // Only fix the layer when wrong.
                int wantedLayer = player != null
                    ? ((player.interactMask.value & (1 << go.layer)) != 0 ? go.layer : layer)
                    : (go.layer == layer ? go.layer : layer); // no player: keep ours if it's the right one
                // With a player, a layer already in the interact mask is kept and any other
                // becomes the target; without a player the expression always gives the target
                // layer.
                if (go.layer != wantedLayer) { go.layer = wantedLayer; changed = true; }

                if (changed) manual++;
                // Renamed after processing; 'grip' no longer contains 'handhold', so a later pass
                // over the same group skips it.
                go.name = "grip";
            }
            if (manual > 0) Log.LogInfo($"Patched {manual} handholds manually.");
        }

        // Map objects are built by hand, so list fields the game expects to be set stay
        // null. Give every null generic list field a fresh instance.
        internal static void FillNullLists(object target)
        {
            // Walks the instance fields of the object's runtime type, public and private.
            foreach (var f in target.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                if (f.GetValue(target) != null) continue;
                var t = f.FieldType;
                // Only null generic list types are filled, e.g. a List<Transform> field; arrays
                // and fields that are already set are left alone.
                if (!t.IsGenericType || !typeof(IList).IsAssignableFrom(t)) continue;
                // Types without a parameterless constructor are skipped.
                if (t.GetConstructor(Type.EmptyTypes) != null) f.SetValue(target, Activator.CreateInstance(t));
            }
        }

        private bool KeyDown(Key key, KeyCode legacy)
        {
            // Never both: new/legacy input counts unread events differently, so
            // reading both doubled every key press.
            if (!newInputFailed)
            {
                // Any exception from the new input system switches to legacy input for good, via
                // newInputFailed.
                try { return NewInputKeyDown(key); }
                catch (Exception) { newInputFailed = true; }
            }
            try { return Input.GetKeyDown(legacy); }
            catch (Exception) { return false; }
        }

        // Separate method so the InputSystem enum types load lazily - this mod runs on games without it.
        private static bool NewInputKeyDown(Key key)
        {
            // No keyboard device counts as not pressed.
            var kb = Keyboard.current;
            return kb != null && kb[key].wasPressedThisFrame;
        }

        /// <summary>
        /// Always logs, then echoes to the console with a prefix; console errors are swallowed so
        /// messages still work when there is no console.
        /// </summary>
        internal static void Say(string msg)
        {
            Log.LogInfo(msg);
            try { CommandConsole.Log("[MapLoader] " + msg); } catch { }
        }
    }
}
