using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace WKMapLoader
{
    /// <summary>
    /// Gives, takes and drops items and trinkets by name. Items are cloned from the
    /// CL_AssetManager prefab database.
    /// </summary>
    static class ItemTools
    {
        /// <summary>
        /// Written only when Give resolves a real item prefab, so after a trinket grant or a
        /// failure it keeps the previous value.
        /// </summary>
        public static string? LastResolvedName;

        /// <summary>
        /// Lets the perk filter in RemoveTrinket build the lower-cased text once and test every
        /// word against it.
        /// </summary>
        static R Let<T, R>(this T v, Func<T, R> f) => f(v);

        static List<GameObject> ItemPrefabs() =>
            CL_AssetManager.GetFullCombinedAssetDatabase().itemPrefabs
                           .Where(p => p != null).ToList();

        /// <summary>An item prefab: the exact name, else the shortest name holding every word of the query.</summary>
        public static GameObject? FindItemPrefab(string name)
        {
            var items = ItemPrefabs();
            var exact = items.FirstOrDefault(p => p.name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (exact != null) return exact;

            // not a substring of the whole name but each of its words; "return" and "explo" only when asked for
            var lower = name.ToLowerInvariant();
            var words = lower.Split(new[] { '_', '-', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Each query word must appear in the name. For example, "flare gun" needs both "flare"
            // and "gun", and the shortest such name wins. Names with "return" or "explo" are
            // skipped unless the query has them too. An empty or separator-only query matches
            // every prefab.
            return items.Where(p => words.All(w => p.name.ToLowerInvariant().Contains(w)))
                        .Where(p => lower.Contains("return") || !p.name.ToLowerInvariant().Contains("return"))
                        .Where(p => lower.Contains("explo")  || !p.name.ToLowerInvariant().Contains("explo"))
                        .OrderBy(p => p.name.Length).FirstOrDefault();
        }

        /// <summary>Gives an item: count clones from the prefab database; with no such item, a trinket.</summary>
        public static int Give(string itemName, int count)
        {
            var prefab = FindItemPrefab(itemName);
            var item = prefab != null ? prefab.GetComponent<Item_Object>() : null;
            // Item prefabs take precedence: a trinket is tried only when no prefab with an
            // Item_Object matches.
            if (item == null && FindTrinket(itemName, quiet: true) != null)
                return EnsureTrinket(itemName) ? 1 : 0;   // not an item but a trinket
            // A missing Inventory is reported with the same "no item" message.
            if (item == null || Inventory.instance == null)
            {
                Plugin.Say($"No item or trinket called '{itemName}'.");
                return 0;
            }
            LastResolvedName = prefab!.name;
            // Each clone gets a random offset within 0.01 of the same spot. Only the final clone
            // passes true as the last argument. A count of zero or less adds nothing.
            for (int i = 0; i < count; i++)
                Inventory.instance.AddItemToInventoryScreen(
                    new Vector3(0f, 0f, 1f) + UnityEngine.Random.insideUnitSphere * 0.01f,
                    item.itemData.GetClone(null), true, false, i == count - 1);
            return count;
        }

        /// <summary>Empties the backpack and the on-screen inventory (the game's private ClearInventory).</summary>
        public static bool ClearInventory()
        {
            if (Inventory.instance == null) return false;
            // The method is looked up by name, so it returns false, with no error, if the game has
            // no such method.
            var m = typeof(Inventory).GetMethod("ClearInventory",
                BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            if (m == null) return false;
            m.Invoke(Inventory.instance, null);
            return true;
        }

        /// <summary>A transformer or any other trinket, by a word of its name or label.</summary>
        public static Trinket? FindTrinket(string word, bool quiet = false)
        {
            var w = Squash(word);
            // FindObjectsOfTypeAll also returns assets that are not in the scene. The first match
            // in its order wins.
            var trinkets = Resources.FindObjectsOfTypeAll<Trinket>()
                                    .Where(t => t != null).ToList();
            var hit = trinkets.FirstOrDefault(
                t => Squash(t.name + t.title).Contains(w));
            if (hit == null && !quiet)
                Plugin.Say($"No trinket matching '{word}'. Trinkets: "
                           + string.Join(", ", trinkets.Select(t => t.title ?? t.name).Distinct()));
            return hit;
        }

        /// <summary>Grants a trinket: its items (those not yet in the inventory) and its perks.</summary>
        public static bool EnsureTrinket(string word)
        {
            var player = ENT_Player.playerObject;
            var trinket = FindTrinket(word);
            if (player == null || trinket == null || Inventory.instance == null) return false;

            foreach (var grant in trinket.itemsToGrant.Where(i => i != null))
                if (Inventory.instance.GetItemsByPrefab(grant.itemData.prefabName, true, true).Count == 0)
                    Inventory.instance.AddItemToInventoryScreen(
                        new Vector3(-0.4f, 0.4f, 1f), grant.itemData.GetClone(null), true, false, true);
            foreach (var perk in trinket.perksToGrant.Where(k => k != null))
                if (!player.HasPerk(perk.id))
                    player.AddPerk(perk, 1);
            return true;
        }

        /// <summary>A consumable's name for a message: no underscores, plural when count != 1.</summary>
        public static string ShortName(string item, int count)
        {
            var id = item.ToLowerInvariant();
            // Ids with both "rebar" and "explo" become "boom-bar". The plural just appends "s", as
            // in "boom-bars".
            var name = id.Contains("rebar") && id.Contains("explo") ? "boom-bar" : id.Replace('_', ' ');
            return count == 1 ? name : name + "s";
        }

        /// <summary>Removes a trinket: its perks, and the items it gave from the inventory.</summary>
        public static void RemoveTrinket(string word)
        {
            var player = ENT_Player.playerObject;
            var trinket = FindTrinket(word);
            if (player == null || trinket == null) return;

            // A word containing "buddy" also removes perks whose text contains "calm".
            var perkWords = word.ToLowerInvariant().Contains("buddy")
                ? new[] { "buddy", "calm" }
                : new[] { word.ToLowerInvariant() };

            foreach (var p in trinket.perksToGrant.Where(k => k != null))
                if (player.HasPerk(p.id)) player.RemovePerk(p.id);
            // This second pass removes any held perk whose id, title or object name contains a
            // word, even if the trinket does not grant it. ToList collects the matches before any
            // RemovePerk runs.
            foreach (var p in player.perks.Where(k => k != null
                && (k.id + " " + k.title + " " + k.name).ToLowerInvariant().Let(
                    s => perkWords.Any(s.Contains))).ToList())
            {
                Plugin.Log.LogInfo($"Trinket OFF: removing perk {p.id}");
                player.RemovePerk(p.id);
            }

            if (Inventory.instance == null) return;
            // The set ignores case. Each label is stored as is and without an "Item_" prefix, so
            // "Item_Flare" also adds "Flare".
            var prefabs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in trinket.itemsToGrant.Where(i => i != null))
                foreach (var label in new[] { item.itemData?.prefabName, item.name,
                                              item.gameObject.name })
                {
                    if (string.IsNullOrEmpty(label)) continue;
                    prefabs.Add(label);
                    if (label.StartsWith("Item_", StringComparison.OrdinalIgnoreCase))
                        prefabs.Add(label.Substring(5));
                }
            int removed = 0;
            foreach (var prefab in prefabs)
                foreach (var held in Inventory.instance.GetItemsByPrefab(prefab, true, true).ToList())
                {
                    // Matches come from a ToList copy, so destroying does not change the sequence
                    // being looped over.
                    held.Destroy(true);
                    removed++;
                }
            Plugin.Log.LogInfo($"Trinket OFF: removed {removed} item(s) matching [{string.Join(", ", prefabs)}]");
        }

        /// <summary>A perk by a word: part of its id, title or object name, ignoring separators and case.</summary>
        public static Perk? FindPerk(string word)
        {
            var w = Squash(word);
            var perks = CL_AssetManager.GetFullCombinedAssetDatabase().perkAssets;
            // Returns null when perkAssets is null. The '|' separators vanish in Squash, so
            // matching works as in FindTrinket.
            return perks?.FirstOrDefault(k =>
                k != null && Squash(k.id + "|" + k.title + "|" + k.name).Contains(w));
        }

        /// <summary>
        /// Keeps only lower-cased letters and digits, so "Flare-Gun 2" becomes "flaregun2". Null
        /// becomes an empty string.
        /// </summary>
        internal static string Squash(string s) =>
            new string((s ?? "").ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

        /// <summary>Takes an item out of the player's inventory the game's own way (Destroy(true)); else removes a trinket.</summary>
        public static void Take(string name)
        {
            var prefab = FindItemPrefab(name);
            // Once a prefab matches, trinkets are not tried even if none is held. With no
            // Inventory, the trinket path is taken instead.
            if (prefab != null && Inventory.instance != null)
            {
                foreach (var held in Inventory.instance.GetItemsByPrefab(prefab.name, true, true).ToList())
                    held.Destroy(true);
            }
            else if (FindTrinket(name, quiet: true) != null)
                RemoveTrinket(name);
        }

        /// <summary>A note: an item with HandItem_Note, dropped into the world with the given text.</summary>
        public static void DropNote(Vector3 pos, string text)
        {
            var prefab = ItemPrefabs().FirstOrDefault(
                g => g.GetComponent<Item_Object>()?.itemData?.handItemAsset is HandItem_Note);
            if (prefab == null || Inventory.instance == null)
            {
                Plugin.Log.LogWarning("Note item not found.");
                return;
            }
            var item = prefab.GetComponent<Item_Object>().itemData.GetClone(null);
            // Existing text modules and data are replaced, so the note shows only the given text.
            item.dataModules?.RemoveAll(d => d is Item_Data_Text);
            item.data = new List<string> { "text:" + text };
            Inventory.instance.DropItemIntoWorld(item, pos, false);
        }

        /// <summary>The first prefab with "flare" in its name that shoots a projectile: the projectile, its speed (at least 10) and the item data.</summary>
        public static (GameObject? projectile, float speed, Item? source) FindFlareGun()
        {
            foreach (var g in ItemPrefabs().Where(g => g.name.ToLowerInvariant().Contains("flare")))
            {
                var data = g.GetComponent<Item_Object>()?.itemData;
                if (data?.handItemAsset is HandItem_Shoot h && h.projectile != null)
                    return (h.projectile, Mathf.Max(h.shootSpeed, 10f), data);
            }
            return (null, 0f, null);
        }
    }
}
