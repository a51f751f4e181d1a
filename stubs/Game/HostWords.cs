// The host words: what a player does with keys and mouse, or what the game does by itself.
using System;
using UnityEngine;

namespace Game;

public partial class Host
{
    bool HostWord(string word, string[] a)
    {
        var player = ENT_Player.playerObject;
        switch (word)
        {
            case "key":
                Input.PressKey(Enum.Parse<KeyCode>(a[0], true));
                return true;
            case "wait":
                EngineLoop.RunSeconds(F(a[0]));
                return true;
            case "goto":
                player.Teleport(new Vector3(F(a[0]), F(a[1]), F(a[2])), player.transform.rotation);
                return true;
            case "where":
                var level = WorldLoader.instance.GetCurrentLevel()?.GetLevel();
                Console.WriteLine($"[Host] player at {player.transform.position}, level '{(level != null ? level.levelName : "none")}'");
                return true;
        }
        bool done = false;
        PlayWord(word, a, ref done);
        MenuWord(word, a, ref done);
        MachineWord(word, a, ref done);
        DevWord(word, a, ref done);
        return done;
    }

    // The host words of each part of the game, in files of their own.
    partial void PlayWord(string word, string[] a, ref bool done);
    partial void MenuWord(string word, string[] a, ref bool done);
    partial void MachineWord(string word, string[] a, ref bool done);
    partial void DevWord(string word, string[] a, ref bool done);
}
