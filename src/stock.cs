using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;

namespace WKMapLoader
{
    // Level-editor stock on an electronic. "itemstock" fills a vending machine with the items it sells and "perkstock" fills a
    // computer with the perks it offers. Entries are comma-separated: "name" sells at the usual price, "name: 5" at 5,
    // "name x3" repeats it three times, "none" is one button sold empty.
    public class MapStock : MonoBehaviour
    {
        /// <summary>
        /// Unexpanded entries, copied per machine by Apply so that no two machines share a list.
        /// </summary>
        public List<string> perks = new List<string>(), items = new List<string>();
        public bool cardReader = true;   // where the map left it
    }

    internal static class Stock
    {
        // --- perkstock ---
        private static readonly Dictionary<App_PerkPage, Queue<Perk>> queued = new Dictionary<App_PerkPage, Queue<Perk>>();
        /// <summary>
        /// Index of the next page for each computer screen.
        /// </summary>
        private static readonly Dictionary<App_PerkPage, int> pagesMade = new Dictionary<App_PerkPage, int>();

        // The names in every tag of that word, comma-separated; "name x3" counts three times (1 to 20).
        public static List<string> Names(IEnumerable<string> tags, string word)
        {
            var names = new List<string>();
            foreach (string t in tags.Where(x => Tags.Word(x) == word))
                foreach (string one in Tags.Text(Tags.Rest(t)).Split(','))
                {
                    string s = one.Trim();
                    if (s.Length == 0) continue;
                    // "Pipe x3" gives "Pipe" three times. A count needs a space before the x, so
                    // "Boxx3" stays one name.
                    Match m = Regex.Match(s, @"^(.*\S)\s+x(\d+)$");
                    // Counts are held to 1 to 20: "x0" gives 1, and "x50" or a count too long for
                    // an int gives 20.
                    int count = m.Success ? (int.TryParse(m.Groups[2].Value, out int n) ? Mathf.Clamp(n, 1, 20) : 20) : 1;
                    for (int i = 0; i < count; i++) names.Add(m.Success ? m.Groups[1].Value : s);
                }
            return names;
        }

        // Hands a placed copy the stock of the marker near it: each vending machine and computer in it gets its own list,
        // and card readers go if the map turned them off.
        public static void Apply(GameObject copy, Transform near)
        {
            MapStock st = near != null ? near.GetComponent<MapStock>() : null;
            if (st == null) return;
            // Listed before destroying, so the hierarchy isn't changed while it is walked. A
            // reader inside one already destroyed reads as null and is skipped.
            if (!st.cardReader)
                foreach (Transform c in copy.GetComponentsInChildren<Transform>(true).Where(t => t.name.StartsWith("Prop_CardReader")).ToList())
                    if (c != null) UnityEngine.Object.DestroyImmediate(c.gameObject);
            if (st.items.Count > 0)
                foreach (var vm in copy.GetComponentsInChildren<ENV_VendingMachine>(true))
                    vm.gameObject.AddComponent<MapStock>().items = st.items.ToList();
            if (st.perks.Count > 0)
                foreach (var pc in copy.GetComponentsInChildren<OS_Computer_Interface>(true))
                    pc.gameObject.AddComponent<MapStock>().perks = st.perks.ToList();
        }

