// Stand-in for the game's main menu: the gamemodes in the asset database, the mode text on the
// screen, and the Play menu with its tabs of level cards, built afresh each time it is opened. At
// the main menu no run is going and no player exists; selecting a card starts a run.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Game;

public static partial class World
{
    public static GameObject PlayMenu;
    static M_Gamemode campaign, eventMode, testMode;
    // The player waits here, switched off, while the game is at its main menu.
    static ENT_Player waitingPlayer;

    static partial void AddMenu(WKAssetDatabase database)
    {
        campaign = MenuMode("GM_Campaign", "Campaign");
        eventMode = MenuMode("GM_Event_Climb", "Climb Event");
        testMode = MenuMode("GM_Test", "Test Level");
        database.gamemodeAssets.AddRange(new[] { campaign, eventMode, testMode });
        // The opening run is a campaign run.
        CL_GameManager.gamemode = campaign;
        var modeText = new GameObject("Mode Text", typeof(RectTransform));
        modeText.AddComponent<TextMeshProUGUI>();
        modeText.AddComponent<UI_GamemodeText>();
    }

    static M_Gamemode MenuMode(string asset, string name)
    {
        var mode = ScriptableObject.CreateInstance<M_Gamemode>();
        mode.name = asset;
        mode.gamemodeName = mode.capsuleName = mode.introText = name;
        mode.modeDescription = "The " + name + " of the game.";
        mode.gamemodeScene = "Game-Main";
        mode.playlistLevelAssets.Add(FirstLevelHolder);
        return mode;
    }

    /// <summary>
    /// Back at the main menu with the Play menu open: tabs CAMPAIGN and EVENTS, each page with a
    /// heading and one card; withCustom adds the developer-only Custom tab some builds carry, its
    /// page without a card when customEmpty.
    /// </summary>
    public static UI_TabGroup OpenPlayMenu(bool withCustom, bool customEmpty)
    {
        WorldLoader.instance.RestartGenerationFromLevelList(new WorldLoader.GenerationParameters());
        if (ENT_Player.playerObject != null)
        {
            waitingPlayer = ENT_Player.playerObject;
            waitingPlayer.gameObject.SetActive(false);
            ENT_Player.playerObject = null;
        }
        if (PlayMenu != null) Object.Destroy(PlayMenu);
        PlayMenu = new GameObject("Play Menu", typeof(RectTransform));
        var group = PlayMenu.AddComponent<UI_TabGroup>();
        var bar = MenuRect("Tabs", PlayMenu.transform, 600, 40);
        var pages = MenuRect("Pages", PlayMenu.transform, 1200, 600);
        group.tabs.Add(MenuTab("CAMPAIGN", campaign, bar, pages, false));
        group.tabs.Add(MenuTab("EVENTS", eventMode, bar, pages, false));
        if (withCustom) group.tabs.Add(MenuTab("Custom", customEmpty ? null : testMode, bar, pages, true));
        return group;
    }

    // A tab button on the bar, 200 apart, and its page with a heading and a rail of one card (none without a mode).
    static UI_TabGroup.Tab MenuTab(string name, M_Gamemode mode, Transform bar, Transform pages, bool onlyDev)
    {
        var button = MenuRect(name + " Tab", bar, 180, 40);
        button.anchoredPosition = new Vector2(200 * (bar.childCount - 1), 0);
        var label = MenuRect("Label", button, 180, 40).gameObject.AddComponent<TextMeshProUGUI>();
        label.text = name;
        var page = MenuRect(name + " Page", pages, 1200, 600);
        MenuRect("Heading", page, 400, 60).gameObject.AddComponent<TextMeshProUGUI>().text = name;
        var rail = MenuRect("Content", page, 1200, 400);
        rail.gameObject.AddComponent<HorizontalLayoutGroup>();
        Button first = null;
        if (mode != null)
        {
            var card = MenuRect("Card " + mode.gamemodeName, rail, 300, 400);
            card.gameObject.AddComponent<UI_Gamemode_Button>().gamemode = mode;
            first = card.gameObject.AddComponent<Button>();
        }
        return new UI_TabGroup.Tab
        {
            name = name, button = button.gameObject.AddComponent<Button>(), tabObject = page.gameObject,
            buttonText = label, firstSelect = first, onlyDev = onlyDev,
        };
    }

    static RectTransform MenuRect(string name, Transform parent, float width, float height)
    {
        var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rt.SetParent(parent, false);
        rt.sizeDelta = new Vector2(width, height);
        return rt;
    }

    /// <summary>Selecting a card: the run comes back with its player, the card's mode starts and the menu goes.</summary>
    public static void PlayCard(UI_Gamemode_Button card)
    {
        if (waitingPlayer != null)
        {
            waitingPlayer.gameObject.SetActive(true);
            ENT_Player.playerObject = waitingPlayer;
            waitingPlayer = null;
        }
        card.StartGamemode();
        Object.Destroy(PlayMenu);
    }
}
