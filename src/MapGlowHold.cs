using System.Collections.Generic;
using UnityEngine;

namespace WKMapLoader
{
    /// <summary>
    /// A handhold that can light up in a player's colour, with a lamp over it,
    /// and optionally be passed through (its colliders become triggers).
    /// </summary>
    public class MapGlowHold : MonoBehaviour
    {
        internal static readonly List<MapGlowHold> All = new List<MapGlowHold>();
        /// <summary>
        /// glow must be set before enable, since OnEnable reads it.
        /// </summary>
        public bool glow, pass;   // glow: tracked in All; pass: colliders become triggers
        public int lane = 1;      // the lane it is in

        internal bool lit;
        CL_Handhold hold;
        Renderer rend;
        Material gray;
        GameObject lamp;
        internal Vector3 home;    // the resting spot
        internal int owner;
        internal float litAt, litUntil;
        public int variant = -1;
        const int MaxLamps = 6;

        void OnEnable() { if (glow) All.Add(this); }
        /// <summary>
        /// Unlights on disable so the lamp is destroyed and the count stays correct.
        /// </summary>
        void OnDisable() { All.Remove(this); SetLit(false); }
        /// <summary>
        /// Captured before Start so home is the placed position.
        /// </summary>
        void Awake() => home = transform.localPosition;

        void Start()
        {
            hold = GetComponent<CL_Handhold>();
            rend = GetComponent<Renderer>();
            // A pass hold is walked through: its own colliders become triggers.
            if (pass) foreach (var c in GetComponents<Collider>()) MakeTrigger(c);
        }

        /// <summary>A non-convex mesh collider cannot be a trigger: make it convex,
        /// then trigger.</summary>
        internal static void MakeTrigger(Collider c)
        {
            // Must be convex first, as the summary says, or isTrigger does not take on a mesh
            // collider.
            if (c is MeshCollider mc) mc.convex = true;
            c.isTrigger = true;
        }

        /// <summary>How the player holds the object: always the stock handhold.</summary>
        internal bool Held => hold != null && hold.GetHolding();
        internal bool HasLamp => lamp != null;

        /// <summary>While unlit the current material is remembered; a lit hold
        /// that is grabbed is reported.</summary>
        void Update() { if (!lit && rend != null) gray = rend.sharedMaterial; if (lit && Held) GlowGame.OnGrab(this); }

        /// <summary>
        /// Lights the hold in the given colour (the first player colour by
        /// default) with a lamp over it, or puts its own material back.
        /// </summary>
        internal void SetLit(bool on, Color color = default)
        {
            if (rend == null) rend = GetComponent<Renderer>();
            // Setting the same state, or having no renderer, only records the flag.
            if (rend == null || lit == on) { lit = on; return; }

            if (gray == null) gray = rend.sharedMaterial;
            lit = on;
            // Black with zero alpha equals default, so it cannot be asked for and gives the first
            // player colour.
            if (color == default) color = GlowGame.PlayerColors[0];
            rend.sharedMaterial = on ? GlowGame.LitMaterial(gray, color, lit: false) : gray;
            // Lamps are capped at six in total; a hold lit over the cap glows without one.
            if (on && lamp == null && GlowGame.LampCount < MaxLamps)
                lamp = GlowGame.MakeLamp(transform, color);
            if (!on && lamp != null) { Object.Destroy(lamp); lamp = null; }
        }
    }
}