        // A computer's stock is offered a screenful at a time: a refresh moves on to the next page of the list.
        [HarmonyPatch(typeof(App_PerkPage), "GenerateCards")]
        public static class PerkCardsPatch
        {
            static void Prefix(App_PerkPage __instance, bool refresh)
            {
                // Dropped first, so leftovers from the last run are never handed out if this run
                // queues nothing.
                queued.Remove(__instance);
                // Only a refresh moves on; any other call starts at page 0. With maxCards 3 and 7
                // perks, pages show 0-2, 3-5, then 6, and the page after that is empty, so the
                // game's own perks appear.
                int page = refresh && pagesMade.TryGetValue(__instance, out var p) ? p : 0;   // the arrows ask afresh
                pagesMade[__instance] = page + 1;

                MapStock st = null;
                // The manager is read from a private field. Any failure counts as no stock.
                try { st = Traverse.Create(__instance).Field("os").GetValue<OS_Manager>()?.worldInterface?.GetComponent<MapStock>(); } catch (Exception) { }
                if (st == null || st.perks.Count == 0) return;

                // At least 1, or with maxCards 0 every page would take nothing.
                int per = Mathf.Max(1, __instance.maxCards);
                var q = new Queue<Perk>();
                foreach (string one in st.perks.Skip(page * per).Take(per))
                {
                    Perk perk = FindPerk(one);
                    if (perk != null) q.Enqueue(perk);
                    else Plugin.Say("perkstock: no perk called '" + one + "'.");
                }
                if (q.Count == 0) return;   // a stock of typos shows the game's own perks, not an empty screen

                // At least as many cards as there are queued perks, so none of them is left out.
                __instance.minCards = Mathf.Max(__instance.minCards, Mathf.Min(q.Count, __instance.maxCards));
                queued[__instance] = q;
            }
        }

        // Hands out the queued perks instead of the game's random pick.
        [HarmonyPatch(typeof(App_PerkPage), "GetRandomPerk")]
        public static class PerkPickPatch
        {
            static bool Prefix(App_PerkPage __instance, ref Perk __result)
            {
                // With no queue, or once it runs out, the game picks at random as usual.
                if (!queued.TryGetValue(__instance, out var q) || q.Count == 0) return true;
                __result = q.Dequeue();
                return false;
            }
        }

        // Lower case, letters and digits only - for comparing names however they're spelled.
        static string Key(string s) { return new string((s ?? "").ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray()); }

        // A perk by its title ("High Flow"), its id ("perkHighFlow") or its asset name, with or without "perk";
        // failing that, the shortest one whose names contain it.
        public static Perk FindPerk(string name)
        {
            var all = CL_AssetManager.GetFullCombinedAssetDatabase().perkAssets.Where(p => p != null).ToList();
            string k = Key(name);
            // Exact matches come first. The "perk" prefix lets "HighFlow" match "perkHighFlow".
            Perk p = all.FirstOrDefault(x => Key(x.id) == k || Key(x.title) == k || Key(x.name) == k || Key(x.id) == "perk" + k || Key(x.name) == "perk" + k);
            // Among partial matches the shortest id wins, so "flow" picks "perkFlow" over
            // "perkHighFlow".
            return p != null ? p : all.Where(x => Key(x.id).Contains(k) || Key(x.title).Contains(k) || Key(x.name).Contains(k)).OrderBy(x => (x.id ?? x.name).Length).FirstOrDefault();
        }

        // ------------------------------------------------------------------ itemstock

        // Every purchase any vending prefab defines, by item name - the price and picture for lines that leave them out.
        private static Dictionary<string, ENV_VendingMachine.Purchase> vanilla;

        private static readonly HashSet<ENV_VendingMachine.Purchase> custom = new HashSet<ENV_VendingMachine.Purchase>();
        private static readonly Dictionary<SpriteRenderer, Vector3> firstScale = new Dictionary<SpriteRenderer, Vector3>();

        private static Dictionary<string, ENV_VendingMachine.Purchase> Vanilla()
        {
            // Built once and kept for the rest of the session.
            if (vanilla != null) return vanilla;
            vanilla = new Dictionary<string, ENV_VendingMachine.Purchase>(StringComparer.OrdinalIgnoreCase);
            foreach (string name in Prefabs.List.Keys.Where(k => k.Contains("vendingmachine")))
            {
                try
                {
                    Transform src = Prefabs.Source(name);
                    foreach (var vm in src != null ? src.GetComponentsInChildren<ENV_VendingMachine>(true) : new ENV_VendingMachine[0])
                        foreach (var pu in vm.purchaseList.Where(p => p != null && p.itemObject != null))
                            if (!vanilla.ContainsKey(pu.itemObject.name)) vanilla[pu.itemObject.name] = pu;
                }
                catch (Exception e) { Plugin.Log.LogWarning("itemstock: " + name + ": " + e.Message); }
            }
            return vanilla;
        }

