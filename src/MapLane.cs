using System.Collections.Generic;
using UnityEngine;

namespace WKMapLoader
{
    /// <summary>
    /// A map object in one of the lanes: it is shifted sideways by the lane's
    /// offset from its own placed position, shown or hidden with the lane, and
    /// may spin about its lane's cylinder body.
    /// </summary>
    public class MapLane : MonoBehaviour
    {
        internal static readonly List<MapLane> All = new List<MapLane>();
        public int lane = 1;
        public int variant = -1;
        public bool spin;   // spins about the lane's cylinder body

        Vector3 basePos;
        Quaternion baseRot;
        float dx;
        bool started;
        static readonly Dictionary<int, Vector3> axes = new Dictionary<int, Vector3>();
        const float SpinPeriod = 15f;

        void Start()
        {
            basePos = transform.localPosition;
            baseRot = transform.localRotation;
            // The cylinder body records its lane's spin axis; parts starting before it pose
            // without spin until it is known.
            if (name.ToLowerInvariant().Contains("cyl_body")) axes[lane] = basePos;
            started = true;
            All.Add(this);
            GlowGame.PlaceLane(this);
        }

        void OnDestroy() => All.Remove(this);

        /// <summary>Shifts the object by the lane offset and shows or hides it;
        /// a variant that is not on the map stays hidden.</summary>
        internal void Place(float dx, bool show)
        {
            // Place calls before Start are ignored; Start then calls PlaceLane itself.
            if (!started) return;   // before Start the base pose is not known
            this.dx = dx;
            show &= GlowGame.OnMap(variant);
            Pose();
            // SetActive is only called on change; a hidden object gets no Update, so its spin
            // stops.
            if (gameObject.activeSelf != show) gameObject.SetActive(show);
        }

        void Update() { if (spin) Pose(); }

        /// <summary>The pose: base, lane offset, the axis spin if the lane's axis is known.</summary>
        void Pose()
        {
            var p = basePos; var q = baseRot;
            // One turn per SpinPeriod seconds about the x axis through the
            // lane's cylinder body.
            if (spin && axes.TryGetValue(lane, out var axis))
            {
                var spun = Quaternion.AngleAxis(Time.time * 360f / SpinPeriod, Vector3.right);
                // Rotates about a line through the axis point along local x; one full turn every
                // 15 seconds.
                p = axis + spun * (basePos - axis);
                q = spun * baseRot;
            }
            // The lane offset is applied after the spin, so the spin axis is not shifted.
            transform.localPosition = p + Vector3.right * dx;
            transform.localRotation = q;
        }
    }

    /// <summary>
    /// A barrier whose colliders stand while its lane is closed.
    /// </summary>
    public class MapBarrier : MonoBehaviour
    {
        internal static readonly List<MapBarrier> All = new List<MapBarrier>();
        public int lane = 1;

        /// <summary>
        /// Colliders stand while the lane is closed, starting from the state when it starts.
        /// </summary>
        void Start() { All.Add(this); Set(!GlowGame.IsOpen(lane)); }
        void OnDestroy() => All.Remove(this);

        internal void Set(bool on)
        {
            // Only the colliders are switched.
            foreach (var c in GetComponents<Collider>()) c.enabled = on;
        }
    }
}
