// Stand-in for the game's menu classes: gamemodes, the Play menu's tab group, cards and mode text.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class GamemodeSetting
{
}

public class M_Gamemode : ScriptableObject
{
    public enum GameType { Campaign, Arcade }

    public class SpawnItem
    {
    }

    public string gamemodeName, gamemodeScene, capsuleName, modeDescription, introText, newGameText;
    public string steamLeaderboardName, roachBankID, unlockAchievement, unlockHint;
    public GameType modeType;
    public bool useCustomCapsuleName, useGamemodeSettings, isEndless, hasRevives, hasPerks;
    public bool allowAchievements, allowHeightAchievements, allowLeaderboardScoring, allowCompetitive, allowHardmode, allowIronKnuckle;
    public bool showBankAmount, saveRoaches, hiddenUntilUnlocked, devOnly;
    public float gooSpeedMult = 1f, gooSpeedIncreaseMult = 1f;
    public Sprite capsuleArt, screenArt;
    public GameObject gamemodeModule;
    public List<GameObject> gamemodeObjects = new List<GameObject>();
    public List<M_Level.LevelAssetHolder> playlistLevelAssets = new List<M_Level.LevelAssetHolder>();
    public List<M_Level> playlistLevels = new List<M_Level>();
    public List<M_Region> regions = new List<M_Region>();
    public List<SpawnItem> startItems = new List<SpawnItem>();
    public List<GamemodeSetting> gamemodeSettings = new List<GamemodeSetting>();
    public List<string> modeTags = new List<string>();

    // The playlist's level assets, then holders for its levels.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<M_Level.LevelAssetHolder> GetGenerationList()
    {
        var list = new List<M_Level.LevelAssetHolder>(playlistLevelAssets);
        foreach (M_Level level in playlistLevels)
            if (level != null) list.Add(M_Level.LevelAssetHolder.GetNewHolderFromLevel(level));
        return list;
    }
}

public class UI_TabGroup : MonoBehaviour
{
    [System.Serializable]
    public class Tab
    {
        public string name;
        public Button button;
        public GameObject tabObject;
        public TMP_Text buttonText;
        public Selectable firstSelect;
        public bool onlyDev;
    }

    public List<Tab> tabs = new List<Tab>();
    private Transform group;

    private void Awake() => group = transform;

    // Developer-only tabs are hidden; each tab button selects its tab; the first tab shows.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        foreach (Tab tab in tabs)
        {
            if (tab.button == null) continue;
            string name = tab.name;
            tab.button.gameObject.SetActive(!tab.onlyDev);
            tab.button.onClick.AddListener(() => SelectTab(name));
        }
        if (tabs.Count > 0) SelectTab(tabs[0].name);
    }

    public void SelectTab(string name)
    {
        foreach (Tab tab in tabs)
            if (tab.tabObject != null) tab.tabObject.SetActive(tab.name == name);
    }
}

public class UI_Gamemode_Button : MonoBehaviour
{
    public M_Gamemode gamemode;

    // Selecting the card starts a run of its mode: the mode becomes the game's, and the world is
    // generated from the mode's level list with the player at its start.
    public void StartGamemode()
    {
        CL_GameManager.gamemode = gamemode;
        WorldLoader.instance.RestartGenerationFromLevelList(new WorldLoader.GenerationParameters
        {
            preloadLevels = gamemode.GetGenerationList(),
            setPlayerPositionToStartLevel = true,
        });
    }
}

public class UI_GamemodeText : MonoBehaviour
{
    private void OnEnable() => Refresh();

    // Writes the current mode's name into the text.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Refresh()
    {
        TMP_Text text = GetComponent<TMP_Text>();
        if (text != null && CL_GameManager.gamemode != null) text.text = CL_GameManager.gamemode.gamemodeName;
    }
}