        public static bool IsCustom(ENV_VendingMachine.Purchase p) { return p != null && custom.Contains(p); }

        // The readable name of a purchase: its item's prefab name if it has one, else its own.
        public static string NameOf(ENV_VendingMachine.Purchase p)
        {
            return Pretty(p?.itemObject != null ? p.itemObject.name : p?.name);
        }

        // A custom item's picture is shrunk to the size of a vanilla purchase picture, so it fits the button; everything else
        // keeps the size the button first drew it at.
        private static void FitPicture(ENV_VendingMachine.VendingButton b)
        {
            if (b?.sprite == null) return;
            if (!firstScale.TryGetValue(b.sprite, out var drawn)) firstScale[b.sprite] = drawn = b.sprite.transform.localScale;   // the size this panel drew, kept, so refitting from this picture doesn't multiply
            var mine = b.purchase?.purchaseSprite;
            // One vanilla purchase picture serves as the size every custom one is held to.
            var theirs = Vanilla().Values.Select(p => p.purchaseSprite).Where(x => x != null).FirstOrDefault();
            float mineSide = mine != null ? Mathf.Max(mine.bounds.size.x, mine.bounds.size.y) : 0, theirSide = theirs != null ? Mathf.Max(theirs.bounds.size.x, theirs.bounds.size.y) : 0;
            // Pictures only shrink, by the ratio of their longest sides. A vanilla side of 0.5 and
            // a custom side of 2 give a quarter of the drawn size. Without a vanilla picture,
            // nothing is resized.
            b.sprite.transform.localScale = b.purchase != null && custom.Contains(b.purchase) && mineSide > theirSide && theirSide > 0 ? drawn * (theirSide / mineSide) : drawn;
        }

        // "Item_Artifact_Sabre_Swap" -> "Sabre Swap".
        private static string Pretty(string prefab)
        {
            return Regex.Replace(Regex.Replace(Regex.Replace(prefab ?? "", @"^(Item_)?(Artifact_)?", "").Replace('_', ' '), @"(?<=[a-z])(?=[A-Z])", " "), @"\s+", " ").Trim();
        }

        // The purchase for "name" or "name: price", added to the machine's list if it isn't there yet.
        static ENV_VendingMachine.Purchase PurchaseFor(ENV_VendingMachine machine, string entry)
        {
            string name = entry; int price = -1;   // -1: the price a machine already asks for it, or 3
            // The last colon counts. "Rope: 5" is Rope at 5, "Rope: -2" is Rope at 0, and "Rope:
            // x" keeps the whole entry as the name.
            int colon = entry.LastIndexOf(':');
            if (colon > 0 && int.TryParse(entry.Substring(colon + 1).Trim(), out int n)) { name = entry.Substring(0, colon).Trim(); price = Mathf.Max(0, n); }

            if (name.Equals("none", StringComparison.OrdinalIgnoreCase)) return None;   // a priceless, pictureless button the player can't buy

            GameObject prefab = ItemTools.FindItemPrefab(name);
            Item_Object io = prefab != null ? prefab.GetComponent<Item_Object>() : null;
            if (io == null) { Plugin.Say("itemstock: no item called '" + name + "'."); return null; }

            // This machine's own listing for the item comes before any other machine's.
            var found = machine.purchaseList.FirstOrDefault(p => p != null && p.itemObject != null && p.itemObject.name == prefab.name);
            if (found == null) Vanilla().TryGetValue(prefab.name, out found);   // one another machine stocks, with its price
            var made = new ENV_VendingMachine.Purchase
            {
                name = (found != null ? found.name : null) ?? prefab.name,
                itemObject = io,
                spawnAssets = found != null ? found.spawnAssets : null,
                price = price >= 0 ? price : (found != null ? found.price : 3),
                // A machine's picture for it, else the stand-in picture, else the item's own sprite, else a blank.
                purchaseSprite = (found != null ? found.purchaseSprite : null) ?? Piton() ?? io.itemData?.normalSprite ?? Blank(),
                chance = 1f,
                spawnSettings = new SpawnTable.SpawnSettings(), requiredItemTag = ""
            };
            if (!machine.purchaseList.Any(x => x.name == made.name)) machine.purchaseList.Add(made);   // may already be listed under its own name
            // Items that come from no machine count as custom, so their pictures get fitted.
            if (found == null) custom.Add(made);          // no machine sells it: its picture gets fitted
            return made;
        }

