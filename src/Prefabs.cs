using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.Events;
namespace WKMapLoader;

internal static class Prefabs
{
    /// <summary>
    /// Keys match regardless of case.
    /// </summary>
    internal static readonly Dictionary<string, (string Level, string Path)> List = new(StringComparer.OrdinalIgnoreCase) {
        ["prop_vendingmachine"]               = ("M1_Silos_Air_01",                              "Entities (1)/Prop_VendingMachine"),
        ["prop_vendingmachine_t2"]            = ("M3_Habitation_Shaft_Intro",                    "Entities/Props/Prop_VendingMachine_T2"),
        ["prop_vendingmachine_big"]           = ("M5_Nest_Endless_Breakroom_01",                 "Entities/Facility/Prop_VendingMachine_Big"),
        ["prop_vendingmachine_02"]            = ("Campaign_Interlude_Abyss_To_Nest_01_SafeArea", "Entities/Props/Facility/Prop_VendingMachine_02"),
        ["prop_rationvendor"]                 = ("M3_Habitation_Shaft_Intro",                    "Entities/Props/Prop_RationVendor"),
        ["prop_winevendor"]                   = ("M5_Nest_Endless_Breakroom_01",                 "Entities/Facility/Prop_WineVendor"),
        ["prop_diskvendor"]                   = ("M3_Habitation_Shaft_Intro",                    "Entities/Props/Prop_DiskVendor"),
        ["prop_diskvendor_2x"]                = ("M3_Habitation_Shaft_Intro",                    "Entities/Props/Prop_DiskVendor_2x"),
        ["prop_atm"]                          = ("M3_Habitation_Shaft_Intro",                    "Entities/Props/Prop_ATM_01"),
        ["prop_recycler"]                     = ("M3_Habitation_Shaft_Intro",                    "Entities/Props/Prop_Recycler"),
        ["prop_equipmentlocker_01"]           = ("M3_Habitation_Shaft_Intro",                    "Entities/Props/Prop_EquipmentLocker_01"),
        ["prop_equipmentlocker_02"]           = ("M3_Habitation_Shaft_Intro",                    "Entities/Props/Prop_EquipmentLocker_02"),
        ["prop_itemprinter"]                  = ("M3_Habitation_Shaft_Intro",                    "Entities/Props/Prop_ItemPrinter"),
        ["prop_upgradeconsole_main"]          = ("M3_Habitation_Shaft_Intro",                    "Entities/Props/Prop_UpgradeConsole_Main"),
        ["prop_upgradeconsole_main_perkonly"] = ("M2_Pipeworks_Break_01",                        "Entities (1)/Props/Prop_UpgradeConsole_Main_PerkOnly"),
        ["prop_upgradeconsole_main_blue"]     = ("Campaign_Interlude_Abyss_To_Nest_01_SafeArea", "Entities/Props/Prop_UpgradeConsole_Main_Blue"),
        ["prop_upgradeconsole_main_endless"]  = ("M1_Silos_SafeArea_Endless_01",                 "Entities (1)/Props/Prop_UpgradeConsole_Main_Endless"),
        ["prop_upgradeconsole_nodisk"]        = ("Campaign_Interlude_Sink_To_Pipeworks_01",      "Prop_UpgradeConsole_NoDisk"),
        ["prop_upgradeconsole_big"]           = ("Campaign_Interlude_Nest_To_Core_01_SafeArea",  "Entities/Props/Prop_UpgradeConsole_Big Variant"),
        ["prop_upgradeconsole_experimental"]  = ("M1_Silos_SafeArea_01",                         "Entities (1)/Prop_UpgradeConsole_Experimental"),
        ["prop_upgradeconsole_screenanddisk"] = ("MX_Playground",                                "New Stuff/Testing/Prop_UpgradeConsole_ScreenAndDisk"),
        ["prop_upgradeconsole_training"]      = ("T1_Foundations_Start_01",                      "Entities/Props/Prop_UpgradeConsole_Training"),
        ["handhold_basic"]                    = ("M1_Silos_Storage_06",                          "M1_Basic_06/Level_Hull/Level-Handhold-Root/handhold:basic:02.001"),
        ["hazard_caustic_pool"]               = ("M1_Silos_Broken_01",                            "Hazard_CausticDamageZone"),

        ["silo_door_frame_in"]               = ("M1_Silos_Broken_01",                           "M1_Broken_01/Level_Hull/LU_Transition_Entrance_01"),
        ["silo_door_frame_out"]              = ("M1_Silos_Broken_01",                           "M1_Broken_01/Level_Hull/LU_Transition_Exit_01"),
        ["silo_door"]                        = ("M1_Silos_Broken_01",                           "SiloDoor (1)"),

        ["handhold_piton"]                   = ("M1_Silos_Storage_11",                          "M1_Basic_11/Level GEO/Silo-Handhold-Root/handhold:basic:piton_01.011"),

        ["crate_large"]                       = ("M1_Silos_Storage_11",                          "Entities (1)/Props/Prop_Crate_Large_01.02"),
        ["crate_small"]                       = ("M1_Silos_Storage_11",                          "Entities (1)/Props/Prop_Crate_Small_01.01"),
    };

