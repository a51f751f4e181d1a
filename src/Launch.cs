using System.Reflection;
using UnityEngine;

namespace WKMapLoader
{
    /// <summary>
    /// 'launch height' - thrown straight up. The rise is simulated step by
    /// step with the player's gravity and drag, and a binary search finds the
    /// start speed whose highest point is the height asked for.
    /// </summary>
    internal static class Launch
    {
        public static void Up(float metres)
        {
            var p = ENT_Player.playerObject;
            if (p == null || metres <= 0f) return;

            // The multiplier is read by reflection. It is 1 when the field is absent or is not a
            // float.
            var gm = typeof(ENT_Player).GetField("gravityMult",
                         BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)?.GetValue(p) is float f ? f : 1f;
            float g = p.gravity * gm;
            float drag = p.dragCoefficient;
            float dt = Time.fixedDeltaTime;

            float Apex(float v)
            {
                float h = 0f;
                // g is added to the upward speed each step, so it has to be negative for the rise
                // to end. The 20000-step cap ends the loop if it is not.
                for (int i = 0; i < 20000 && v > 0f; i++)
                {
                    v += g * dt;
                    if (v <= 0f) break;
                    float slow = drag * v * v * dt;
                    // Drag takes at most half the speed per step, so a large drag cannot flip the
                    // speed past zero.
                    v -= Mathf.Min(slow, v / 2f);
                    h += v * dt * 175f;
                }
                return h;
            }

            // hi doubles until it reaches the height or passes 1000. After 40 halvings, hi is the
            // smallest speed found whose apex is at least the height.
            float lo = 0f, hi = 1f;
            while (Apex(hi) < metres && hi < 1000f) hi *= 2f;
            for (int i = 0; i < 40; i++)
            {
                float mid = (lo + hi) / 2f;
                if (Apex(mid) < metres) lo = mid; else hi = mid;
            }

            var up = p.GetPlayerUpVector();
            p.SetDirectionalForce(up * hi * 10f);
        }
    }
}
