// A second plug-in that adds to maps through the map loader's MapApi: a tag, an action, a preset,
// a console command, and the reset and tick events.
using System.Collections;
using System.Globalization;
using System.Linq;
using BepInEx;
using UnityEngine;
using WKMapLoader;

namespace ExamplePlugin;

[BepInPlugin("example.spinners", "Spinners", "1.0.0")]
public class SpinnersPlugin : BaseUnityPlugin
{
    int resets, ticks;

    void Awake()
    {
        // 'spin 90' turns its part 90 degrees a second about its up axis (45 without a value).
        MapApi.RegisterTag("spin", part =>
        {
            var args = part.Args("spin");
            float degrees = args.Length > 0 ? float.Parse(args[0], CultureInfo.InvariantCulture) : 45f;
            part.GameObject.AddComponent<Spin>().degreesPerSecond = degrees;
        });
        // 'cheer NAME' adds one to the map's variable 'cheers' and shows a title.
        MapApi.RegisterAction("cheer", args =>
        {
            int.TryParse(MapApi.GetVar("cheers"), out int cheers);
            MapApi.SetVar("cheers", (cheers + 1).ToString(CultureInfo.InvariantCulture));
            MapApi.ShowTitle(MapApi.Expand($"Go {string.Join(" ", args)}! Cheer {{cheers}} in {{map}}"));
        });
        // An object named 'turnstile' (or 'turnstile 90') is a solid that spins.
        MapApi.RegisterPreset("turnstile", args => "solid; spin " + (args.Length > 0 ? args[0] : "30"));
        MapApi.MapReset += () => resets++;
        MapApi.Tick += () => ticks++;
    }

    // The command comes a frame after the start, when the game's console is already set up.
    IEnumerator Start()
    {
        yield return null;
        // 'spinners' says where the player is and what spins; 'spinners ACTION ...' runs an action first.
        MapApi.RegisterCommand("spinners", args =>
        {
            if (args.Length > 0) MapApi.RunAction(string.Join(" ", args));
            var spins = FindObjectsOfType<Spin>().Select(s => $"{s.name} at {s.transform.eulerAngles.y:0}°");
            MapApi.Say($"{(MapApi.InCustomMap ? "In a custom map" : "Not in a custom map")}: {resets} resets, {ticks} ticks; " +
                $"spinning: {string.Join(", ", spins.DefaultIfEmpty("nothing"))}");
        });
    }
}

public class Spin : MonoBehaviour
{
    public float degreesPerSecond;

    void Update() => transform.Rotate(Vector3.up, degreesPerSecond * Time.deltaTime);
}
