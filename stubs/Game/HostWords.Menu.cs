// The host words of the main menu: open the Play menu, pick a tab, play a card, read the mode
// text, and ask the game for levels by name.
using System;
using System.Linq;
using TMPro;
using UnityEngine;

namespace Game;

public partial class Host
{
    partial void MenuWord(string word, string[] a, ref bool done)
    {
        switch (word)
        {
            case "menu":
                var group = World.OpenPlayMenu(a.Length > 0 && a[0].Equals("custom", StringComparison.OrdinalIgnoreCase),
                    a.Length > 1 && a[1].Equals("empty", StringComparison.OrdinalIgnoreCase));
                EngineLoop.Frame(); // its Start runs
                Console.WriteLine("[Host] Play menu tabs: " + string.Join(", ", group.tabs.Select(t =>
                    $"{TabLabel(t)} (x {((RectTransform)t.button.transform).anchoredPosition.x:0}{(t.button.gameObject.activeSelf ? "" : ", hidden")})")));
                done = true;
                break;
            case "tab":
                var tab = World.PlayMenu?.GetComponent<UI_TabGroup>().tabs.FirstOrDefault(t =>
                    string.Equals(t.name, a[0], StringComparison.OrdinalIgnoreCase) || string.Equals(TabLabel(t), a[0], StringComparison.OrdinalIgnoreCase));
                if (tab == null) { Console.WriteLine("[Host] no tab " + a[0]); done = true; break; }
                tab.button.onClick.Invoke();
                var cards = tab.tabObject.GetComponentsInChildren<UI_Gamemode_Button>();
                var heading = tab.tabObject.GetComponentsInChildren<TMP_Text>().FirstOrDefault(x => x.GetComponentInParent<UI_Gamemode_Button>() == null);
                Console.WriteLine($"[Host] page '{heading?.text}': {cards.Length} card(s)");
                foreach (var c in cards)
                {
                    var m = c.gamemode;
                    Console.WriteLine($"[Host] {c.name}: capsule '{m.capsuleName}', intro '{m.introText}', about '{m.modeDescription.Replace("\n", "\\n")}'"
                        + $", art {PictureSize(m.capsuleArt)}, backdrop {PictureSize(m.screenArt)}");
                }
                done = true;
                break;
            case "card":
                var card = World.PlayMenu?.GetComponentsInChildren<UI_Gamemode_Button>()
                    .FirstOrDefault(c => c.name.EndsWith(" " + a[0], StringComparison.OrdinalIgnoreCase));
                if (card == null) { Console.WriteLine("[Host] no card " + a[0] + " on the open page"); done = true; break; }
                Console.WriteLine($"[Host] playing '{card.gamemode.capsuleName}'");
                World.PlayCard(card);
                done = true;
                break;
            case "modetext":
                foreach (var text in UnityEngine.Object.FindObjectsOfType<UI_GamemodeText>())
                {
                    text.Refresh();
                    Console.WriteLine("[Host] mode text: " + text.GetComponent<TMP_Text>().text);
                }
                done = true;
                break;
            case "levels":
                foreach (var name in a)
                {
                    var holder = CL_AssetManager.GetLevelAsset(name);
                    Console.WriteLine($"[Host] level {name}: " + (holder == null ? "none"
                        : $"holder '{holder.id}' " + (holder.level != null ? $"with level '{holder.level.levelName}'" : "without a level")));
                }
                done = true;
                break;
        }
    }

    static string TabLabel(UI_TabGroup.Tab t) => t.buttonText != null ? t.buttonText.text : t.name;

    static string PictureSize(Sprite s) => s == null ? "none" : $"{s.texture.width}x{s.texture.height}";
}
