/*
 * Applies timed player effects requested by name (grip refills, infinite stamina, extra jumps,
 * game buffs and perks) and undoes them later. Effect and Perk start effects and record what they
 * did in static state: perk instances with expiry times, buff container keys and a stamina
 * deadline. Tick, run from MapSession.Tick, keeps refilling grip while the stamina deadline holds
 * and removes perks whose time has passed. Reset removes every recorded perk and buff container
 * and switches stamina off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace WKMapLoader
{
    /// <summary>Player actions triggers can cast on you.</summary>
    internal static class Effects
    {
        /// <summary>
        /// Each applied perk with the Time.time at which Tick removes it; float.MaxValue means it
        /// stays until Reset.
        /// </summary>
        static readonly List<(Perk entry, float until)> perks = new();
        /// <summary>
        /// Keys of buff containers added here, so Reset removes only those; a key is listed once
        /// even if reapplied.
        /// </summary>
        static readonly List<string> buffs = new();
        /// <summary>
        /// Time.time until which Tick refills grip; -1 means off, float.MaxValue means until Reset.
        /// </summary>
        static float staminaUntil = -1;

        public static void Effect(string name, float? value)
        {
            var p = ENT_Player.playerObject;
            if (p == null) return;
            // A missing value becomes 0, which infi_stamina and Buff read as no expiry.
            float v = value ?? 0;
            switch (name.ToLowerInvariant())
            {
                case "refill":
                    Refill(p);
                    break;
                case "infi_stamina":
                    // Value 5 at Time.time 100 gives 105; zero or negative lasts until Reset. The
                    // refill below starts the effect this frame instead of at the next Tick.
                    staminaUntil = v > 0 ? Time.time + v : float.MaxValue;
                    Refill(p);
                    break;
                case "temp_jump":
                    // Uses the raw value, not v, so a missing value means 1; fractions truncate
                    // and are raised to at least 1, e.g. 0.5 gives 1.
                    p.AddExtraJumpsOneTime(Mathf.Max(1, (int)(value ?? 1)));
                    break;
                case "sticky_hands": // climb_all_unclimbable
                    Buff("grabAnything", 1f, v);
                    break;
                case "jump_boost":
                    Buff("addJumpBoost", 0.5f, v);
                    break;
                default: // jump, speed, strength, vault, thrust, ...
                    // The name is passed on as given, not lowercased, and becomes the buff id.
                    Buff(name, 1f, v);
                    break;
            }
        }

        static void Refill(ENT_Player p)
        {
            // Null hands are skipped; Tick calls this every frame while infinite stamina lasts.
            foreach (var h in p.hands) h?.SetGripStrength(999f);
        }

        public static void Perk(string word, float seconds)
        {
            var p = ENT_Player.playerObject;
            if (p == null) return;
            var def = ItemTools.FindPerk(word);
            if (def == null)
            { Plugin.Say("No perk matching '" + word + "'. Perks: " + string.Join(", ",
                CL_AssetManager.GetFullCombinedAssetDatabase().perkAssets?.Where(k => k != null).Select(k => k.id) ?? Enumerable.Empty<string>())); return; }
            var applied = p.AddPerk(def);
            // The instance AddPerk returns is what Tick and Reset later pass to RemovePerk.
            perks.Add((applied, seconds > 0 ? Time.time + seconds : float.MaxValue));
        }

        static void Buff(string id, float amount, float seconds)
        {
            var p = ENT_Player.playerObject;
            if (p == null) return;
            // Reapplying the same id reuses this key, so the player gets the same container id
            // again.
            var key = "wkmap_" + id;
            // For seconds 4 the lose rate is 0.25; seconds 0 or less gives rate 0 and loseOverTime
            // false.
            p.Buff(new BuffContainer
            {
                id = key,
                buffs = new List<BuffContainer.Buff> { new() { id = id, maxAmount = amount } },
                loseRate = seconds > 0 ? 1f / seconds : 0f,
                loseRateEffectedByPerks = false,
                loseOverTime = seconds > 0,
            });
            if (!buffs.Contains(key)) buffs.Add(key);
        }

        public static void Tick()
        {
            var p = ENT_Player.playerObject;
            if (p != null && Time.time < staminaUntil) Refill(p);
            // Walks backwards so RemoveAt does not shift entries not yet visited.
            for (int i = perks.Count - 1; i >= 0; i--)
                if (Time.time >= perks[i].until)
                {
                    // With no player the entry is still dropped, without a RemovePerk call.
                    if (p != null && perks[i].entry != null) p.RemovePerk(perks[i].entry);
                    perks.RemoveAt(i);
                }
        }

        /// <summary>Back to normal (map exit / re-run).</summary>
        public static void Reset()
        {
            var p = ENT_Player.playerObject;
            foreach (var (perk, _) in perks) if (p != null && perk != null) p.RemovePerk(perk);
            perks.Clear();
            // Only containers the player still holds are removed; the list is cleared either way.
            foreach (var b in buffs) if (p?.curBuffs?.GetBuffContainer(b) != null) p.curBuffs.RemoveBuffContainer(b);
            buffs.Clear();
            staminaUntil = -1;
        }
    }
}