    private static readonly Dictionary<string, AsyncOperationHandle<GameObject>> loads = new();
    /// <summary>
    /// This count only goes up, once per copy made, and it feeds the copy's name and ids.
    /// </summary>
    private static int count;
    private const int MaxRoots = 40;
    private const int MaxRootSize = 3000;

    // "wall" as the second argument: lay the piece against the wall at the spot
    internal static Quaternion? Wall(string[] args, Transform spot)
    {
        if (args.Length <= 1 || !args[1].Equals("wall", StringComparison.OrdinalIgnoreCase)) return null;
        return spot.rotation;
    }

    // third argument: a scale factor, 1 unless it is a positive number
    internal static float Size(string[] args)
    {
        // "abc", "0", "-2" and "1,5" all give 1. Only an invariant-culture positive number such as
        // "1.5" is used.
        if (args.Length <= 2 || !(F(args[2]) > 0f)) return 1f;
        return F(args[2]);
    }

    static float F(string x) =>
        float.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out var a) ? a : 0f;

    static IEnumerable<string> Names => List.Keys;

    public static string Find(string name)
    {
        var have = Names;
        var hit = have.FirstOrDefault(k => k.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (hit != null) return hit;
        // For a name that isn't an exact key, every word must appear in the key, ignoring "prop",
        // and the shortest such key wins. "vending" gives prop_vendingmachine, and "vending big"
        // gives prop_vendingmachine_big. A name of only "prop" gives null.
        var words = name.ToLowerInvariant().Split(new[] { '_', '-', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                        .Where(w => w != "prop").ToArray();
        return words.Length == 0 ? null
            : have.Where(k => words.All(k.ToLowerInvariant().Contains)).OrderBy(k => k.Length).FirstOrDefault();
    }

    public static Transform Source(string name)
    {
        // The name must already be a key in List, as Find returns.
        var (scene, path) = List[name];
        GameObject level = null;
        try
        {
            var holder = CL_AssetManager.GetLevelAsset(scene, "");
            if (holder?.level != null) level = holder.level.gameObject;
            else if (holder?.levelAssetReference != null)
            {
                // Each level is loaded once and its handle is kept, so later placements from the
                // same level don't load it again.
                if (!loads.TryGetValue(scene, out var h))
                    loads[scene] = h = Addressables.LoadAssetAsync<GameObject>(holder.levelAssetReference.RuntimeKey);
                level = h.WaitForCompletion();
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning($"placeprefab: level '{scene}': {e.Message}"); }
        if (level == null) { Plugin.Log.LogWarning($"placeprefab: level '{scene}' not found"); return null; }
        var t = level.transform.Find(path);
        // Transform.Find treats every '/' as a step. This finds a path by comparing full joined
        // names instead, taking the first match.
        if (t == null) t = level.GetComponentsInChildren<Transform>(true).FirstOrDefault(x => PathIn(x, level.transform) == path);
        if (t == null) Plugin.Log.LogWarning($"placeprefab: '{path}' not in level '{scene}'");
        return t;
    }

    static string PathIn(Transform t, Transform root)
    {
        var p = t.name;
        // The root's own name is left out, matching the paths in List.
        for (var x = t.parent; x != null && x != root; x = x.parent) p = x.name + "/" + p;
        return p;
    }

    // `wall` set: lay the piece flat against the wall, centred on the spot
    // anything else: stand it on the floor at the spot, facing where the player is looking
    public static GameObject Place(string name, Vector3 at, Vector3 facing, Transform near,
                                   Quaternion? wall = null, float size = 1f)
    {
        var key = Find(name);
        if (key == null) { Plugin.Say($"placeprefab: nothing called '{name}'."); return null; }
        var src = Source(key);
        if (src == null) { Plugin.Say($"placeprefab: couldn't get '{key}' from the game."); return null; }
        // copy under an inactive holder so nothing on it starts before it is set up
        var hold = new GameObject("placeprefab_hold");
        // The holder stays inactive until after it is destroyed. The copy only wakes when it is
        // reparented into the level, after ids, stock and links are set, so its startup code sees
        // the finished setup.
        hold.SetActive(false);
        var go = UnityEngine.Object.Instantiate(src.gameObject, hold.transform);
        go.name = $"{key}_{++count}";
        go.SetActive(true);
        // This keeps the tilt the piece had in its level, with the level root's own rotation taken
        // out. Position is set later.
        go.transform.SetPositionAndRotation(Vector3.zero, Quaternion.Inverse(src.root.rotation) * src.rotation);
        // The holder sits at the origin with scale 1, so this reproduces the world scale the piece
        // had in its level, times the requested size.
        go.transform.localScale = src.lossyScale * size;
        // pair every copied component with its original so links elsewhere in the level can be followed
        var pairs = new Dictionary<UnityEngine.Object, UnityEngine.Object>();
        // Pairing relies on the copy having the same children and components in the same order as
        // the source. It has to run before linked parts are added under the copy.
        Pair(src, go.transform, pairs);
        if (wall != null)
        {
            go.transform.rotation = wall.Value * go.transform.rotation;
            var hits = Corners(go);
            if (hits.Count > 0)
            {
                // This moves the centre of the drawn meshes' box onto the spot. Corners with x
                // from 1 to 3 and a spot x of 5 shift the piece by 3.
                go.transform.position += at - new Vector3(
                    (hits.Min(p => p.x) + hits.Max(p => p.x)) / 2f,
                    (hits.Min(p => p.y) + hits.Max(p => p.y)) / 2f,
                    (hits.Min(p => p.z) + hits.Max(p => p.z)) / 2f);
            }
            else go.transform.position = at; // no mesh: just put it at the spot
        }
        else
        {
            // spin about world up until its front is the way the player is looking
            var front = go.transform.rotation * (Quaternion.Inverse(src.rotation) * Front(src));
            // The turn is only about world up, so any tilt from the level is kept.
            go.transform.rotation = Quaternion.AngleAxis(Vector3.SignedAngle(Flat(front), Flat(facing), Vector3.up), Vector3.up) * go.transform.rotation;
            var hits = Corners(go);
            // stand it on whatever the ground is right here, so a vendor over a drop doesn't float
            float ground = Physics.Raycast(at + Vector3.up * 0.5f, Vector3.down, out var gh, 8f,
                                           ~0, QueryTriggerInteraction.Ignore) ? gh.point.y : at.y;
            if (hits.Count > 0)
            {
                var centre = new Vector3(
                    (hits.Min(p => p.x) + hits.Max(p => p.x)) / 2f,
                    hits.Min(p => p.y),
                    (hits.Min(p => p.z) + hits.Max(p => p.z)) / 2f);
                // The bottom of the box is set on the ground, with its x and z centre on the spot.
                go.transform.position += new Vector3(at.x - centre.x, ground - centre.y, at.z - centre.z);
            }
            else go.transform.position = new Vector3(at.x, ground, at.z);
        }
        // This runs after the copy is positioned, so Corners measured only the piece and not the
        // linked parts added here.
        var exported = Roots(src, go, pairs);
        // This comes after Roots so that linked parts copied from the level also get this copy's
        // ids.
        SetUp(go, count);
        // a handhold marker only becomes a working handhold through the handhold manager:
        // try it under its original name, then under a plain one, and give it back its own name afterwards
        if (src.name.StartsWith("handhold", StringComparison.OrdinalIgnoreCase) && go.GetComponent<CL_Handhold>() == null)
        {
            var shown = go.name;
            try
            {
                var hh = WorldLoader.instance?.GetHandholdManager();
                // LoadHandholds scans the holder, and the marker's name decides whether it is
                // recognised.
                go.name = src.name; hh?.LoadHandholds(hold);
                if (go.GetComponent<CL_Handhold>() == null)
                {
                    go.name = "handhold";
                    hh?.LoadHandholds(hold);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning($"placeprefab: {shown}: handhold not converted: {e.Message}"); }
            // This restores the numbered name whether or not conversion worked.
            go.name = shown;
        }
        Stock.Apply(go, near);
        var level = near == null ? null : near.GetComponentInParent<M_Level>()?.transform;
        // World pose is kept. With no level found, the piece goes to the scene root.
        go.transform.SetParent(level, true);
        // The copy was moved out first, so destroying the holder leaves it alone.
        UnityEngine.Object.Destroy(hold);
        foreach (var rec in go.GetComponentsInChildren<ENV_Recycler>(true)) rec.SetActive(true);
        Plugin.Log.LogInfo($"placeprefab: {go.name} at {go.transform.position}" + (exported > 0 ? $", with {exported} linked part(s) from its level" : ""));
        return go;
    }

    // copy along the parts of the source level that the piece links to, so those links still work on the copy
    static int Roots(Transform src, GameObject go, Dictionary<UnityEngine.Object, UnityEngine.Object> pairs)
    {
        var done = new List<GameObject>();
        var wave = new List<GameObject> { go };
        // Each copied part can point at further parts of the same level, so links are followed outward a few steps.
        // Whatever can't be brought along is left as it was and named in the log.
        var skipped = new HashSet<Transform>();
        // At most 4 rounds of following links, stopping early when nothing new turns up or
        // MaxRoots parts have been copied.
        for (int step = 0; step < 4 && wave.Count > 0 && done.Count < MaxRoots; step++)
        {
            var found = new List<Transform>();
            foreach (var part in wave)
                foreach (var c in part.GetComponentsInChildren<Component>(true))
                    if (c != null && c is not Transform)
                        Links.Each(c, o =>
                        {
                            var e = o is Component oc ? oc.transform : (o as GameObject)?.transform;
                            // Only objects from the piece's own level are followed, and each is
                            // queued once.
                            if (e != null && e.root == src.root && !pairs.ContainsKey(o) && !skipped.Contains(e) && !found.Contains(e)) found.Add(e);
                            return o;
                        });
            wave = new List<GameObject>();
            // Groups before their parts, so a part whose group is brought along is copied only
            // inside it.
            foreach (var r in found.OrderBy(t => t.GetComponentsInParent<Transform>(true).Length))
            {
                // An earlier entry in this pass may already have copied this one as a child.
                if (pairs.ContainsKey(r.gameObject)) continue;
                // the level's own transform or anything holding the piece would drag the whole level in; one this big is too much to bring
                if (done.Count >= MaxRoots || r == r.root || src.IsChildOf(r) || r.GetComponent<M_Level>() != null || r.GetComponentsInChildren<Transform>(true).Length > MaxRootSize)
                {
                    skipped.Add(r);
                    continue;
                }
                // as it sits in the level, so it faces the same way relative to the piece
                var copy = UnityEngine.Object.Instantiate(r.gameObject, go.transform);
                copy.name = r.name;
                // The copy stands in for src, so a part's pose relative to src becomes its local
                // pose under the copy.
                copy.transform.localPosition = src.InverseTransformPoint(r.position);
                copy.transform.localRotation = Quaternion.Inverse(src.rotation) * r.rotation;
                var srcScale = src.lossyScale; var partScale = r.lossyScale;
                // For example, src at scale 2 and the part at scale 1 give a local scale of 0.5.
                copy.transform.localScale = new Vector3(partScale.x / srcScale.x, partScale.y / srcScale.y, partScale.z / srcScale.z);
                Pair(r, copy.transform, pairs);
                done.Add(copy);
                wave.Add(copy);
            }
        }
        if (skipped.Count > 0)
            Plugin.Log.LogInfo($"placeprefab: {go.name}: links left pointing at its level: " + string.Join(", ",
                skipped.Select(x => x.name + (x == x.root || x.GetComponent<M_Level>() != null ? " (the level)"
                    : src.IsChildOf(x) ? " (a group holding it)" : " (too big)")).Take(8)));
        // With nothing copied, no link needs redirecting.
        if (done.Count == 0) return 0;
        // links to anything that was copied have to point at the copy rather than back into the source level
        foreach (var comp in go.GetComponentsInChildren<Component>(true))
            if (comp != null && comp is not Transform)
                Links.Each(comp, o => pairs.TryGetValue(o, out var n) ? n : o);
        return done.Count;
    }

    static void Pair(Transform a, Transform b, Dictionary<UnityEngine.Object, UnityEngine.Object> map)
    {
        map[a.gameObject] = b.gameObject;
        var ac = a.GetComponents<Component>(); var bc = b.GetComponents<Component>();
        // Missing components (null) are skipped, but pairing stays by position.
        for (int i = 0; i < ac.Length && i < bc.Length; i++)
            if (ac[i] != null && bc[i] != null) map[ac[i]] = bc[i];
        for (int i = 0; i < a.childCount && i < b.childCount; i++) Pair(a.GetChild(i), b.GetChild(i), map);
    }

    // these keep saved state under an id, so every copy gets its own
    static void SetUp(GameObject go, int n)
    {
        // n is the running placement count, so ids differ only within one session's count.
        var id = "WKMAP_" + n;
        foreach (var c in go.GetComponentsInChildren<OS_Computer_Interface>(true)) c.computerID = id;
        foreach (var c in go.GetComponentsInChildren<ENV_VendingMachine>(true)) c.vendorId = id;
        foreach (var c in go.GetComponentsInChildren<ENV_RationVendor>(true)) c.saveId = id;
        foreach (var c in go.GetComponentsInChildren<ENV_Vendor_Disk>(true)) c.id = id;
        // Lockers take a number instead. The 3rd placement gets 90003, and the string ids above
        // become "WKMAP_3".
        foreach (var c in go.GetComponentsInChildren<ENV_EquipmentLocker>(true)) c.lockerID = 90000 + n;
        // upgrade activators: run the outcome once, as if owned unless inverted, when it only touches the piece itself, then remove them
        foreach (var c in go.GetComponentsInChildren<UT_FacilityUpgrade_Activator>(true))
        {
            var owned = !c.invert;
            var chosen = owned ? c.ownedEvent : c.notOwnedEvent;
            // The outcome runs only if every target it calls lies inside the copy. A null event
            // counts as inside but invokes nothing.
            if (Inside(chosen, go)) chosen?.Invoke();
            if (c.disableIfNotOwned) c.gameObject.SetActive(owned);
            // Removed at once, so the activator never applies its own owned check to the copy.
            UnityEngine.Object.DestroyImmediate(c);
        }
        // spawn chances: no roll on start, and always spawn when asked
        foreach (var c in go.GetComponentsInChildren<UT_SpawnChance>(true))
        {
            c.checkOnStart = false;
            c.spawnSettings = new SpawnTable.SpawnSettings { spawnChance = 1f };
        }
        // a copy must not switch IronKnuckle mode
        foreach (var c in go.GetComponentsInChildren<UT_IronKnuckleModeEnable>(true)) UnityEngine.Object.DestroyImmediate(c);
    }

    static bool Inside(UnityEvent e, GameObject root)
    {
        if (e == null) return true;
        for (int i = 0; i < e.GetPersistentEventCount(); i++)
        {
            var t = e.GetPersistentTarget(i) is Component oc ? oc.transform : (e.GetPersistentTarget(i) as GameObject)?.transform;
            // A missing target, or one outside the piece, means the event reaches beyond the copy.
            if (t == null || !t.IsChildOf(root.transform)) return false;
        }
        return true;
    }

    // where an object wants the player to be, which isn't necessarily where its front is pointing (the console screen)
    static Vector3 Front(Transform src)
    {
        var computer = src.GetComponentInChildren<OS_Computer_Interface>(true);
        var level = src.GetComponentInParent<M_Level>(true);
        // The fallbacks are the console's player spot, then the level spawn, then the level root.
        var want = computer != null && computer.playerPosition != null ? computer.playerPosition.position
                 : level != null && level.spawnPosition != null ? level.spawnPosition.position
                 : src.root.position;
        var toThem = Flat(want - src.position);
        // the axis pointing most towards them is the front
        return new[] { src.forward, -src.forward, src.right, -src.right, src.up, -src.up }
               .OrderByDescending(a => Vector3.Dot(Flat(a), toThem)).First();
    }

    static List<Vector3> Corners(GameObject go)
    {
        var pts = new List<Vector3>();
        foreach (var mf in go.GetComponentsInChildren<MeshFilter>(true))
        {
            if (mf.sharedMesh == null) continue;
            var r = mf.GetComponent<Renderer>();
            // only meshes that are actually drawn count
            if (r is null || !r.enabled) continue;
            // Everything here sits under the inactive holder, so activeInHierarchy is false for
            // all of it. Only activeSelf up to the piece tells hidden parts apart.
            if (!OnUnder(mf.transform, go.transform)) continue;
            var b = mf.sharedMesh.bounds;
            // The bits of i pick the side of each axis. i = 5 is (+x, -y, +z).
            for (int i = 0; i < 8; i++)
                pts.Add(mf.transform.TransformPoint(b.center + Vector3.Scale(b.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
        }
        return pts;
    }

    static bool OnUnder(Transform t, Transform root)
    {
        while (t != null && t != root) { if (!t.gameObject.activeSelf) return false; t = t.parent; }
        return true;
    }

    /// <summary>
    /// Vectors shorter than 0.001 are too short to give a direction, so forward is used instead.
    /// </summary>
    static Vector3 Flat(Vector3 v) { v.y = 0; return v.sqrMagnitude > 1e-6f ? v.normalized : Vector3.forward; }
}
