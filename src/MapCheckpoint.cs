using System;
using UnityEngine;

namespace WKMapLoader;

/// <summary>
/// A glowing 3D button placed around a map. Pressing it does its thing as the matching mode, so every
/// mode can have several checkpoints scattered over the level:
///   checkpoint   — wipe the player's bag, give them `item` x `count` (default rebar x1).
///   buddy        — toggle the grub buddy on/off.
///   glowgame     - begin the Glow Game.
///   win          — You Win.
///   tpspawn      — teleport back to the saved checkpoint (or the map spawn).
///   menu_<name>  — open a Glow Game menu; glowstart_<n> presses stand n.
/// </summary>
public class MapCheckpoint : MonoBehaviour
{
    public string action = "checkpoint";
    public string item   = "rebar";
    public int    count  = 1;

    void Start()
    {
        var button = GetComponent<CL_Button>();
        if (button == null) return;
        // Gives the button an event to listen on even when none was set up, so a bare button still
        // fires Apply.
        button.activeEvent ??= new UnityEngine.Events.UnityEvent();
        button.activeEvent.AddListener(Apply);
    }

    public void Apply()
    {
        // Prefixed actions are checked before the switch, so a name like "menu_win" opens a menu
        // and never counts as a win.
        if (action.StartsWith("menu_"))
        {
            GlowGame.Menu(action.Substring("menu_".Length));
            return;
        }

        // A glowstart_ action whose tail is not a whole number falls through the switch to the
        // default and acts as a checkpoint.
        if (action.StartsWith("glowstart_") && int.TryParse(action.Substring("glowstart_".Length), out int legacyStart))
        {
            GlowGame.StandPressed(legacyStart);
            return;
        }

        switch (action)
        {
            case "buddy":
                MapSession.BuddyOn = !MapSession.BuddyOn;
                if (MapSession.BuddyOn) ItemTools.EnsureBuddy(); else ItemTools.RemoveBuddy();
                MapSession.ShowTitle(MapSession.BuddyOn ? "Buddy ON" : "Buddy OFF");
                return;
            case "glowgame":
                GlowGame.StandPressed(1);
                return;
            case "win":
                MapSession.Win();
                return;
            case "tpspawn":
                // OnRespawn runs before the teleport, whether a saved checkpoint exists or not.
                MapSession.OnRespawn();
                if (MapSession.SavedRespawn.HasValue && ENT_Player.playerObject != null)
                {
                    ENT_Player.playerObject.Teleport(MapSession.SavedRespawn.Value, ENT_Player.playerObject.transform.rotation, false);
                    MapSession.ShowTitle("Tp to checkpoint");
                }
                else
                {
                    Plugin.Instance.BackToSpawn();
                    MapSession.ShowTitle("Tp to spawn");
                }
                return;
            default:
                break;
        }

        // Any action the switch does not return on ends up here, so an unknown action name behaves
        // as a plain checkpoint.
        if (!ItemTools.ClearInventory())
            Plugin.Log.LogWarning("Could not clear inventory.");
        int got = ItemTools.Give(item, count);
        // The bag was just cleared, so the buddy is given back when it is switched on.
        if (MapSession.BuddyOn) ItemTools.EnsureBuddy();
        Plugin.Say($"Checkpoint: inventory reset, {got}x {ItemTools.LastResolvedName ?? item}");
        // No title shows when nothing was given, for example when count is zero or the item name
        // did not resolve.
        if (got > 0) MapSession.ShowTitle($"+{got} {ItemTools.ShortName(item, got)}");
    }
}
