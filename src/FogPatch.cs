using HarmonyLib;
using UnityEngine;

namespace WKMapLoader
{
    // While a map's override is active, its ambient light and fog are written to the shader globals
    // after every FX render.
    [HarmonyPatch(typeof(FXManager), nameof(FXManager.FXRender))]
    internal static class FogPatch
    {
        public const float MapFogScale = 0.25f;
        public static bool Active;

        static void Postfix()
        {
            // Without the override flag or fx data, the values the game just wrote stay as they
            // are.
            if (!Active || FXManager.fxData == null) return;

            float? ambient = MapSession.MapAmbient;
            // The ambient is added to the game's own light offset, and is skipped in full bright.
            if (ambient.HasValue && !FXManager.fullBright)
                Shader.SetGlobalFloat("_LIGHTOFFSET", FXManager.fxData.lightOffset + ambient.Value);

            if (!FXManager.showFog) return;
            // A map with no fog value of its own gets a quarter of the game's fog: a multiplier of
            // 2 becomes 0.5.
            float fogMult = FXManager.fxData.fogMultiplier * (MapSession.MapFog ?? MapFogScale);
            Color color = MapSession.MapFogColor ?? FXManager.fxData.fog;
            Shader.SetGlobalVector("_FOG", new Vector4(color.r, color.g, color.b, fogMult));
            Shader.SetGlobalFloat("_FOGMULT", fogMult);
        }
    }
}
