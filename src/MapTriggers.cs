using System.Collections.Generic;
using UnityEngine;

namespace WKMapLoader
{
  // Buttons call CL_Button.activeEvent. The other two poll the player's position against their box while active.
  public class MapTrigger : MonoBehaviour
  {
    public enum Kind
    {
      Button,
      Pad,
      Zone,
      None
    }

    public Kind kind;
    public bool onStart;
    public Vector3 boxCenter, boxSize;                  // local space
    public string[] actions = new string[0];
    private bool inside;
    internal static readonly List<MapTrigger> All = new List<MapTrigger>();

    /// <summary>
    /// Registry of enabled triggers; disabling removes the entry, so it never holds disabled ones.
    /// </summary>
    private void OnEnable() => All.Add(this);
    private void OnDisable() => All.Remove(this);

    private void Start()
    {
      if (kind != Kind.Button) return;
      foreach (CL_Button b in GetComponentsInChildren<CL_Button>(true))
      {
        // A null event is created so the listener has somewhere to attach.
        if (b.activeEvent == null) b.activeEvent = new UnityEngine.Events.UnityEvent();
        // Listeners are added in Start, so a button added later as a child is not hooked.
        b.activeEvent.AddListener(Fire);
      }
    }

    private void Update()
    {
      if (kind != Kind.Pad && kind != Kind.Zone) return; // buttons fire through CL_Button
      ENT_Player pl = ENT_Player.playerObject;
      if (pl == null) return;
      Vector3 p = transform.InverseTransformPoint(pl.transform.position);
      // A pad senses a 2.6-tall slab starting 1.2 above its top, with 0.1 of margin round each
      // side; a zone is its own box grown by 0.1 on every side.
      Bounds b = kind == Kind.Pad
        ? new Bounds(boxCenter + Vector3.up * (boxSize.y / 2f + 1.2f), new Vector3(boxSize.x + .2f, 2.6f, boxSize.z + .2f)) // a box above the pad, centred over it
        : new Bounds(boxCenter, boxSize + Vector3.one * .2f);
      bool inNow = b.Contains(p);
      // Fires only on entry; staying inside doesn't repeat it until the player leaves and returns.
      if (inNow && !inside) Fire();
      inside = inNow;
    }

    public void Fire() => Actions.RunAll(actions, this);

    internal Vector3 RespawnPoint()
    {
      // The top face of the pad box, then 1.1 up in world space.
      if (kind == Kind.Pad) return transform.TransformPoint(boxCenter + Vector3.up * (boxSize.y / 2f)) + Vector3.up * 1.1f; // just above the top
      return ENT_Player.playerObject != null ? ENT_Player.playerObject.transform.position : transform.position;
    }
  }

  // Turns every collider on its object into a trigger, so nothing collides with it.
  public class MapPass : MonoBehaviour
  {
    private void Start()
    {
      foreach (Collider col in GetComponents<Collider>())
      {
        // Unity requires a convex MeshCollider to be a trigger, so convex is set before isTrigger.
        if (col is MeshCollider mc) mc.convex = true; // a trigger must be convex
        col.isTrigger = true;
      }
    }
  }

  // A named spot in the level, listed while active.
  public class MapPoint : MonoBehaviour
  {
    public string id;
    internal static readonly List<MapPoint> All = new List<MapPoint>();
    private void OnEnable() => All.Add(this);
    private void OnDisable() => All.Remove(this);
  }
}
