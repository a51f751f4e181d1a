// Stand-in for the game's developer console.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class CommandConsole : MonoBehaviour
{
    public static CommandConsole instance;
    private readonly Dictionary<string, Action<string[]>> commands = new Dictionary<string, Action<string[]>>(StringComparer.OrdinalIgnoreCase);

    private void Awake() => instance = this;

    public static void AddCommand(string name, Action<string[]> run, bool cheat)
    {
        if (instance != null) instance.commands[name] = run;
    }

    public static void Log(string line) => Console.Out.WriteLine(line);

    // A typed line: commands split at ';', each a command word and its arguments.
    public void ExecuteLine(string line)
    {
        foreach (string part in line.Split(';'))
        {
            string[] words = part.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) continue;
            if (!commands.TryGetValue(words[0], out Action<string[]> run)) { Log("Unknown command: " + words[0]); continue; }
            try { run(words.Skip(1).ToArray()); }
            catch (Exception e) { Log("Command '" + words[0] + "' failed: " + e.Message); }
        }
    }
}
