/*
 * Adds a CUSTOM tab of map cards to the game's Play menu whenever a UI_TabGroup starts, hooked by
 * a Harmony prefix on Start. Inject chooses a model tab whose name contains "event", or failing
 * that "challenge". If the group already has a tab named custom, that tab is switched on and
 * filled; otherwise the model's page and button are cloned and a new tab is appended. Each map
 * gets a card carrying a fresh M_Gamemode from MakeMode, which is recorded in ModeToMap and Titles
 * and published through a plugin-owned asset database by RegisterModes. A Refresh postfix on
 * UI_GamemodeText swaps a recorded mode's gamemodeName for its stored title.
 */
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace WKMapLoader
{
    /// <summary>
    /// Puts a CUSTOM tab on the game's own Play menu. Whenever that menu is built, a page is
    /// cloned off its event/challenge tab with one level card per map in Maps/. The cards are
    /// ordinary M_Gamemode assets and the tab an ordinary UI_TabGroup entry: selection
    /// behaviour, layout and styling are the game's own code.
    /// </summary>
    static class CustomMenu
    {
        /// <summary>
        /// Used as the button label, the Tab.name and the SelectTab key, and KeepLabel compares
        /// against it, so all of these must stay equal.
        /// </summary>
        const string TabName = "CUSTOM";

        // Purpose-made container for card gamemodes; its list is refilled on every injection.
        const string ModeDatabaseId = "wkcustommodes";
        /// <summary>
        /// Created on the first RegisterModes call and reused afterwards; only its gamemodeAssets
        /// list changes between injections.
        /// </summary>
        static WKAssetDatabase modeDb;

        // gamemode asset -> map file
        internal static readonly Dictionary<M_Gamemode, string> ModeToMap = new Dictionary<M_Gamemode, string>();
        // gamemode asset -> display title
        internal static readonly Dictionary<M_Gamemode, string> Titles = new Dictionary<M_Gamemode, string>();

        /// <summary>
        /// A group is added only after it is recognised as the play screen, so a skipped group is
        /// checked again if Start runs for it once more.
        /// </summary>
        static readonly HashSet<UI_TabGroup> injected = new HashSet<UI_TabGroup>();

        /// <summary>
        /// Exceptions are logged and swallowed, so the game's Start still runs after a failed
        /// injection.
        /// </summary>
        public static void TryInject(UI_TabGroup group)
        {
            try { Inject(group); }
            catch (Exception ex) { Plugin.Log.LogError("CUSTOM tab injection failed: " + ex); }
        }

        static void Inject(UI_TabGroup group)
        {
            if (group == null || group.tabs == null) return;
            // Each tab group is injected at most once, even if Start is called again for it.
            if (injected.Contains(group)) return; // each tab group only once

            // Used only in log messages.
            string tabs = string.Join("/", group.tabs.Select(t => t.name));
            // The match ignores case. For tabs "Campaign/Event/Endless" the model is Event; for
            // "Campaign/Challenges" it is Challenges.
            UI_TabGroup.Tab tmpl = group.tabs.FirstOrDefault(x => x.name != null && x.name.ToLowerInvariant().Contains("event"))
                ?? group.tabs.FirstOrDefault(x => x.name != null && x.name.ToLowerInvariant().Contains("challenge"));
            if (tmpl == null || tmpl.button == null || tmpl.tabObject == null)
            {
                Plugin.Log.LogDebug("Tab group '" + group.name + "' [" + tabs + "] is not the play screen - skipped.");
                return;
            }
            // The group is marked before any cloning, so an exception or early return further down
            // is never retried for it.
            injected.Add(group);

            // Limits the search for a borrowed card to this menu's scene.
            Scene scene = group.gameObject.scene;

            // The map list below holds one path per file name, compared without extension and
            // ignoring case, with the first path from AllMapFiles kept. Hidden maps are dropped
            // and the rest are sorted by name. For example, Tower.a and sub/tower.b give one card.
            Plugin.Log.LogInfo("Menu tabs: " + tabs);

            // ---- maps to show -------------------------------------------------------
            List<string> maps = Plugin.Instance.AllMapFiles()
                .GroupBy(Path.GetFileNameWithoutExtension, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First()) // first path wins, as in the loader
                .Where(p => !Plugin.IsHiddenMap(p))
                .OrderBy(p => Path.GetFileNameWithoutExtension(p))
                .ToList();

            // ---- clone the tab's click target + page, rename to CUSTOM --------------
            // A tab bearing our name already exists: it owns the page the game will render.
            UI_TabGroup.Tab existingCustom = group.tabs.FirstOrDefault(t =>
                string.Equals(t.name?.Trim(), "custom", StringComparison.OrdinalIgnoreCase));
            // A tab named custom, with surrounding spaces trimmed and case ignored, is reused only
            // when it has both a button and a page.
            if (existingCustom != null && existingCustom.button != null && existingCustom.tabObject != null)
            {
                // No page or button is cloned on this path.
                UseBuiltInTab(existingCustom, maps, scene);
                return;
            }

            // model tab off while cloning, then restored.
            bool modelActive = tmpl.tabObject.activeSelf;
            // Cloning while the model is inactive makes the copy start inactive. The model's own
            // active state is put back straight after.
            tmpl.tabObject.SetActive(false);
            GameObject page = UnityEngine.Object.Instantiate(tmpl.tabObject, tmpl.tabObject.transform.parent);
            tmpl.tabObject.SetActive(modelActive);
            page.name = "CUSTOM Page";

            // Includes inactive cards.
            UI_Gamemode_Button[] cards = page.GetComponentsInChildren<UI_Gamemode_Button>(true);

            // The first card is the template and also becomes the first map's card.
            UI_Gamemode_Button cardTemplate = cards.FirstOrDefault();
            if (cardTemplate == null)
            {
                // Some tabs start empty - borrow a real card from the same scene.
                UI_Gamemode_Button any = Resources.FindObjectsOfTypeAll<UI_Gamemode_Button>()
                    .FirstOrDefault(c => c.gameObject.scene == scene);
                // The half-built page is destroyed, but the group stays in injected.
                if (any == null) { Plugin.Log.LogWarning("No level card found to copy - CUSTOM tab not added."); UnityEngine.Object.Destroy(page); return; }
                // The borrowed card is copied under the page root.
                cardTemplate = UnityEngine.Object.Instantiate(any, page.transform);
            }
            // Destroy is deferred to the end of the frame, so the removed cards still exist for
            // the rest of this call.
            foreach (UI_Gamemode_Button c in cards) if (c != cardTemplate) UnityEngine.Object.Destroy(c.gameObject);

            // Page headings outside cards whose text equals the model tab's name, ignoring case,
            // are relabelled. For example "EVENT" on an "Event" tab becomes CUSTOM.
            foreach (TMP_Text tx in page.GetComponentsInChildren<TMP_Text>(true))
                if (tx.GetComponentInParent<UI_Gamemode_Button>(true) == null
                    && tx.text.Trim().Equals(tmpl.name.Trim(), StringComparison.OrdinalIgnoreCase))
                    tx.text = TabName;

            // ---- one card per map ---------------------------------------------------
            M_Gamemode baseMode = cardTemplate.gamemode;
            // Only the cards built now keep entries, so earlier groups' modes drop out of the
            // title lookup and the database.
            ModeToMap.Clear();
            Titles.Clear();

            RectTransform cardRt = cardTemplate.GetComponent<RectTransform>();
            // With a LayoutGroup on the card's parent, placement is left to the layout.
            bool grid = cardTemplate.transform.parent.GetComponent<LayoutGroup>() != null;
            Vector2 origin = cardRt != null ? cardRt.anchoredPosition : Vector2.zero;
            // For a 300-wide card the pitch is 324, so card i sits at origin.x + 324·i. Without a
            // RectTransform the width is taken as 300.
            float pitch = (cardRt != null ? cardRt.rect.width : 300f) + 24f;

            Selectable firstSelect = null;
            for (int i = 0; i < maps.Count; i++)
            {
                UI_Gamemode_Button card = i == 0 ? cardTemplate : UnityEngine.Object.Instantiate(cardTemplate, cardTemplate.transform.parent);
                card.name = "Card " + Path.GetFileNameWithoutExtension(maps[i]);

                card.gamemode = MakeMode(baseMode, maps[i]);

                if (!grid) // layout groups lay the clones out themselves
                {
                    RectTransform rt = card.GetComponent<RectTransform>();
                    if (rt != null) rt.anchoredPosition = origin + new Vector2(pitch * i, 0);
                }
                // The first card's Selectable becomes the tab's firstSelect.
                if (firstSelect == null) firstSelect = card.GetComponent<Selectable>();
            }
            // With no maps, the template is hidden and the page shows no cards.
            if (maps.Count == 0) cardTemplate.gameObject.SetActive(false);

            FitContent(cardTemplate.transform.parent); // keep the rail scrolling every card
            // Runs after every card's mode exists, so the database gets the full set.
            RegisterModes();

            // ---- the tab button: clone, place after the last tab --------------------
            Button lastBtn = group.tabs
                .Select(t => t.button)
                .Where(b => b != null && b.transform.parent == tmpl.button.transform.parent)
                .OrderBy(b => b.transform.GetSiblingIndex())
                .Last();
            // The tab button that comes last is the rightmost sibling, by sibling index, among tab
            // buttons sharing the model button's parent. The model button itself qualifies, so
            // that list is never empty for Last().
            GameObject newBtn = UnityEngine.Object.Instantiate(tmpl.button.gameObject, tmpl.button.transform.parent);
            newBtn.name = "CUSTOM Tab";
            newBtn.transform.SetSiblingIndex(lastBtn.transform.GetSiblingIndex() + 1);

            // Plain container: step by the width of the tab cell it hosts.
            if (newBtn.transform.parent.GetComponent<LayoutGroup>() == null)
            {
                // Buttons sorted by x. For x = 0, 200, 400 the step is 200 and the new button goes
                // to 600; with a single button the step is its width plus 16.
                List<RectTransform> cells = group.tabs.Select(t => t.button).Where(b => b != null)
                    .Select(b => b.GetComponent<RectTransform>()).OrderBy(rt => rt.anchoredPosition.x).ToList();
                RectTransform last = cells.Last();
                float step = cells.Count > 1 ? last.anchoredPosition.x - cells[cells.Count - 2].anchoredPosition.x
                                               : last.rect.width + 16f;
                newBtn.GetComponent<RectTransform>().anchoredPosition = last.anchoredPosition + new Vector2(step, 0);
            }

            TMP_Text label = newBtn.GetComponentInChildren<TMP_Text>(true);
            if (label != null) label.text = TabName;

            Button cloneButton = newBtn.GetComponent<Button>();
            // Because this runs in a Start prefix, the tab is already in the list when the group's
            // own Start runs.
            group.tabs.Add(new UI_TabGroup.Tab { name = TabName, button = cloneButton, tabObject = page, buttonText = label, firstSelect = firstSelect });

            // Reads a non-public field named group by reflection. A click listener is added only
            // when that field is present and set.
            FieldInfo groupField = typeof(UI_TabGroup).GetField("group", BindingFlags.Instance | BindingFlags.NonPublic);
            if (groupField != null && groupField.GetValue(group) != null)
                cloneButton.onClick.AddListener(() => group.SelectTab(TabName));

            // The page stays hidden until the tab is selected.
            page.SetActive(false);

            // The label is held at TabName for a few seconds after creation.
            if (label != null) Plugin.Instance.StartCoroutine(KeepLabel(label));

            Plugin.Log.LogInfo(string.Format("{0} tab added with {1} map card(s): {2}",
                TabName, maps.Count, string.Join(", ", maps.Select(Path.GetFileNameWithoutExtension))));
        }

        // Built-in CUSTOM tab: switch it on and put the map cards in.
        static void UseBuiltInTab(UI_TabGroup.Tab tab, List<string> maps, Scene scene)
        {
            // Clears the dev-only flag and shows the button, so the built-in tab appears in normal
            // play.
            tab.onlyDev = false;
            tab.button.gameObject.SetActive(true);

            // Prefers the tab's own buttonText, else the first TMP_Text under the button.
            TMP_Text label = tab.buttonText != null ? tab.buttonText : tab.button.GetComponentInChildren<TMP_Text>(true);
            if (label != null) { label.text = TabName; Plugin.Instance.StartCoroutine(KeepLabel(label)); }

            GameObject page = tab.tabObject;
            UI_Gamemode_Button[] cards = page.GetComponentsInChildren<UI_Gamemode_Button>(true);
            // Prefers a card sitting directly under an object named "Content", else any card on
            // the page.
            UI_Gamemode_Button cardTemplate = cards.FirstOrDefault(c => c.transform.parent != null && c.transform.parent.name == "Content")
                                              ?? cards.FirstOrDefault();
            if (cardTemplate == null)
            {
                UI_Gamemode_Button any = Resources.FindObjectsOfTypeAll<UI_Gamemode_Button>()
                    .FirstOrDefault(c => c.gameObject.scene == scene);
                // The tab stays enabled but gets no map cards, and ModeToMap and Titles keep their
                // previous contents.
                if (any == null) { Plugin.Log.LogWarning("No level card found to copy - CUSTOM tab left empty."); return; }
                cardTemplate = UnityEngine.Object.Instantiate(any, page.transform);
            }
            // Children are copied to a list before destroying. Every sibling of the template goes,
            // not only cards; a card borrowed onto a page with none keeps the page's other children.
            if (cards.Length > 0)
                foreach (Transform child in cardTemplate.transform.parent.Cast<Transform>().ToList())
                    if (child != cardTemplate.transform) UnityEngine.Object.Destroy(child.gameObject);

            // FillCards returns the first card's Selectable, or null when there are no maps.
            tab.firstSelect = FillCards(cardTemplate, maps);
            Plugin.Log.LogInfo(string.Format("Built-in Custom tab enabled with {0} map card(s): {1}",
                maps.Count, string.Join(", ", maps.Select(Path.GetFileNameWithoutExtension))));
        }

        /// <summary>
        /// Same card building as in Inject, except that each card is also set active here. Clears
        /// and refills ModeToMap and Titles, then publishes the modes.
        /// </summary>
        static Selectable FillCards(UI_Gamemode_Button cardTemplate, List<string> maps)
        {
            M_Gamemode baseMode = cardTemplate.gamemode;
            ModeToMap.Clear();
            Titles.Clear();

            RectTransform cardRt = cardTemplate.GetComponent<RectTransform>();
            bool grid = cardTemplate.transform.parent.GetComponent<LayoutGroup>() != null;
            Vector2 origin = cardRt != null ? cardRt.anchoredPosition : Vector2.zero;
            float pitch = (cardRt != null ? cardRt.rect.width : 300f) + 24f;

            Selectable firstSelect = null;
            for (int i = 0; i < maps.Count; i++)
            {
                UI_Gamemode_Button card = i == 0 ? cardTemplate : UnityEngine.Object.Instantiate(cardTemplate, cardTemplate.transform.parent);
                card.name = "Card " + Path.GetFileNameWithoutExtension(maps[i]);
                card.gamemode = MakeMode(baseMode, maps[i]);

                // The template may start inactive, and clones copy its state, so each card is
                // switched on explicitly.
                card.gameObject.SetActive(true);

                if (!grid)
                {
                    RectTransform rt = card.GetComponent<RectTransform>();
                    if (rt != null) rt.anchoredPosition = origin + new Vector2(pitch * i, 0);
                }
                if (firstSelect == null) firstSelect = card.GetComponent<Selectable>();
            }
            if (maps.Count == 0) cardTemplate.gameObject.SetActive(false);
            FitContent(cardTemplate.transform.parent);
            RegisterModes();
            return firstSelect;
        }

        // The rail should follow its cards instead of being clipped by the viewport.
        static void FitContent(Transform content)
        {
            // Applies only to a RectTransform carrying a HorizontalLayoutGroup. The anchors and
            // pivot move to the left edge while the current width is kept. For example, a
            // stretched 800-wide rail stays 800 wide, then the fitter resizes it to its preferred
            // width and it grows to the right.
            RectTransform rt = content as RectTransform;
            if (rt == null || content.GetComponent<HorizontalLayoutGroup>() == null) return;
            float w = rt.rect.width;
            rt.anchorMin = new Vector2(0f, rt.anchorMin.y);
            rt.anchorMax = new Vector2(0f, rt.anchorMax.y);
            rt.pivot = new Vector2(0f, rt.pivot.y);
            rt.sizeDelta = new Vector2(w, rt.sizeDelta.y);
            // An existing fitter is reused and switched to preferred width.
            ContentSizeFitter csf = content.GetComponent<ContentSizeFitter>() ?? content.gameObject.AddComponent<ContentSizeFitter>();
            csf.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            csf.enabled = true;
        }

        /// <summary>
        /// For 5 seconds of real time, each frame puts TabName back if something else changed the
        /// text. It stops early once the label is destroyed.
        /// </summary>
        static IEnumerator KeepLabel(TMP_Text label)
        {
            float until = Time.realtimeSinceStartup + 5f;
            while (label != null && Time.realtimeSinceStartup < until)
            {
                if (label.text != TabName) label.text = TabName;
                yield return null;
            }
        }

        // ---------------------------------------------------------------------------

        static M_Gamemode MakeMode(M_Gamemode baseMode, string mapPath)
        {
            // The card id is the file name without extension; Pretty turns it into the default
            // title.
            string id = Path.GetFileNameWithoutExtension(mapPath);
            string title = Pretty(id);
            string dir = Path.GetDirectoryName(mapPath);

            // Always build on the campaign card when the database has one.
            var campaign = CL_AssetManager.GetFullCombinedAssetDatabase().gamemodeAssets
                           .FirstOrDefault(g => g != null && (g.name == "GM_Campaign" || g.gamemodeName == "Campaign"));
            // A campaign asset found in the combined database replaces the passed base mode; the
            // card's mode is used only when none is found.
            if (campaign != null) baseMode = campaign;

            // The clone is a separate asset, so the fields set below do not touch the base mode.
            M_Gamemode mode = UnityEngine.Object.Instantiate(baseMode);
            // Give each clone its own object name instead of the vanilla card's.
            mode.name = "WKMap_" + id;
            // Keeps the clone alive through unused-asset unloading, since only this plugin's
            // collections reference it.
            mode.hideFlags = HideFlags.DontUnloadUnusedAsset;
            mode.gamemodeName = "Custom Map - " + title; // stable non-Campaign branch
            // Sidecar text: what the creator typed is the title ("title:" first line) and the
            // card's about page.
            string descFile = Path.Combine(dir, id + ".txt");
            // The sidecar file is <id>.txt next to the map. CRLF becomes LF so the line splitting
            // below works.
            string descFull = File.Exists(descFile) ? File.ReadAllText(descFile).Replace("\r\n", "\n") : null;
            // "loader:" lines are not page text
            if (descFull != null) descFull = string.Join("\n", descFull.Split('\n')
                .Where(l => !l.TrimStart().StartsWith("loader:", StringComparison.OrdinalIgnoreCase))).TrimEnd('\n');

            // For "title: Big Drop\nClimb fast" the title is "Big Drop" and the description "Climb
            // fast". A bare "title:" falls back to the pretty name, and a single title line leaves
            // an empty description. The 6 is the length of "title:".
            string text = title;
            if (descFull != null && descFull.StartsWith("title:", StringComparison.OrdinalIgnoreCase))
            {
                int nl = descFull.IndexOf('\n');
                text = (nl < 0 ? descFull.Substring(6)
                               : descFull.Substring(6, nl - 6)).Trim();
                descFull = nl < 0 ? "" : descFull.Substring(nl + 1);
                if (text.Length == 0) text = title;
            }
            // capsule title = all caps, the line under the title = introText,
            // button = newGameText.
            mode.useCustomCapsuleName = true;
            // The capsule shows the title in upper case.
            mode.capsuleName = text.ToUpperInvariant();
            // the card's about page = what the creator typed under "title:" on first line,
            // else a stock-wording fallback
            mode.modeDescription = descFull ?? ("Custom map: " + title + ".\nBuilt in a 3D tool, loaded by WK Map Loader.\nFall off = back to the start. No mass.");
            // The stock description is used only when there is no sidecar file; an existing but
            // empty file gives an empty description.
            mode.introText = text;
            // the card's launch button
            mode.newGameText = "Play";
            // Logs which asset the card was built on, with its scene and object names.
            Plugin.Log.LogInfo("[card] '" + title + "' based on '" + baseMode.gamemodeName + "' (scene '" + baseMode.gamemodeScene
                + "', objects: " + string.Join(", ", (baseMode.gamemodeObjects ?? new List<GameObject>()).Where(o => o != null).Select(o => o.name)) + ")");

            // Scene and type are fixed whatever the base mode held.
            mode.gamemodeScene = "Game-Main";
            mode.modeType = M_Gamemode.GameType.Arcade;

            // The playlists, regions, start items and settings are replaced with empty lists, so
            // none of the base asset's content carries over.
            mode.playlistLevelAssets = new List<M_Level.LevelAssetHolder>();  // fresh list here
            mode.playlistLevels      = new List<M_Level>();
            mode.regions         = new List<M_Region>();
            mode.startItems      = new List<M_Gamemode.SpawnItem>();
            mode.gamemodeSettings = new List<GamemodeSetting>();              // unused unless useGamemodeSettings
            mode.useGamemodeSettings = false;
            mode.gamemodeModule  = null;
            mode.modeTags        = new List<string> { "custommap" };

            // Revives, perks, achievements, leaderboards, competitive and hard modes are all off.
            mode.isEndless              = false;
            mode.hasRevives             = false;
            mode.hasPerks               = false;
            mode.allowAchievements      = false;
            mode.allowHeightAchievements= false;
            mode.allowLeaderboardScoring= false;
            mode.allowCompetitive       = false;
            mode.allowHardmode          = false;
            mode.allowIronKnuckle       = false;
            mode.steamLeaderboardName   = "";
            mode.roachBankID            = "custommap-bank";
            mode.showBankAmount         = false;
            mode.saveRoaches            = false;

            // Both goo multipliers are zero.
            mode.gooSpeedMult = 0f;
            mode.gooSpeedIncreaseMult = 0f;
            mode.hiddenUntilUnlocked = false;
            mode.unlockAchievement = "";
            mode.unlockHint = "";
            mode.devOnly = false;

            // <id>.png fills both the capsule and screen art; <id>_bg.png then replaces only the
            // screen art.
            Sprite cap = LoadSprite(Path.Combine(dir, id + ".png"));
            if (cap != null) { mode.capsuleArt = cap; mode.screenArt = cap; }
            // explicit backdrop for the card about page: <id>_bg.png (else the thumbnail)
            Sprite bg = LoadSprite(Path.Combine(dir, id + "_bg.png"));
            if (bg != null) mode.screenArt = bg;

            // Keyed by the new asset, which is what cards, RegisterModes and the text patch look
            // up.
            ModeToMap[mode] = mapPath;
            Titles[mode] = text;
            return mode;
        }

        static void RegisterModes()
        {
            // Created and registered under ModeDatabaseId once; later calls reuse it.
            if (modeDb == null)
            {
                modeDb = ScriptableObject.CreateInstance<WKAssetDatabase>();
                modeDb.hideFlags = HideFlags.DontUnloadUnusedAsset;
                Plugin.FillNullLists(modeDb);
                // Not a database ID the game knows - owned by this plugin.
                modeDb.id = ModeDatabaseId;
                CL_AssetManager.AddNewDatabase(ModeDatabaseId, modeDb);
            }
            // The list is replaced with the current cards' modes, and the manager's database list
            // is then refreshed.
            modeDb.gamemodeAssets.Clear();
            modeDb.gamemodeAssets.AddRange(ModeToMap.Keys);
            CL_AssetManager.RefreshDatabaseList();
        }

        static Sprite LoadSprite(string png)
        {
            // Returns null when the file is missing or the image cannot be decoded. The 2x2
            // texture is resized by LoadImage, and point filtering keeps pixels sharp.
            if (!File.Exists(png)) return null;
            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Point;
            if (!tex.LoadImage(File.ReadAllBytes(png))) return null;
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            // The sprite covers the whole texture with a centred pivot.
            Sprite s = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
            s.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return s;
        }

        /// <summary>
        /// "big_drop-2" gives "Big Drop 2", and "my--map" gives "My Map" because empty pieces are
        /// removed. Only each word's first letter changes.
        /// </summary>
        static string Pretty(string id) =>
            string.Join(" ", id.Replace('_', ' ').Replace('-', ' ').Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(w => char.ToUpperInvariant(w[0]) + w.Substring(1)));
    }

    // ---------------------------------------------------------------------------

    // The menu is rebuilt over and over, and each build makes a fresh group whose Start is
    // our hook.
    [HarmonyPatch(typeof(UI_TabGroup), "Start")]
    static class TabGroupStartPatch
    {
        /// <summary>
        /// A prefix, so the tab exists before the group's own Start runs.
        /// </summary>
        static void Prefix(UI_TabGroup __instance) => CustomMenu.TryInject(__instance);
    }

    /// <summary>
    /// Applies only while the current gamemode is one of the recorded card modes.
    /// </summary>
    [HarmonyPatch(typeof(UI_GamemodeText), "Refresh")]
    static class GamemodeTextPatch
    {
        // Replace the gamemode name in the text with the card's chosen title.
        static void Postfix(UI_GamemodeText __instance)
        {
            // Every occurrence of, for example, "Custom Map - Big Drop" in the text is replaced by
            // the sidecar title.
            M_Gamemode gm = CL_GameManager.gamemode;
            if (gm == null || !CustomMenu.Titles.TryGetValue(gm, out string title)) return;
            TMP_Text t = __instance.GetComponent<TMP_Text>();
            if (t != null) t.text = t.text.Replace(gm.gamemodeName, title);
        }
    }
}
