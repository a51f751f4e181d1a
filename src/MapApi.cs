using System;
using System.Collections.Generic;
using UnityEngine;

namespace WKMapLoader;

/// <summary>
/// Extension points for other plugins: register behaviour for custom tags, actions, presets and command
/// words, and react to the map being reset or to each tick.
///
/// <![CDATA[
/// MapApi.RegisterTag("Elevator", p => p.gameObject.AddComponent<Elevator>());
/// MapApi.RegisterAction("stop", _ => Time.timeScale = 0f);
/// MapApi.MapReset += () => { /* drop per-map static state */ };
/// ]]>
/// </summary>
public static class MapApi
{
    /// <summary>
    /// All four tables ignore case, and registering a word again replaces its earlier handler.
    /// </summary>
    internal static readonly Dictionary<string, Action<MapPartInfo>> tags =
        new(StringComparer.OrdinalIgnoreCase);
    internal static readonly Dictionary<string, Action<string[]>> actions =
        new(StringComparer.OrdinalIgnoreCase);
    internal static readonly Dictionary<string, Func<string[], string>> presets =
        new(StringComparer.OrdinalIgnoreCase);
    internal static readonly Dictionary<string, Action<string[]>> commands =
        new(StringComparer.OrdinalIgnoreCase);

    public static event Action MapReset;
    public static event Action Tick;

    /// <summary>Registers the handler run for map parts carrying the tag 'word'.</summary>
    public static void RegisterTag(string word, Action<MapPartInfo> onBuild)
        => tags[word] = onBuild;

    /// <summary>Registers the handler run for the action 'word'; it receives the action's arguments.</summary>
    public static void RegisterAction(string word, Action<string[]> run)
        => actions[word] = run;

    /// <summary>Registers a preset; expand turns its arguments into text.</summary>
    public static void RegisterPreset(string word, Func<string[], string> expand)
        => presets[word] = expand;

    /// <summary>Registers a command word and refreshes the command list.</summary>
    public static void RegisterCommand(string name, Action<string[]> run)
    {
        commands[name] = run;
        // The refresh is skipped when the plugin instance doesn't exist yet.
        Plugin.Instance?.ForceCommandRefresh();
    }

    internal static void RaiseReset()
    {
        // One failing subscriber is logged rather than thrown, and the subscribers after it in the
        // list are still called.
        foreach (Action run in MapReset?.GetInvocationList() ?? Array.Empty<Delegate>())
            try { run(); } catch (Exception e) { Plugin.Log.LogError(e); }
    }

    internal static void RaiseTick()
    {
        foreach (Action run in Tick?.GetInvocationList() ?? Array.Empty<Delegate>())
            try { run(); } catch (Exception e) { Plugin.Log.LogError(e); }
    }

    public static void ShowTitle(string text) => MapSession.ShowTitle(text);
    public static void Say(string text) => Plugin.Say(text);
    /// <summary>
    /// The action runs with no arguments, shown as null.
    /// </summary>
    public static void RunAction(string tag) => Actions.Run(tag, null);
    public static string GetVar(string name) => Vars.Get(name);
    public static void SetVar(string name, string value) => Vars.Set(name, value);
    public static string Expand(string text) => Vars.Expand(text);
    public static bool InCustomMap => Plugin.InCustomMap();
}