        private static Sprite piton;

        // The picture custom items show when no machine has one for them.
        private static Sprite Piton()
        {
            // Kept once found. While not found, it is looked up again on each call.
            return piton ?? (piton = ItemTools.FindItemPrefab("Item_Artifact_Rebar_Return")?.GetComponent<Item_Object>()?.itemData?.normalSprite);
        }

        private static ENV_VendingMachine.Purchase none;

        // The empty button: no price, no picture, never bought.
        public static ENV_VendingMachine.Purchase None
        {
            get
            {
                // One shared instance, because the buy patches compare buttons to it by reference.
                return none ?? (none = new ENV_VendingMachine.Purchase
                { name = "none", price = 0, purchaseSprite = null, chance = 0f, spawnSettings = new SpawnTable.SpawnSettings(), requiredItemTag = "" });
            }
        }

        // An empty button can't be bought.
        [HarmonyPatch(typeof(ENV_VendingMachine), "Buy", new Type[] { typeof(int), typeof(bool), typeof(bool) })]
        public static class NoneBuyPatch
        {
            // An empty button's Buy is skipped. Until the empty button exists, no button can hold
            // it, so nothing is blocked.
            static bool Prefix(ENV_VendingMachine __instance, int i) { return __instance.buttons[i].purchase != none || none == null; }
        }

        [HarmonyPatch(typeof(ENV_VendingMachine), "BuyFreeRandom")]   // a free item comes from a button that isn't empty
        public static class NoneFreePatch
        {
            static bool Prefix(ENV_VendingMachine __instance)
            {
                // Machines with no empty button give a free item the game's own way.
                if (none == null || !__instance.buttons.Any(b => b.purchase == none)) return true;
                var ok = Enumerable.Range(0, __instance.buttons.Length).Where(i => __instance.buttons[i].purchase != none).ToList();
                // If every button is empty, no free item is given.
                if (ok.Count > 0) __instance.Buy(ok[UnityEngine.Random.Range(0, ok.Count)], true, true);
                return false;
            }
        }
        private static Sprite blank;
        static Sprite Blank()
        {
            if (blank != null) return blank;
            var t = new Texture2D(8, 8); t.filterMode = FilterMode.Point;
            // An 8x8 translucent white square. At 8 pixels per unit it is one unit wide.
            t.SetPixels(Enumerable.Repeat(new Color(1, 1, 1, 0.35f), 64).ToArray()); t.Apply();
            return blank = Sprite.Create(t, new Rect(0, 0, 8, 8), new Vector2(0.5f, 0.5f), 8f);
        }

        [HarmonyPatch(typeof(ENV_VendingMachine), "GenerateOptions")]
        public static class VendingPatch
        {
            static void Postfix(ENV_VendingMachine __instance)
            {
                MapStock st = __instance.GetComponent<MapStock>();
                if (st == null || st.items.Count == 0) return;   // no stock for it - vanilla shelf

                // n counts filled buttons. An unknown item takes no button, and buttons after the
                // last entry keep what the game gave them.
                int n = 0;
                foreach (string entry in st.items)
                {
                    // Entries past the last button are dropped, logged once.
                    if (n >= __instance.buttons.Length) { Plugin.Log.LogInfo("itemstock: this machine has " + __instance.buttons.Length + " buttons, the rest left out"); break; }
                    var p = PurchaseFor(__instance, entry);
                    if (p == null) continue;
                    __instance.buttons[n].purchase = p;
                    __instance.buttons[n].available = true;
                    FitPicture(__instance.buttons[n]);
                    n++;
                }

                // Names for what the machine now sells.
                (__instance.GetComponent<CardNames>() ?? __instance.gameObject.AddComponent<CardNames>()).Refresh();
            }
        }
    }
}
