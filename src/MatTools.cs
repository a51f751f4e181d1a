/*
 * Builds recoloured copies of materials and spawns game lamps. Tint copies the source material,
 * points its assigned textures except noise, normal and bump maps at a flat colour, and for the
 * dull version also clears emission and shine. Results are cached per (source, colour, glow) and
 * textures per colour; Lamp stands apart.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace WKMapLoader;

/// <summary>
/// Turns a base material into a painted glow by swapping its textures for a flat colour. Cached by
/// (source, colour, glow) so equal requests share one material. Dulling strips emission and all
/// metallic response, leaving flat colour.
/// </summary>
public static class MatTools
{
    static readonly Dictionary<(Material, Color, bool), Material> cache = new();
    static readonly Dictionary<Color, Texture2D> colorTex = new();

    public static Material Tint(Material src, Color color, bool glow)
    {
        if (src == null) return null;
        // A cached material that has since been destroyed compares equal to null under Unity's
        // overloaded ==, so it is rebuilt and its entry overwritten.
        if (cache.TryGetValue((src, color, glow), out var m) && m != null) return m;

        if (!colorTex.TryGetValue(color, out var tex) || tex == null)
        {
            // This 2x2 texture is cached per colour, so all tinted materials of one colour share
            // it; a destroyed one is recreated the same way.
            tex = new Texture2D(2, 2);
            tex.filterMode = FilterMode.Point;
            tex.SetPixels(Enumerable.Repeat(color, 4).ToArray());
            tex.Apply();
            colorTex[color] = tex;
        }

        // The name comes from ToHtmlStringRGB, which drops alpha, so pure red gives
        // WKMap_GlowLit_FF0000 or WKMap_GlowDull_FF0000.
        m = new(src) { name = (glow ? "WKMap_GlowLit_" : "WKMap_GlowDull_") + ColorUtility.ToHtmlStringRGB(color) };
        foreach (var prop in m.GetTexturePropertyNames())
        {
            var lower = prop.ToLowerInvariant();
            if (m.GetTexture(prop) == null)
                continue;
            if (lower.Contains("noise") || lower.Contains("normal") || lower.Contains("bump"))
                continue;
            // With glow, every remaining texture takes the colour. Without it, emission slots get
            // black, so the copy does not light itself while its other slots still take the
            // colour.
            m.SetTexture(prop,
                glow || !lower.Contains("emis") ? tex : Texture2D.blackTexture);
        }

        if (!glow)
        {
            foreach (var prop in m.GetPropertyNames(MaterialPropertyType.Vector))
                if (prop.ToLowerInvariant().Contains("emis")) m.SetColor(prop, Color.black);
            foreach (var prop in m.GetPropertyNames(MaterialPropertyType.Float))
            {
                var lower = prop.ToLowerInvariant();
                if (lower.Contains("emis") || lower.Contains("gloss") || lower.Contains("smooth")
                                      || lower.Contains("metal") || lower.Contains("spec"))
                    m.SetFloat(prop, 0f);
            }
            m.DisableKeyword("_EMISSION");
        }

        // The HasProperty checks let the same code run on shaders that lack these inputs; shimmer
        // is turned on only for glow.
        if (m.HasProperty("_EmissionMultiplier"))
            m.SetFloat("_EmissionMultiplier", glow ? 3f : 0f);

        if (m.HasProperty("_ShimmerColor")) m.SetColor("_ShimmerColor", color);
        if (m.HasProperty("_Shimmer")) m.SetFloat("_Shimmer", glow ? 1f : 0f);
        if (m.HasProperty("_ShimmerSpeed")) m.SetFloat("_ShimmerSpeed", 2f);
        if (m.HasProperty("_ShimmerFrequency")) m.SetFloat("_ShimmerFrequency", 1f);

        cache[(src, color, glow)] = m;
        return m;
    }

    public static GameObject Lamp(Transform parent, Vector3 worldPos, Color color, float range)
    {
        var go = new GameObject("map_lamp");
        go.transform.SetParent(parent, false);
        // Position is set after parenting, so worldPos stays absolute whatever the parent's
        // transform is.
        go.transform.position = worldPos;
        var lamp = go.AddComponent<CL_Lamp>();
        lamp.lampActive = true;
        lamp.range = lamp.curRange = range;
        lamp.startColor = lamp.color = color;
        lamp.intensity = 1f;
        lamp.attentuation = 1;
        lamp.emissiveMult = 1f;
        lamp.bypassLightmap = 1f;
        lamp.fadeStart = lamp.fadeTarget = 1f;
        return go;
    }
}
