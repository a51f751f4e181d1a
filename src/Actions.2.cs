using System;
using System.Globalization;
using System.Linq;
using BepInEx;
using UnityEngine;
using Object = UnityEngine.Object;

namespace WKMapLoader
{
  using System.Collections.Generic;

  // What a button, pad or zone does: each of its tags runs as an action.
  internal static class Actions
  {
    public static void RunAll(IEnumerable<string> tags, MapTrigger src)
    {
      var list = tags.ToList();
      // All clear tags run before the rest, so a give on the same trigger isn't wiped by its
      // clear.
      foreach (string tag in list.Where(t => Tags.Word(t) == "clear")) Run(tag, src); // clears first
      foreach (string tag in list.Where(t => Tags.Word(t) != "clear")) Run(tag, src);
    }

    /// <summary>One tag; a failure is reported and logged, not thrown.</summary>
    public static void Run(string tag, MapTrigger src)
    {
      string word = Tags.Word(tag);
      string[] a = Tags.Args(tag);
      CultureInfo ic = CultureInfo.InvariantCulture; // a map's numbers are invariant, whatever the machine's culture says
      ENT_Player player = ENT_Player.playerObject;
      try
      {
        switch (word)
        {
          case "give": // give <pickup-name> [n]
            // Counts below 1, or unparsable, become 1; 2.7 truncates to 2.
            int n = Mathf.Max(1, (int)Num(1, 1f));
            int done = ItemTools.Give(a[0], n);
            if (done > 0) MapSession.ShowTitle($"+{done} {ItemTools.ShortName(a[0], done)}");
            break;
          case "bind": // bind <pickup-name> [n]
            MapSession.Bind(a[0], Mathf.Max(1, (int)Num(1, 1f)));
            break;
          case "unbind": // unbind <pickup-name>
            MapSession.Unbind(a[0]);
            break;
          case "clear": // empty the inventory, then give what is bound
            if (!ItemTools.ClearInventory()) Plugin.Log.LogWarning("Could not clear inventory.");
            MapSession.GiveBound();
            break;
          case "checkpoint":
            Vector3 here = src != null ? src.RespawnPoint() : player != null ? player.transform.position : Vector3.zero;
            // Within 1 metre (squared distance under 1) of the saved point, the checkpoint is
            // taken as the same one and no title shows.
            if (MapSession.SavedRespawn.HasValue && (MapSession.SavedRespawn.Value - here).sqrMagnitude < 1f) break; // it's already this one
            MapSession.SavedRespawn = here;
            MapSession.ShowTitle("Checkpoint");
            break;
          case "teleport": // teleport [id]
            MapSession.Teleport(a.Length > 0 ? a[0] : null);
            break;
          case "msg": // msg <text rest of line>
            MapSession.ShowTitle(Vars.Expand(Tags.Text(Tags.Rest(tag))));
            break;
          case "set": // set <name> <value rest of line>
            // The name is cut off the front of the rest of the tag, leaving the value with its
            // spaces.
            Vars.Set(a[0], Tags.Text(Tags.Rest(tag).Substring(a[0].Length)));
            break;
          case "add": // add <name> [amount]
            Vars.Set(a[0], (Vars.Num(a[0]) + Num(1, 1f)).ToString(ic));
            break;
          case "timer": // timer <name>
            Vars.Timer(a[0]);
            break;
          case "perk": // perk <name> [amount]
            Effects.Perk(a[0], Num(1, 0f));
            break;
          case "effect": // effect <name> [amount]
            // The amount is null only when none is given; an unparsable one becomes 0.
            Effects.Effect(a[0], a.Length > 1 ? (float?)Num(1, 0f) : null);
            break;
          case "win":
            MapSession.Win();
            break;
          case "map": // map <name>
            Plugin.Instance?.LoadMapSoon(a[0]);
            break;
          case "launch": // launch <metres>
            Launch.Up(Num(0, 10f));
            break;
          default:
            // Actions registered through MapApi.
            if (MapApi.actions.TryGetValue(word, out var api)) api(a);
            else Plugin.Say($"Unknown action '{tag}'.");
            break;
        }
      }
      catch (Exception e)
      {
        Plugin.Say($"Action '{tag}' failed: {e.Message}");
        Plugin.Log.LogError(e);
      }

      // Missing or unparsable arguments fall back to the default. A missing a[0] throws into the
      // catch above and is reported.
      float Num(int i, float def) => a.Length > i && float.TryParse(a[i], NumberStyles.Float, ic, out float v) ? v : def;
    }
  }

  // Throws the player up, so that the throw peaks at the given height.
  internal static class Launch
  {
    public static void Up(float metres)
    {
      ENT_Player pl = ENT_Player.playerObject;
      if (pl == null || metres <= 0) return;
      System.Reflection.FieldInfo gravityMultField = typeof(ENT_Player).GetField("gravityMult", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
      // Gravity is read with its multiplier if the player has one; it is taken as negative, as
      // Apex adds it to an upward speed.
      float g = pl.gravity * (gravityMultField?.GetValue(pl) is float mult ? mult : 1f);
      float drag = pl.dragCoefficient, dt = Time.fixedDeltaTime;
      float lo = 0f, hi = 1f;
      while (Apex(hi, g, drag, dt) < metres && hi < 1000f) hi *= 2f; // an apex rises monotonically with the speed
      // 40 halvings leave hi the lowest tested speed that reaches the height, so the throw never
      // falls short.
      for (int i = 0; i < 40; i++) // bisection; keeps the higher one
      {
        float mid = (lo + hi) / 2f;
        if (Apex(mid, g, drag, dt) < metres) lo = mid;
        else hi = mid;
      }
      // The speed is scaled by 10 for SetDirectionalForce.
      pl.SetDirectionalForce(pl.GetPlayerUpVector() * hi * 10f);
    }

    // How high a throw at speed v rises, stepped at the physics rate: gravity first, then the drag of the air.
    private static float Apex(float v, float g, float drag, float dt)
    {
      float hmax = 0f;
      // 20000 steps bound the loop when drag is small or gravity is weak.
      for (int i = 0; i < 20000 && v > 0; i++)
      {
        v += g * dt;                         // gravity first
        if (v <= 0f) break;
        // Drag takes at most half the speed per step, so a large drag slows the rise but can't
        // turn it downward.
        v -= Mathf.Min(drag * v * v * dt, v / 2f); // the air eats at the squared speed; never to a reversal
        // Height per step is speed times dt times 175.
        hmax += v * dt * 175f;
      }
      return hmax;
    }
  }
}
