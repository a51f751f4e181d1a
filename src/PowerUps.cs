using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace WKMapLoader;

/// <summary>
/// Power-ups for the glowgame: small glowing shapes hovering mid-level that the player touches to get a buff.
/// Each running lane spawns them on a timer; <see cref="Enabled"/> picks which kinds can appear.
/// </summary>
internal static class PowerUps
{
    /// <summary>
    /// Names, Shapes, Colors and Enabled are indexed by the Kind value, so all four must stay in
    /// Kind's order and length.
    /// </summary>
    public static readonly string[] Names   = { "Stamina", "Speed boost", "Air jumps", "Elastic limbs", "Grab anything" };
    /// <summary>Shape per kind, so they read at a glance.</summary>
    public static readonly string[] Shapes  = { "blue blob", "green triangle", "yellow block", "purple tube", "green diamond" };
    public static readonly Color[] Colors = { new Color(0.25f, 0.55f, 1f), new Color(0.30f, 1f, 0.30f), new Color(1f, 0.85f, 0.15f),
                                                new Color(0.70f, 0.30f, 1f), new Color(0.10f, 0.90f, 0.60f) };
    public enum Kind { Stamina, Speed, Jump, Elastic, Grub }

    /// <summary>Which power-ups are on. All on by default.</summary>
    public static readonly bool[] Enabled = { true, true, true, true, true };
    /// <summary>How many can sit on the map at once (per lane).</summary>
    public static int MaxAtOnce = 3;
    /// <summary>Seconds between a lane's spawns.</summary>
    public static float SpawnEvery = 10f;

    const float EffectTime = 10f;     // the perks that last (speed/elastic) wear off after this
    const float PickupRange = 2.2f;
    const float Life = 20f;           // a power-up you never reach eventually fades away

    class Pickup { public GameObject go; public Kind kind; public int lane; public float born; public Vector3 home; }
    static readonly List<Pickup> live = new List<Pickup>();
    static readonly Dictionary<int, float> nextSpawn = new Dictionary<int, float>();   // lane -> time of next spawn
    /// <summary>Timed perks currently granted: the perk and when it wears off.</summary>
    static readonly List<(Perk perk, float ends)> timedPerks = new List<(Perk, float)>();

    public static bool AnyEnabled => Enabled.Any(e => e);

    /// <summary>Put a lane's power-up clock at its 5 s-in start.</summary>
    public static void StartLane(int lane)
    {
        // The first spawn comes after at most 5 s: with SpawnEvery 10 it is 5 s, with SpawnEvery 3
        // it is 3 s.
        nextSpawn[lane] = Time.time + Mathf.Min(SpawnEvery, 5f);
    }

    /// <summary>Drop a lane's power-ups.</summary>
    public static void ClearLane(int lane)
    {
        foreach (var p in live.Where(x => x.lane == lane).ToList()) { if (p.go != null) UnityEngine.Object.Destroy(p.go); live.Remove(p); }
    }

    /// <summary>Drop everything and take back the perks we granted.</summary>
    public static void Reset()
    {
        foreach (var p in live) if (p.go != null) UnityEngine.Object.Destroy(p.go);
        live.Clear();
        nextSpawn.Clear();
        var player = ENT_Player.playerObject;
        // Only perks granted by TimedPerk are taken back here; buffs and air jumps are left as
        // they are.
        foreach (var t in timedPerks) if (player != null && t.perk != null) player.RemovePerk(t.perk, false);
        timedPerks.Clear();
    }

    /// <summary>Called every frame with the lanes currently running.</summary>
    public static void Tick(IEnumerable<int> runningLanes)
    {
        float now = Time.time;
        var player = ENT_Player.playerObject;

        // Timed perks wear off on their own.
        for (int i = timedPerks.Count - 1; i >= 0; i--)
            if (now >= timedPerks[i].ends) { if (player != null && timedPerks[i].perk != null) player.RemovePerk(timedPerks[i].perk, false); timedPerks.RemoveAt(i); }

        foreach (int lane in runningLanes)
        {
            // With every kind switched off no lane spawns, and the lanes' clocks stay where they
            // were.
            if (!AnyEnabled) break;
            // A lane that never went through StartLane waits a full SpawnEvery before its first
            // spawn.
            if (!nextSpawn.TryGetValue(lane, out float due)) due = nextSpawn[lane] = now + SpawnEvery;
            if (now < due) continue;
            // The clock restarts even when the lane is full, so a freed slot is refilled at the
            // next tick, not straight away.
            nextSpawn[lane] = now + SpawnEvery;
            if (live.Count(x => x.lane == lane) >= MaxAtOnce) continue;
            Spawn(lane);
        }

        // Bob/spin the live ones and check for a touch.
        Vector3 feet = player != null ? player.transform.position + Vector3.up : Vector3.zero;
        // Without a main camera, cam falls back to the feet position, so only the feet test
        // counts.
        Vector3 cam = Camera.main != null ? Camera.main.transform.position : feet;
        // Iterates over a copy because pickups are removed from live inside the loop.
        foreach (var p in live.ToList())
        {
            if (p.go == null || now - p.born > Life) { if (p.go != null) UnityEngine.Object.Destroy(p.go); live.Remove(p); continue; }
            float age = now - p.born;
            // Bobs 0.12 up and down around home, its place under its parent; home is kept apart so
            // the bobbing never drifts.
            p.go.transform.localPosition = p.home + Vector3.up * Mathf.Sin(age * 2.0f) * 0.12f;
            p.go.transform.rotation = Quaternion.Euler(0f, age * 90f, 0f);
            if (player == null) continue;
            // A touch from the feet point or from the camera counts, whichever is closer.
            if (Mathf.Min(Vector3.Distance(feet, p.go.transform.position), Vector3.Distance(cam, p.go.transform.position)) >= PickupRange) continue;
            Apply(p.kind, player);
            UnityEngine.Object.Destroy(p.go);
            live.Remove(p);
        }
    }

