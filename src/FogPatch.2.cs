using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace WKMapLoader
{
    // Scales the game's own fog multiplier and adds the map's ambient light while Active is set.
    // The game writes _FOG/_FOGMULT in FXManager.FXRender; this runs right after it.
    [HarmonyPatch(typeof(FXManager), "FXRender")]
    internal static class FogPatch
    {
        public static bool Active;
        /// <summary>
        /// Used when the map sets no 'fog:' value; it multiplies the game's multiplier, so a game
        /// value of 2 gives 0.5.
        /// </summary>
        public static float MapFogScale = 0.25f;

        private static void Postfix()
        {
            if (!Active || FXManager.fxData == null) return;
            float? ambient = MapSession.MapAmbient;                              // from the map's 'ambient:' (unset keeps the level's light untouched)
            if (ambient.HasValue && !FXManager.fullBright)                       // not while full-bright is on
            {
                float a = ambient.Value;
                // Writing after the game's own pass means the light is added to this frame's value
                // and never builds up across frames.
                if (MapSession.AmbientAsBright)                                  // whole-image lift
                    Shader.SetGlobalFloat("_WORLDBRIGHT", FXManager.fxData.worldBright + a);
                else                                                             // light offset
                    Shader.SetGlobalFloat("_LIGHTOFFSET", FXManager.fxData.lightOffset + a);
            }
            if (!FXManager.showFog) return;                                         // fog off: nothing to scale
            float mult = FXManager.fxData.fogMultiplier * (MapSession.MapFog ?? MapFogScale);
            Color c = FXManager.fxData.fog;                                     // the level's own fog colour
            // The alpha is the scaled multiplier, and _FOGMULT is set to the same value, so the
            // two always match.
            Shader.SetGlobalVector("_FOG", new Vector4(c.r, c.g, c.b, mult));
            Shader.SetGlobalFloat("_FOGMULT", mult);
        }
    }
}
