/*
 * Holds the state of one played map: its toggles, items bound across teleports, notes placed at
 * the start, a checkpoint, a fall count and the win sequence. ResetForNewMap forgets all of it;
 * ResetRun, used on entering and leaving a level, clears only run state and also resets Vars and
 * Effects, ends win flight and raises MapApi's reset. OnEnterLevel then drops the notes, enables
 * godmode if the map asks, and fires onStart triggers. Win turns on noclip and 5x speeds and
 * starts a fireworks coroutine that, after ten seconds, restores speeds and calls the game's win;
 * a fall, teleport or run reset ends it early and restores speeds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace WKMapLoader
{
    /// <summary>
    /// Per-map session: remembered fall point, fall-restart, win screen, and
    /// rule toggles (godmode / fog / ambient / amblight) for this map.
    /// </summary>
    internal static class MapSession
    {
        // ---- per-map toggles ----
        public static bool GodmodeMap;
        /// <summary>
        /// Null when the map sets no value; cleared only by ResetForNewMap.
        /// </summary>
        public static float? MapFog;
        public static float? MapAmbient;
        public static bool AmbientAsBright; // also lifts surface dimming
        /// <summary>
        /// Lets OnLeftMap run its reset once per entry.
        /// </summary>
        private static bool inMap;
        /// <summary>
        /// True only when OnEnterLevel switched godmode on, so OnLeftMap turns it off just then and
        /// leaves godmode the player set alone.
        /// </summary>
        private static bool godmodeSetByUs;
        /// <summary>
        /// Name and count pairs; Bind skips a name already present, ignoring case.
        /// </summary>
        public static readonly List<(string, int)> Bound = new(); // items kept across teleports
        /// <summary>
        /// Positions are local to the level transform and converted with TransformPoint on each
        /// OnEnterLevel.
        /// </summary>
        public static readonly List<(Vector3, string)> NotesLocal = new(); // notes dropped at the start
        /// <summary>
        /// When set, OnFall and Teleport(null) return here instead of to spawn; cleared every run.
        /// </summary>
        public static Vector3? SavedRespawn;
        public static int Falls;

        /// <summary>
        /// Unlike ResetRun this also clears NotesLocal, so notes survive re-runs and are dropped
        /// again on each entry.
        /// </summary>
        public static void ResetForNewMap() // full unload: forget toggles too
        {
            GodmodeMap = false;
            MapFog = null;
            MapAmbient = null;
            AmbientAsBright = false;
            NotesLocal.Clear();
            ResetRun();
        }

        private static void ResetRun() // stand on the start / re-run
        {
            Bound.Clear();
            SavedRespawn = null;
            Falls = 0;
            Vars.Reset();
            Effects.Reset();
            StopFireworks();
            MapApi.RaiseReset();
        }

        public static void OnEnterLevel(Transform level)
        {
            // Clears the previous run's variables, effects and win state before the start triggers
            // fire.
            ResetRun();
            inMap = true;
            foreach (var (pos, text) in NotesLocal) ItemTools.DropNote(level.TransformPoint(pos), text);
            var p = ENT_Player.playerObject;
            // Skipped when the player already has godmode, so godmodeSetByUs stays false and the
            // player's setting is kept.
            if (GodmodeMap && p != null && !p.GetGodMode())
            {
                p.SetGodMode(true);
                godmodeSetByUs = true;
                Plugin.Say("Godmode on for this map.");
            }
            RunStart();
        }

        public static float WinFlySpeed = 4.2f;

        /// <summary>(Re)fires the map's onStart triggers - start line and re-spawn.</summary>
        public static void RunStart()
        {
            // Copies the matching triggers first, so firing works on a fixed set even if a trigger
            // changes the collection.
            foreach (var t in MapTrigger.All.Where(t => t != null && t.onStart).ToList()) t.Fire();
        }

        /// <summary>Called every physics frame from the plugin.</summary>
        public static void Tick(ENT_Player p)
        {
            if (p == null) return;
            BoostFlight(p); // BEFORE any teleport this frame
            Effects.Tick();
            MapLabel.Tick();
            MapApi.RaiseTick();
        }

        public static void OnFall()
        {
            StopFireworks();
            // This count is what {falls} shows in Vars.Expand.
            Falls++;
            if (SavedRespawn != null)
            {
                // Keeps the player's current facing.
                ENT_Player.playerObject?.Teleport(SavedRespawn.Value,
                    ENT_Player.playerObject.transform.rotation);
                Plugin.Say("Fell off - back to your checkpoint.");
            }
            else
            {
                Plugin.Instance.BackToSpawn();
                // Only the spawn path re-fires onStart triggers; returning to a checkpoint does
                // not.
                RunStart();
                Plugin.Say("Fell off - back to the start.");
            }
        }

        public static void Teleport(string target)
        {
            StopFireworks();
            var p = ENT_Player.playerObject;
            if (p == null) return;
            // A null target prefers the checkpoint, then spawn; "spawn" goes to spawn even when a
            // checkpoint exists.
            if (target == null && SavedRespawn != null)
            { p.Teleport(SavedRespawn.Value, p.transform.rotation); return; }
            if (target == null || target.Equals("spawn", StringComparison.OrdinalIgnoreCase))
            { Plugin.Instance.BackToSpawn(); return; }
            var pt = MapPoint.All.FirstOrDefault(
                x => x != null && string.Equals(x.id, target, StringComparison.OrdinalIgnoreCase));
            if (pt == null) { Plugin.Say("No 'point " + target + "' in this map."); return; }
            // Lands 1.1 units above the point, facing the point's rotation.
            p.Teleport(pt.transform.position + Vector3.up * 1.1f, pt.transform.rotation);
        }

        /// <summary>bind/unbind: keep items across teleports (fetch-quest style).</summary>
        public static void Bind(string name, int count)
        {
            if (Bound.Any(x => x.Item1.Equals(name, StringComparison.OrdinalIgnoreCase))) return;
            Bound.Add((name, count));
            // The entry is kept even if Give hands out nothing; the title shows only when Give
            // returns more than zero.
            if (ItemTools.Give(name, count) > 0) ShowTitle(ItemTools.ShortName(name, count) + " - kept");
        }

        public static void Unbind(string name)
        {
            // Take runs only when an entry was actually removed.
            if (Bound.RemoveAll(x => x.Item1.Equals(name, StringComparison.OrdinalIgnoreCase)) > 0)
                ItemTools.Take(name);
        }

        public static void GiveBound() { foreach (var (n, c) in Bound) ItemTools.Give(n, c); }

        public static void ShowTitle(string text)
        {
            // A UI failure is logged instead of thrown, so the caller goes on.
            try { CL_GameManager.gMan.uiMan.header.ShowText(text); }
            catch (Exception e) { Plugin.Log.LogWarning("Title failed: " + e.Message); }
        }

        public static void OnLeftMap()
        {
            // Does nothing unless OnEnterLevel ran since the last leave.
            if (!inMap) return;
            inMap = false;
            ResetRun();
            if (!godmodeSetByUs) return;
            godmodeSetByUs = false;
            ENT_Player.playerObject?.SetGodMode(false);
        }

        static void BoostFlight(ENT_Player p)
        {
            if (!winActive || !p.noclip) return;
            var delta = p.transform.position - lastPos;
            // Moving 1 unit with WinFlySpeed 4.2 adds 3.2 more, 4.2 in all. Zero moves and jumps
            // of 50 or more are not boosted; lastPos then takes the boosted position.
            if (delta.sqrMagnitude > 0f && delta.magnitude < 50f)
                p.transform.position += delta * (WinFlySpeed - 1f);
            lastPos = p.transform.position;
        }

        /// <summary>
        /// Seconds of fireworks before the game's Win is called.
        /// </summary>
        private const float WinScreenDelay = 10f;
        static bool winActive;
        static Vector3 lastPos;

        static void FireFlare(GameObject projectile, float speed, Item item, ENT_Player p)
        {
            // Falls back to the player's transform when there is no main camera.
            var cam = Camera.main != null ? Camera.main.transform : p.transform;
            // A small random spread so successive flares fan out.
            var dir = (cam.forward + UnityEngine.Random.insideUnitSphere * 0.04f).normalized;
            var origin = cam.position - cam.up * 0.15f + dir * 0.6f; // below eye level - view not blocked
            var proj = UnityEngine.Object.Instantiate(projectile, origin, Quaternion.LookRotation(dir));
            var comp = proj.GetComponent<Projectile>();
            if (comp == null) return;
            comp.AddIgnore(p.gameObject);
            comp.damageTags?.Add("player");
            // Launches at twice the flare gun's speed with the player as source; a null item
            // passes null.
            comp.Initialize(dir * speed * 2f, p, item?.GetClone());
        }

        /// <summary>
        /// Speed, sprint, crouch and swim, in that order, restored by StopFireworks.
        /// </summary>
        static float[] savedSpeeds;

        /// <summary>Noclip + 5x every speed, then the fireworks start.</summary>
        public static void Win()
        {
            var p = ENT_Player.playerObject;
            if (p == null) return;
            ShowTitle("CONGRADULATIONS!");
            // A repeated Win neither multiplies again nor overwrites saved speeds: speed 4 becomes
            // 20 once and 4 stays saved.
            if (!winActive)
            {
                winActive = true;
                p.noclip = true;
                lastPos = p.transform.position;
                savedSpeeds = new[] { p.speed, p.sprintSpeed, p.crouchSpeed, p.swimSpeed };
                p.speed *= 5; p.sprintSpeed *= 5; p.crouchSpeed *= 5; p.swimSpeed *= 5;
            }
            Plugin.Say("YOU WIN! Noclip + 5x speed - go fly.");
            // Only one fireworks coroutine runs at a time.
            fireworks ??= Plugin.Instance.StartCoroutine(Fireworks());
        }

        private static Coroutine fireworks;

        private static void StopFireworks()
        {
            // Without a plugin instance the coroutine is not stopped, but the handle is still
            // cleared.
            if (fireworks != null && Plugin.Instance != null) Plugin.Instance.StopCoroutine(fireworks);
            fireworks = null;
            // Speeds are restored only after Win; if the player is gone, win state ends without
            // restoring them.
            if (!winActive) return;
            winActive = false;
            var p = ENT_Player.playerObject;
            if (p == null) return;
            p.noclip = false;
            if (savedSpeeds != null)
            {
                p.speed = savedSpeeds[0]; p.sprintSpeed = savedSpeeds[1]; p.crouchSpeed = savedSpeeds[2]; p.swimSpeed = savedSpeeds[3];
            }
        }

        private static IEnumerator Fireworks()
        {
            var flare = ItemTools.FindFlareGun();
            if (flare.projectile == null)
            {
                Plugin.Log.LogWarning("Flare projectile not found - no fireworks.");
                // Cleared a frame later, once Win has stored this coroutine, so a later Win may try
                // again.
                yield return null;
                fireworks = null;
                yield break;
            }
            // One flare every 0.07 seconds gives about 140 over the ten-second delay.
            float started = Time.time;
            while (true)
            {
                var p = ENT_Player.playerObject;
                if (p == null) break;
                if (Time.time - started >= WinScreenDelay)
                {
                    // Clears its own handle first so StopFireworks does not stop this coroutine,
                    // then restores noclip and speeds.
                    fireworks = null;
                    StopFireworks();
                    CL_GameManager.gMan.Win();
                    yield break;
                }
                FireFlare(flare.projectile, flare.speed, flare.source, p);
                yield return new WaitForSeconds(0.07f);
            }
            // Reached when the player is gone; clearing the handle lets a later Win start
            // fireworks again.
            fireworks = null;
        }
    }
}
