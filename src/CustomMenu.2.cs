using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace WKMapLoader
{
    // A CUSTOM tab on the play screen, listing the custom maps.
    //
    // The game's own tab named "CUSTOM" is used when there is one, otherwise a new tab is appended after the last one. The tab's page and card come
    // from the event (or challenge) tab; each card gets a gamemode of its own - a copy of Campaign (or of the card's mode), whose capsule, title and
    // description are replaced and whose generation list is filled from the map.
    //
    // Everything is decided at runtime from the tab buttons themselves, so it adapts to whatever the tab order is in a given version of the game.
    internal static class CustomMenu
    {
        private const string TabName = "CUSTOM";
        private const string ModeDatabaseId = "wkcustommodes";

        // gamemode -> map path, read by the patch that fills a card's level list when the game needs it
        internal static readonly Dictionary<M_Gamemode, string> ModeToMap = new Dictionary<M_Gamemode, string>();

        /// <summary>
        /// Holds each tab group already handled, so a second Start on the same group never adds a
        /// second tab or refills its cards.
        /// </summary>
        private static readonly HashSet<UI_TabGroup> injected = new HashSet<UI_TabGroup>();
        /// <summary>
        /// Created on first registration and reused afterwards, so the database is added to the
        /// asset manager only once.
        /// </summary>
        private static WKAssetDatabase modeDb;

        // Called for every tab group. We inject into - or adapt - only the group that looks like the play screen: it has a tab for events or challenges.
        // Other tab groups are skipped.
        public static void TryInject(UI_TabGroup group)
        {
            // Injection errors are logged and swallowed so that a failure here never stops the tab
            // group's own Start from running.
            try { Inject(group); }
            catch (Exception e) { Plugin.Log.LogError("CUSTOM tab injection failed: " + e); }
        }

        private static void Inject(UI_TabGroup group)
        {
            // The group is only recorded once it passes the template check, so a group skipped now
            // can still be tried again on a later call.
            if (group == null || group.tabs == null || injected.Contains(group)) return;
            string tabList = string.Join("/", group.tabs.Select(t => t.name));

            // An events tab is preferred over a challenges tab as the template; the name test is
            // case-insensitive and skips tabs without a name.
            UI_TabGroup.Tab template = group.tabs.FirstOrDefault(x => x.name != null && x.name.ToLowerInvariant().Contains("event"))
                ?? group.tabs.FirstOrDefault(x => x.name != null && x.name.ToLowerInvariant().Contains("challenge"));
            if (template == null || template.button == null || template.tabObject == null)
            {
                Plugin.Log.LogDebug("Tab group '" + group.name + "' [" + tabList + "] is not the play screen - skipped.");
                return;
            }
            injected.Add(group);
            Scene scene = group.gameObject.scene;
            Plugin.Log.LogInfo("Menu tabs: " + tabList);

            // Maps whose file names differ only in case count as the same map, and only the first
            // path listed is kept. Hidden maps are dropped after that, so a hidden first copy also
            // hides its duplicates. Cards are sorted by file name.
            List<string> maps = Plugin.Instance.AllMapFiles()
                .GroupBy(p => Path.GetFileNameWithoutExtension(p), StringComparer.OrdinalIgnoreCase).Select(g => g.First())   // duplicate names: first one wins
                .Where(p => !Plugin.IsHiddenMap(p))
                .OrderBy(p => Path.GetFileNameWithoutExtension(p)).ToList();

            // If the game has its own CUSTOM tab, use it. Otherwise append one of our own.
            UI_TabGroup.Tab builtIn = group.tabs.FirstOrDefault(t => string.Equals(t.name?.Trim(), "custom", StringComparison.OrdinalIgnoreCase));
            if (builtIn != null && builtIn.button != null && builtIn.tabObject != null)
            {
                UseBuiltInTab(builtIn, maps, scene);
                return;
            }

            // The active state is restored straight after copying, so the template page looks the
            // same to the player afterwards.
            bool wasActive = template.tabObject.activeSelf;
            template.tabObject.SetActive(false);                                         // copied while hidden, so the copy starts hidden too
            GameObject page = UnityEngine.Object.Instantiate(template.tabObject, template.tabObject.transform.parent);
            template.tabObject.SetActive(wasActive);
            page.name = "CUSTOM Page";

            var cards = page.GetComponentsInChildren<UI_Gamemode_Button>(true);
            UI_Gamemode_Button cardTemplate = cards.FirstOrDefault();
            if (cardTemplate == null)
            {
                // When the copied page has no card, any card in the same scene is copied instead;
                // when there is none at all, the new page is destroyed and no tab is added.
                UI_Gamemode_Button any = Resources.FindObjectsOfTypeAll<UI_Gamemode_Button>().FirstOrDefault(c => c.gameObject.scene == scene);
                if (any == null) { Plugin.Log.LogWarning("No level card found to copy - CUSTOM tab not added."); UnityEngine.Object.Destroy(page); return; }
                cardTemplate = UnityEngine.Object.Instantiate(any, page.transform);
            }
            // Only the template card survives. Destroy runs at the end of the frame, but the
            // cloning below starts from the template alone, so the other cards are never copied.
            foreach (var c in cards) if (c != cardTemplate) UnityEngine.Object.Destroy(c.gameObject);

            // replace the page's own labels that carry the template tab's name with CUSTOM
            foreach (TMP_Text tx in page.GetComponentsInChildren<TMP_Text>(true))
                if (tx.GetComponentInParent<UI_Gamemode_Button>(true) == null && tx.text.Trim().Equals(template.name.Trim(), StringComparison.OrdinalIgnoreCase))
                    tx.text = TabName;

            // one card per map, under its own gamemode
            M_Gamemode baseMode = cardTemplate.gamemode;
            // The map table is cleared here, so only the cards of the most recently filled page
            // can build a level.
            ModeToMap.Clear();
            RectTransform cardRect = cardTemplate.GetComponent<RectTransform>();
            bool layout = cardTemplate.transform.parent.GetComponent<LayoutGroup>() != null;
            Vector2 cardAnchor = cardRect != null ? cardRect.anchoredPosition : Vector2.zero;
            // With no RectTransform, a card width of 300 is assumed; 24 is the gap. For example, a
            // width of 276 gives a step of 300, so the third card sits 600 to the right of the
            // first.
            float cardStep = (cardRect != null ? cardRect.rect.width : 300f) + 24f;
            Selectable firstCard = null;
            for (int i = 0; i < maps.Count; i++)
            {
                // The template itself becomes the first card, and every other card is cloned from
                // it after it has already been renamed and given its mode.
                var card = i == 0 ? cardTemplate : UnityEngine.Object.Instantiate(cardTemplate, cardTemplate.transform.parent);
                card.name = "Card " + Path.GetFileNameWithoutExtension(maps[i]);
                card.gamemode = MakeMode(baseMode, maps[i]);
                if (!layout)                                                      // free-placed cards are laid out by hand
                {
                    RectTransform crt = card.GetComponent<RectTransform>();
                    if (crt != null) crt.anchoredPosition = cardAnchor + new Vector2(cardStep * i, 0f);
                }
                if (firstCard == null) firstCard = card.GetComponent<Selectable>();
            }
            // With no maps the template is hidden rather than destroyed, so the page shows no
            // cards.
            if (maps.Count == 0) cardTemplate.gameObject.SetActive(false);
            RegisterModes();

            // the tab button, appended at the end of the tab row (a laid-out row re-flows around the new button on its own; free-placed ones are slotted in by position)
            Button anchor = group.tabs.Select(t => t.button).Where(b => b != null && b.transform.parent == template.button.transform.parent).OrderBy(b => b.transform.GetSiblingIndex()).Last();
            GameObject newBtn = UnityEngine.Object.Instantiate(template.button.gameObject, template.button.transform.parent);
            newBtn.name = "CUSTOM Tab";
            newBtn.transform.SetSiblingIndex(anchor.transform.GetSiblingIndex() + 1);
            if (newBtn.transform.parent.GetComponent<LayoutGroup>() == null)
            {
                // All tab buttons are ordered by x here, not just those sharing a parent. The new
                // button goes one step past the rightmost: the gap between the last two buttons,
                // or the last button's width plus 16 when there is only one.
                var cells = group.tabs.Select(t => t.button).Where(b => b != null).Select(b => b.GetComponent<RectTransform>()).OrderBy(rt => rt.anchoredPosition.x).ToList();
                RectTransform last = cells.Last();
                float step = cells.Count > 1 ? last.anchoredPosition.x - cells[cells.Count - 2].anchoredPosition.x : last.rect.width + 16f;
                newBtn.GetComponent<RectTransform>().anchoredPosition = last.anchoredPosition + new Vector2(step, 0f);
            }
            TMP_Text label = newBtn.GetComponentInChildren<TMP_Text>(true);
            if (label != null) label.text = TabName;
            Button button = newBtn.GetComponent<Button>();

            // The new tab is registered before the click handler is wired, so SelectTab can find
            // it by name.
            group.tabs.Add(new UI_TabGroup.Tab { name = TabName, button = button, tabObject = page, buttonText = label, firstSelect = firstCard });

            // the button selects our tab, but only when the group's private 'group' field is set
            FieldInfo groupField = typeof(UI_TabGroup).GetField("group", BindingFlags.NonPublic | BindingFlags.Instance);
            if (groupField?.GetValue(group) != null) button.onClick.AddListener(() => group.SelectTab(TabName));

            // The page stays hidden until the tab is selected.
            page.SetActive(false);
            if (label != null) Plugin.Instance.StartCoroutine(KeepLabel(label));
            Plugin.Log.LogInfo(string.Format("{0} tab added with {1} map card(s): {2}", TabName, maps.Count, string.Join(", ", maps.Select(p => Path.GetFileNameWithoutExtension(p)).ToArray())));
        }

        // The game already has a CUSTOM tab: turn it into a normal tab - visible, title set - and fill it with one card per map by
        // copying its own first card. The other cards are removed.
        private static void UseBuiltInTab(UI_TabGroup.Tab tab, List<string> maps, Scene scene)
        {
            // Clearing onlyDev and activating the button is what makes the game's hidden CUSTOM
            // tab show up.
            tab.onlyDev = false;                                                 // shown outside dev builds too
            tab.button.gameObject.SetActive(true);
            TMP_Text label = tab.buttonText != null ? tab.buttonText : tab.button.GetComponentInChildren<TMP_Text>(true);
            if (label != null) { label.text = TabName; Plugin.Instance.StartCoroutine(KeepLabel(label)); }

            GameObject page = tab.tabObject;
            var cards = page.GetComponentsInChildren<UI_Gamemode_Button>(true);
            // A card directly under an object named "Content" is preferred, so that its siblings
            // are the list of cards that gets cleared.
            UI_Gamemode_Button cardTemplate = cards.FirstOrDefault(c => c.transform.parent != null && c.transform.parent.name == "Content")   // prefer a card in the page's Content
                ?? cards.FirstOrDefault();
            if (cardTemplate == null)
            {
                UI_Gamemode_Button any = Resources.FindObjectsOfTypeAll<UI_Gamemode_Button>().FirstOrDefault(c => c.gameObject.scene == scene);
                if (any == null) { Plugin.Log.LogWarning("No level card found to copy - CUSTOM tab left empty."); return; }
                // The fallback card is placed straight under the page, so the clearing below
                // leaves the page alone.
                cardTemplate = UnityEngine.Object.Instantiate(any, page.transform);
            }
            // drop everything next to the chosen card
            if (cards.Length > 0)
                foreach (Transform t in cardTemplate.transform.parent.Cast<Transform>().ToList())
                    if (t != cardTemplate.transform) UnityEngine.Object.Destroy(t.gameObject);

            tab.firstSelect = FillCards(cardTemplate, maps);
            Plugin.Log.LogInfo(string.Format("Built-in Custom tab enabled with {0} map card(s): {1}", maps.Count, string.Join(", ", maps.Select(p => Path.GetFileNameWithoutExtension(p)).ToArray())));
        }

        // One gamemode card per map, laid out like the template. Returns the first card's button.
        private static Selectable FillCards(UI_Gamemode_Button cardTemplate, List<string> maps)
        {
            M_Gamemode baseMode = cardTemplate.gamemode;
            ModeToMap.Clear();
            RectTransform rect = cardTemplate.GetComponent<RectTransform>();
            bool layout = cardTemplate.transform.parent.GetComponent<LayoutGroup>() != null;
            Vector2 anchor = rect != null ? rect.anchoredPosition : Vector2.zero;
            float step = (rect != null ? rect.rect.width : 300f) + 24f;
            Selectable first = null;
            for (int i = 0; i < maps.Count; i++)
            {
                var card = i == 0 ? cardTemplate : UnityEngine.Object.Instantiate(cardTemplate, cardTemplate.transform.parent);
                card.name = "Card " + Path.GetFileNameWithoutExtension(maps[i]);
                card.gamemode = MakeMode(baseMode, maps[i]);
                // Built-in cards may start inactive, so each one is switched on here.
                card.gameObject.SetActive(true);
                if (!layout) { RectTransform crt = card.GetComponent<RectTransform>(); if (crt != null) crt.anchoredPosition = anchor + new Vector2(step * i, 0f); }
                if (first == null) first = card.GetComponent<Selectable>();
            }
            if (maps.Count == 0) cardTemplate.gameObject.SetActive(false);
            RegisterModes();
            return first;
        }

        // Keep the tab label on CUSTOM for a few seconds, in case the game rewrites it.
        private static IEnumerator KeepLabel(TMP_Text label)
        {
            // Real time is used, so the five seconds still run out while the game is paused or
            // time is scaled.
            float until = Time.realtimeSinceStartup + 5f;
            while (label != null && Time.realtimeSinceStartup < until)
            {
                if (label.text != TabName) label.text = TabName;
                yield return null;
            }
        }

        // A card for one map: clone the base mode, replace the content, leave the rest of its look and behaviour alone.
        private static M_Gamemode MakeMode(M_Gamemode baseMode, string mapPath)
        {
            string mapId = Path.GetFileNameWithoutExtension(mapPath);
            string pretty = Pretty(mapId);
            string mapDir = Path.GetDirectoryName(mapPath);

            // Campaign's own mode is the base whenever it exists
            M_Gamemode campaign = CL_AssetManager.GetFullCombinedAssetDatabase().gamemodeAssets
                .FirstOrDefault(g => g != null && (g.name == "GM_Campaign" || g.gamemodeName == "Campaign"));
            // The card's own mode is used only when no Campaign mode is found in the combined
            // database.
            if (campaign != null) baseMode = campaign;
            M_Gamemode mode = UnityEngine.Object.Instantiate(baseMode);
            mode.name = "WKMap_" + mapId;
            // Keeps the runtime copy from being unloaded while only the card and the map table
            // refer to it.
            mode.hideFlags = HideFlags.DontUnloadUnusedAsset;
            mode.gamemodeName = "Custom Map - " + pretty;

            string txt = Path.Combine(mapDir, mapId + ".txt");
            string description = File.Exists(txt) ? File.ReadAllText(txt).Replace("\r\n", "\n") : null;
            string title = pretty;
            // A first line "title:" (any case) sets the card title; its six characters are cut
            // off. The rest of the file is the description, which is empty when there is only one
            // line. A blank title falls back to the prettified file name.
            if (description != null && description.StartsWith("title:", StringComparison.OrdinalIgnoreCase))
            {
                int nl = description.IndexOf('\n');
                title = (nl < 0 ? description.Substring(6) : description.Substring(6, nl - 6)).Trim();
                description = nl < 0 ? "" : description.Substring(nl + 1);
                if (title.Length == 0) title = pretty;
            }
            mode.useCustomCapsuleName = true;                                    // take exactly what we set instead of the template mode's own card settings
            mode.capsuleName = title.ToUpperInvariant();
            // When there is no .txt file, a fixed description is used; an empty description from a
            // title-only file is kept as it is.
            mode.modeDescription = description ?? "Custom map: " + pretty + ".\nBuilt in a 3D tool, loaded by WK Map Loader.\nFall off = back to the start. No mass.";
            mode.introText = title;
            mode.newGameText = "Play";
            Plugin.Log.LogInfo("[card] '" + pretty + "' based on '" + baseMode.gamemodeName + "' (scene '" + baseMode.gamemodeScene + "', objects: " +
                string.Join(", ", (baseMode.gamemodeObjects ?? new List<GameObject>()).Where(o => o != null).Select(o => o.name).ToArray()) + ")");
            // The base mode is logged before the scene is overridden, so the log shows what the
            // copy came from.
            mode.gamemodeScene = "Game-Main";
            mode.modeType = M_Gamemode.GameType.Normal;
            // These lists start empty; the GetGenerationList prefix puts the built level in at
            // play time.
            mode.playlistLevelAssets = new List<M_Level.LevelAssetHolder>();     // filled from our map when the game needs the list
            mode.playlistLevels = new List<M_Level>();
            mode.regions = new List<M_Region>();
            mode.startItems = new List<M_Gamemode.SpawnItem>();
            mode.gamemodeSettings = new List<GamemodeSetting>();                 // no settings screen
            mode.useGamemodeSettings = false;
            mode.gamemodeModule = null;
            mode.modeTags = new List<string> { "custommap" };
            mode.isEndless = false;
            mode.hasRevives = false;
            mode.hasPerks = false;
            mode.allowAchievements = false;
            mode.allowHeightAchievements = false;
            mode.allowLeaderboardScoring = false;
            mode.allowCompetitive = false;
            mode.allowHardmode = false;
            mode.allowIronKnuckle = false;
            mode.steamLeaderboardName = "";
            mode.roachBankID = "custommap-bank";
            mode.showBankAmount = false;
            mode.saveRoaches = false;
            mode.gooSpeedMult = 0f;
            mode.gooSpeedIncreaseMult = 0f;
            mode.hiddenUntilUnlocked = false;
            mode.unlockAchievement = "";
            mode.unlockHint = "";
            mode.devOnly = false;

            Sprite art = LoadSprite(Path.Combine(mapDir, mapId + ".png"));        // the map's thumbnail, shown in its place on the card
            if (art != null) { mode.capsuleArt = art; mode.screenArt = art; }

            // The mode object is the key, so a card only builds a map when its own mode instance
            // is in the table.
            ModeToMap[mode] = mapPath;
            return mode;
        }

        // Our modes live in a database of our own, added once and refilled with the current cards' modes.
        private static void RegisterModes()
        {
            if (modeDb == null)
            {
                modeDb = ScriptableObject.CreateInstance<WKAssetDatabase>();
                modeDb.hideFlags = HideFlags.DontUnloadUnusedAsset;
                Plugin.FillNullLists(modeDb);
                modeDb.id = ModeDatabaseId;
                CL_AssetManager.AddNewDatabase(ModeDatabaseId, modeDb);
            }
            // The database is refilled from the map table, so modes from earlier, replaced cards
            // drop out.
            modeDb.gamemodeAssets.Clear();
            modeDb.gamemodeAssets.AddRange(ModeToMap.Keys);
            CL_AssetManager.RefreshDatabaseList();
        }

        private static Sprite LoadSprite(string png)
        {
            if (!File.Exists(png)) return null;
            // The 2x2 size is a placeholder; LoadImage resizes the texture to the image. An
            // unreadable file yields no sprite.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Point;                                   // keep the pixel-art look
            if (!ImageConversion.LoadImage(tex, File.ReadAllBytes(png))) return null;
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            var sp = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
            sp.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return sp;
        }

        private static string Pretty(string id)
        {
            // Underscores and hyphens become spaces, runs of separators collapse, and each word's
            // first letter is capitalised, e.g. "old_mine-2" becomes "Old Mine 2".
            return string.Join(" ", id.Replace('_', ' ').Replace('-', ' ').Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                                      .Select(w => char.ToUpperInvariant(w[0]) + w.Substring(1)).ToArray());
        }
    }

    // Offers every tab group to the CUSTOM tab injection as it starts.
    [HarmonyPatch(typeof(UI_TabGroup), "Start")]
    internal static class TabGroupStartPatch
    {
        private static void Prefix(UI_TabGroup __instance)
        {
            // A prefix, so the tab is in the list before the group's own Start runs.
            CustomMenu.TryInject(__instance);
        }
    }

    // Fills in a CUSTOM card's level when the game asks for its generation list; the map is built anew on every call.
    [HarmonyPatch(typeof(M_Gamemode), "GetGenerationList")]
    internal static class CustomModeGenerationPatch
    {
        private static void Prefix(M_Gamemode __instance)
        {
            Plugin.Log.LogInfo(string.Format("[card] GetGenerationList on '{0}' (ours: {1}, ", __instance != null ? __instance.gamemodeName : null, CustomMenu.ModeToMap.ContainsKey(__instance)) +
                string.Format("type {0}, player {1})", __instance?.modeType, ENT_Player.playerObject != null ? "yes" : "no"));
            if (!CustomMenu.ModeToMap.TryGetValue(__instance, out string mapPath)) return;
            try
            {
                // A fresh level holder is built on every call and replaces the list before the
                // original method reads it. If the build fails, the list stays as it was.
                M_Level.LevelAssetHolder holder = Plugin.Instance.BuildHolder(mapPath);
                if (holder != null)
                {
                    __instance.playlistLevelAssets = new List<M_Level.LevelAssetHolder> { holder };
                    Plugin.Log.LogInfo("[card] built '" + holder.id + "' from " + mapPath);
                }
                else Plugin.Log.LogError("[card] could not build map '" + mapPath + "'.");
            }
            catch (Exception e) { Plugin.Log.LogError("[card] building map failed: " + e); }
        }

        /// <summary>
        /// Only logs the result, for our modes only.
        /// </summary>
        private static void Postfix(M_Gamemode __instance, List<M_Level.LevelAssetHolder> __result)
        {
            if (!CustomMenu.ModeToMap.ContainsKey(__instance)) return;
            Plugin.Log.LogInfo("[card] generation list: " + (__result == null ? "null" : string.Join(", ", __result.Select(h => h?.id ?? "null"))));
        }
    }
}