    static void Spawn(int lane)
    {
        var kinds = Enumerable.Range(0, Names.Length).Where(i => Enabled[i]).ToList();
        // A power-up only appears in front of a hold in this lane's play that is not lit; with no
        // such hold the spawn is skipped.
        var holds = MapGlowHold.All.Where(h => GlowGame.InPlay(h, lane) && !h.lit).ToList();
        if (kinds.Count == 0 || holds.Count == 0) return;
        var hold = holds[UnityEngine.Random.Range(0, holds.Count)];
        var kind = (Kind)kinds[UnityEngine.Random.Range(0, kinds.Count)];
        Material tintedMat = hold.GetComponent<Renderer>()?.sharedMaterial;

        var go = new GameObject("powerup_" + kind);
        // Parented under the hold's parent with world position kept, so it moves along with that
        // part of the level.
        go.transform.SetParent(hold.transform.parent, true);
        // Placed 1.6 units in front of the hold's forward face.
        Vector3 home = hold.transform.position + hold.transform.forward * 1.6f;
        go.transform.position = home;
        go.transform.localScale *= 3f;
        go.AddComponent<MeshFilter>().sharedMesh = MeshFor(kind);
        go.AddComponent<MeshRenderer>().sharedMaterial = GlowGame.LitMaterial(tintedMat, Colors[(int)kind], byPath: true);
        live.Add(new Pickup { go = go, kind = kind, lane = lane, born = Time.time, home = go.transform.localPosition });
    }

    static void Apply(Kind kind, ENT_Player p)
    {
        switch (kind)
        {
            case Kind.Stamina:
                foreach (var hand in p.hands) hand?.SetGripStrength(999f);
                break;
            case Kind.Speed:
                TimedPerk(p, "velocity");
                break;
            case Kind.Jump:
                p.AddExtraJumpsOneTime(5);
                p.Buff(MakeBuff("wkmap_jump", "addJumpBoost", 0.5f));
                break;
            case Kind.Elastic:
                TimedPerk(p, "elastic");
                break;
            case Kind.Grub:
                p.Buff(MakeBuff("wkmap_grub", "grabAnything", 1f));
                break;
        }
        // The "10 s!" text matches EffectTime only for the timed perks; Grub also gets this text
        // even though its length comes from the buff's lose rate.
        MapSession.ShowTitle(kind == Kind.Jump ? "+5 air jumps!" : kind == Kind.Stamina ? "Stamina refilled!" : Names[(int)kind] + " 10 s!");
    }

    /// <summary>A full BuffContainer for <see cref="ENT_Player.Buff"/>, with its buff list and lose rate filled in.</summary>
    private static BuffContainer MakeBuff(string id, string buffId, float amount)
    {
        return new BuffContainer
        {
            id = id,
            buffs = new List<BuffContainer.Buff> { new BuffContainer.Buff { id = buffId, maxAmount = amount } },
            loseRate = 0.1f, loseRateEffectedByPerks = false, loseOverTime = true
        };
    }

    static void TimedPerk(ENT_Player p, string word)
    {
        // Takes the first perk whose id or title holds the word, ignoring case, so the order of
        // the asset list decides which match is used.
        var perk = CL_AssetManager.GetFullCombinedAssetDatabase().perkAssets
            ?.FirstOrDefault(k => k != null && ((k.id ?? "").ToLowerInvariant().Contains(word) || (k.title ?? "").ToLowerInvariant().Contains(word)));
        if (perk == null) { Plugin.Say("Power-up: no perk matching '" + word + "'. Perks: " + string.Join(", ", CL_AssetManager.GetFullCombinedAssetDatabase().perkAssets?.Where(k => k != null).Select(k => k.id) ?? Enumerable.Empty<string>())); return; }
        var added = p.AddPerk(perk, 1, true);
        // The perk that comes back from AddPerk is stored, because that is what RemovePerk later
        // takes off.
        timedPerks.Add((added, Time.time + EffectTime));
    }

    // ---- the pickup shapes (procedural) -------------------------------
    static readonly Dictionary<Kind, Mesh> meshes = new Dictionary<Kind, Mesh>();

