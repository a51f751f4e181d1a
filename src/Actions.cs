using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace WKMapLoader
{
    /// <summary>
    /// The actions a trigger can call, as text tags in the map file.
    ///
    ///   ITEMS
    ///   -------------------------------
    ///   giveItem &lt;lookup&gt; [count];   keepItem &lt;lookup&gt; [amount];
    ///   takeItem &lt;lookup&gt;;
    ///   clear;   wipes the inventory, then the kit is given back.
    ///   checkpoint;   the trigger's respawn point becomes the respawn.
    ///
    ///   PLAYER
    ///   -------------------------------
    ///   reset;   kill;   teleport [arg];   msg &lt;text&gt;;
    ///   launch [height];   thrown straight up.
    ///
    ///   VARIABLES
    ///   -------------------------------
    ///   set &lt;name&gt; &lt;text&gt;;   add &lt;name&gt; [amount];   timer start|stop|reset;
    ///
    ///   EFFECTS
    ///   -------------------------------
    ///   givePerk &lt;name&gt; [seconds];   applyBinding &lt;name&gt; [seconds];
    ///   giveTrinket &lt;name&gt;;
    ///   giveEffect refill|infi_stamina|temp_jump|sticky_hands|jump_boost [value];
    ///   anything else after giveEffect is handed over as a game buff.
    ///
    ///   MAP AND WORLD
    ///   -------------------------------
    ///   win;   map &lt;name&gt;;
    ///   placeEntity &lt;name&gt; [count];   placePrefab &lt;name&gt; ...;
    ///
    ///   Any other word is looked up among the registered custom actions.
    /// </summary>
    internal static class Actions
    {
        /// <summary>
        /// 'clear' tags run first, then all the others in their order.
        /// </summary>
        public static void RunAll(IEnumerable<string> tags, MapTrigger src)
        {
            // The tags are read once, so both passes see the same list. 'clear' goes first so that
            // items given by the same trigger are not wiped straight after.
            var all = tags.ToList();
            foreach (var t in all.Where(t => Tags.Word(t) == "clear"))
                Run(t, src);
            foreach (var t in all.Where(t => Tags.Word(t) != "clear"))
                Run(t, src);
        }

        public static void Run(string tag, MapTrigger src)
        {
            tag = Updates.Part(tag);
            var word = Tags.Word(tag);
            var a = Tags.Args(tag);
            var ic = CultureInfo.InvariantCulture;

            var player = ENT_Player.playerObject;

            try
            {
                switch (word)
                {
                    // ---- what the player ends up holding ----------------

                    case "giveitem":
                        // The count defaults to 1. A fraction is cut down, so "2.7" gives 2, and
                        // zero or less becomes 1.
                        int count = Mathf.Max(1, (int)Num(1, 1f));
                        int got = ItemTools.Give(a[0], count);
                        // The title only shows when at least one item was actually given.
                        if (got > 0)
                            MapSession.ShowTitle($"+{got} {ItemTools.ShortName(a[0], got)}");
                        break;

                    case "placeentity":
                        if (src != null)
                            Entities.Place(a[0], Mathf.Max(1, (int)Num(1, 1f)), Entities.SpotOn(src.gameObject), src.transform);
                        break;

                    case "placeprefab":
                        if (src != null)
                            Prefabs.Place(a[0], Entities.SpotOn(src.gameObject), src.transform.rotation * Vector3.forward,
                                src.transform, Prefabs.Wall(a, src.transform), Prefabs.Size(a));
                        break;

                    case "keepitem":
                        MapSession.Bind(a[0], Mathf.Max(1, (int)Num(1, 1f)));
                        break;

                    case "takeitem":
                        MapSession.Unbind(a[0]);
                        break;

                    case "clear":
                        // Wipes the inventory, then the kit is put back.
                        if (!ItemTools.ClearInventory())
                            Plugin.Log.LogWarning("Could not clear inventory.");
                        MapSession.GiveBound();
                        break;

                    case "checkpoint":
                        // The trigger's respawn point is used first, then the player's position,
                        // then the origin when neither exists.
                        Vector3 where = src != null ? src.RespawnPoint()
                                      : player != null ? player.transform.position : Vector3.zero;
                        // A spot less than 1 m from the saved respawn (squared distance under 1)
                        // changes nothing and shows no title, so walking back through the same
                        // trigger is silent.
                        if (MapSession.SavedRespawn.HasValue && (MapSession.SavedRespawn.Value - where).sqrMagnitude < 1f)
                            break;
                        MapSession.SavedRespawn = where;
                        MapSession.ShowTitle("Checkpoint");
                        break;

                    // ---- the player -------------------------------------

                    case "reset":
                        MapSession.OnFall();
                        break;

                    case "kill":
                        player?.Kill("");
                        break;

                    case "teleport":
                        MapSession.Teleport(a.Length > 0 ? a[0] : null);
                        break;

                    case "msg":
                        MapSession.ShowTitle(Vars.Expand(Tags.Text(Tags.Rest(tag))));
                        break;

                    // ---- variables and the map timer --------------------

                    case "set":
                        // The value is everything after the name, as text.
                        Vars.Set(a[0], Tags.Text(Tags.Rest(tag).Substring(a[0].Length)));
                        break;

                    case "add":
                        // A variable that is missing or not a number counts as 0, and the amount
                        // defaults to 1. For example, "add coins" on "2" stores "3". It is written
                        // in the invariant culture so that Num reads it back.
                        Vars.Set(a[0], (Vars.Num(a[0]) + Num(1, 1f)).ToString(ic));
                        break;

                    case "timer":
                        Vars.Timer(a[0]);
                        break;

                    // ---- buffs the player keeps for a while -------------

                    case "giveperk":
                        Effects.Perk(a[0], Num(1, 0));
                        break;

                    case "applybinding":
                        Effects.Binding(a[0], Num(1, 0));
                        break;

                    case "givetrinket":
                        if (!ItemTools.EnsureTrinket(a[0]))
                            break;
                        MapSession.ShowTitle("+" + (ItemTools.FindTrinket(a[0], quiet: true)?.title ?? a[0]));
                        break;

                    case "giveeffect":
                        // A value is passed only when one is given. Null lets Effect pick its own
                        // default, so infi_stamina with no value lasts until Reset.
                        Effects.Effect(a[0], a.Length > 1 ? Num(1, 0f) : (float?)null);
                        break;

                    // ---- map control ------------------------------------

                    case "win":
                        MapSession.Win();
                        break;

                    case "map":
                        Plugin.Instance?.LoadMapSoon(a[0]);
                        break;

                    case "launch":
                        // With no height given, the launch is 10.
                        Launch.Up(Num(0, 10f));
                        break;

                    default:
                        // A custom action gets only the arguments, not the word or the trigger.
                        if (MapApi.actions.TryGetValue(word, out var custom))
                            custom(a);
                        else
                            Plugin.Say($"Unknown action '{tag}'.");
                        break;
                }
            }
            catch (Exception e)
            {
                // Any failure, such as a missing first argument, is reported here. It ends only
                // this action, so RunAll goes on with the rest.
                Plugin.Say($"Action '{tag}' failed: {e.Message}");
                Plugin.Log.LogError(e);
            }

            // Argument i as a float in the invariant culture ("1.5", not "1,5"). If it is missing
            // or unreadable, def is used.
            float Num(int i, float def)
                => a.Length > i && float.TryParse(a[i], NumberStyles.Float, ic, out var v) ? v : def;
        }
    }
}