    static Mesh MeshFor(Kind k)
    {
        // Meshes are built once per kind and reused. A mesh that has been destroyed reads as null,
        // so it gets rebuilt.
        if (meshes.TryGetValue(k, out var m) && m != null) return m;
        var tris = new List<Vector3>();                 // a flat triangle list, three corners per triangle
        void T(Vector3 a, Vector3 b, Vector3 c) { tris.Add(a); tris.Add(b); tris.Add(c); }
        void Q(Vector3 a, Vector3 b, Vector3 c, Vector3 d) { T(a, b, c); T(a, c, d); }
        // A flat prism from a ring of points (xy plane), thick either side of z.
        void Prism(Vector3[] ring, float hz)
        {
            var d = Vector3.forward * hz;
            for (int i = 0; i < ring.Length; i++)
            {
                var a = ring[i]; var b = ring[(i + 1) % ring.Length];
                // Side wall between corners a and b, spanning -hz to +hz.
                Q(a - d, b - d, b + d, a + d);
                // Caps are a fan from ring[0], wound in opposite directions on the two faces; this
                // only works for convex rings.
                if (i > 0 && i < ring.Length - 1) { T(ring[0] + d, ring[i + 1] + d, ring[i] + d); T(ring[0] - d, ring[i] - d, ring[i + 1] - d); }
            }
        }
        switch (k)
        {
            case Kind.Stamina:                          // a little glowing blob
            {
                int seg = 8, rings = 5;
                Vector3 P(int i, int j)
                {
                    // lat runs from pole to pole over `rings` bands. Its end values give the
                    // single poles, where quads shrink to triangles.
                    float lat = Mathf.PI * i / rings, lon = 2f * Mathf.PI * j / seg;
                    return new Vector3(Mathf.Sin(lat) * Mathf.Cos(lon) * 0.30f, Mathf.Cos(lat) * 0.24f, Mathf.Sin(lat) * Mathf.Sin(lon) * 0.30f);
                }
                // j + 1 reaches seg at the seam, and lon there is 2π, the same point as j = 0, so
                // the ring closes.
                for (int i = 0; i < rings; i++) for (int j = 0; j < seg; j++) Q(P(i, j), P(i, j + 1), P(i + 1, j + 1), P(i + 1, j));
                break;
            }
            case Kind.Speed:                            // an arrowhead
                Prism(new Vector3[] { new Vector3(0f, .3f, 0f), new Vector3(.28f, -.2f, 0f), new Vector3(-.28f, -.2f, 0f) }, 0.08f);
                break;
            case Kind.Jump:                             // a chunky block
                Prism(new Vector3[] { new Vector3(-.28f, -.16f, 0f), new Vector3(-.28f, .16f, 0f), new Vector3(.28f, .16f, 0f), new Vector3(.28f, -.16f, 0f) }, 0.10f);
                break;
            case Kind.Elastic:                          // a squashed tube
                // Ten points around a circle of radius 0.12, pushed out 0.30 along z, make a short
                // tube.
                Prism(Enumerable.Range(0, 10).Select(i => new Vector3(Mathf.Cos(i * Mathf.PI / 5f) * 0.12f, Mathf.Sin(i * Mathf.PI / 5f) * 0.12f, 0f)).ToArray(), 0.30f);
                break;
            case Kind.Grub:                             // a diamond
            {
                var up = Vector3.up * 0.38f; var dn = Vector3.down * 0.38f;
                var ring = new[] { new Vector3(.24f, 0f, 0f), new Vector3(0f, 0f, .24f), new Vector3(-.24f, 0f, 0f), new Vector3(0f, 0f, -.24f) };
                for (int i = 0; i < 4; i++) { T(up, ring[(i + 1) % 4], ring[i]); T(dn, ring[i], ring[(i + 1) % 4]); }
                break;
            }
        }
        // Every shape is drawn from both sides, with flat normals.
        var verts = new List<Vector3>(); var normals = new List<Vector3>(); var idx = new List<int>();
        for (int i = 0; i < tris.Count; i += 3)
        {
            // One flat normal per triangle; triangles with zero area give a zero normal.
            var n = Vector3.Cross(tris[i + 1] - tris[i], tris[i + 2] - tris[i]).normalized;
            // Each triangle is added a second time with its winding and normal flipped, so the
            // shape shows from both sides no matter how it was wound.
            foreach (int side in new[] { 1, -1 })
            {
                int b = verts.Count;
                verts.Add(tris[i]); verts.Add(side > 0 ? tris[i + 1] : tris[i + 2]); verts.Add(side > 0 ? tris[i + 2] : tris[i + 1]);
                for (int v = 0; v < 3; v++) normals.Add(n * side);
                idx.Add(b); idx.Add(b + 1); idx.Add(b + 2);
            }
        }
        m = new Mesh { name = "powerup_" + k };
        m.SetVertices(verts); m.SetNormals(normals); m.SetTriangles(idx, 0);
        // UVs are the xy position shifted by 0.5, so shapes about 1 unit across fall roughly in
        // 0..1.
        m.uv = verts.Select(v => new Vector2(v.x + 0.5f, v.y + 0.5f)).ToArray();
        m.RecalculateBounds();
        return meshes[k] = m;
    }
}
