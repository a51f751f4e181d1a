using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

namespace WKMapLoader
{
    /// <summary>
    /// A map screen: a black panel on the screen prop's face with text over it,
    /// in a HUD font taken from the scene, sized to the panel. The text is set
    /// from outside.
    /// </summary>
    public class MapScreen : MonoBehaviour
    {
        /// <summary>
        /// Holds only enabled screens, so outside callers reach just the live ones.
        /// </summary>
        internal static readonly List<MapScreen> All = new List<MapScreen>();
        TextMeshPro tmp;
        const float PanelW = 0.88f, PanelH = 0.8f;

        void OnEnable() => All.Add(this);
        void OnDisable() => All.Remove(this);

        IEnumerator Start()
        {
            yield return new WaitForSeconds(0.5f);   // the level's fonts load first
            var font = HudFont();
            Plugin.Log.LogInfo($"Screen: making text with font '{(font != null ? font.name : "none")}'");
            // With no text font in the scene, no panel or text is made and SetText does nothing.
            if (font == null) yield break;

            // The face's size from the prop itself.
            var mb = GetComponent<MeshFilter>()?.sharedMesh?.bounds ?? new Bounds(Vector3.zero, new Vector3(4f, 2f, 0.5f));
            MakeBlackPanel(mb);
            var go = new GameObject("screen_text");
            go.transform.SetParent(transform, false);
            // +0.04 past the panel, so the letters never share its depth and flicker.
            go.transform.localPosition = new Vector3(mb.center.x, mb.center.y, mb.max.z + 0.04f);
            go.transform.localRotation = Quaternion.Euler(0, 180, 0);   // read from the front, not mirrored
            tmp = go.AddComponent<TextMeshPro>();
            tmp.font = font;
            // Text fills 97 percent of the panel; on a 4 by 2 face the panel is 3.52 by 1.6 and
            // the text box about 3.41 by 1.55.
            tmp.rectTransform.sizeDelta = new Vector2(mb.size.x * PanelW * 0.97f, mb.size.y * PanelH * 0.97f);
            tmp.enableAutoSizing = true;
            tmp.fontSizeMin = 1f; tmp.fontSizeMax = 12f;
            tmp.alignment = TextAlignmentOptions.Left;
            tmp.color = new Color(0.55f, 1f, 0.55f);    // green
            tmp.richText = true;
            Plugin.Log.LogInfo("Screen: text ready");
            // Forced so the new screen gets its text at once.
            GlowGame.RefreshScreens(force: true);
            Plugin.Log.LogInfo("Screen: first text shown");
        }

        /// <summary>The black panel: lit black made from the prop's first tint
        /// material, double-sided, just in front of the face.</summary>
        void MakeBlackPanel(Bounds mb)
        {
            // Searches the whole root, so the tint may come from a sibling prop.
            var src = transform.root.GetComponentsInChildren<Renderer>().Select(r => r.sharedMaterial)
                               .FirstOrDefault(m => m != null && m.name.StartsWith("WKMap_Tint_"));
            var mat = GlowGame.LitMaterial(src, Color.black, lit: true);
            // The log after this reads src, so it relies on LitMaterial giving null when src is
            // null.
            if (mat == null) return;   // no tint yet - the prop's own colour stays
            Plugin.Log.LogInfo($"Screen: black panel from '{src.name}' (shader '{src.shader.name}')");
            // 0.02 past the face, so the panel sits between the face and the text at +0.04.
            float hw = mb.size.x * PanelW / 2f, hh = mb.size.y * PanelH / 2f, z = mb.max.z + 0.02f;
            var c = mb.center;
            var m = new Mesh { name = "screen_panel" };
            var corners = new[] {
                new Vector3(c.x - hw, c.y - hh, z), new Vector3(c.x + hw, c.y - hh, z),
                new Vector3(c.x + hw, c.y + hh, z), new Vector3(c.x - hw, c.y + hh, z) };
            // Vertices 0-3 face +z and 4-7 the same corners facing -z, so the panel shows from
            // both sides.
            m.vertices = corners.Concat(corners).ToArray();          // both faces
            m.normals = Enumerable.Repeat(Vector3.forward, 4).Concat(Enumerable.Repeat(Vector3.back, 4)).ToArray();
            m.uv = new[] { Vector2.zero, Vector2.right, Vector2.one, Vector2.up,
                           Vector2.zero, Vector2.right, Vector2.one, Vector2.up };
            // The two faces wind in opposite orders to match their normals.
            m.triangles = new[] { 0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7 };
            m.RecalculateBounds();
            var go = new GameObject("screen_panel");
            go.transform.SetParent(transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = m;
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
        }

        /// <summary>The font of the first active text in the scene.</summary>
        static TMP_FontAsset HudFont()
        {
            foreach (var t in FindObjectsByType<TMP_Text>(FindObjectsSortMode.None))
                if (t != null && t.font != null && t.isActiveAndEnabled) return t.font;
            return null;
        }

        /// <summary>
        /// Calls before the text is made are dropped; unchanged text is not reassigned, which
        /// avoids a TextMeshPro relayout.
        /// </summary>
        internal void SetText(string s) { if (tmp != null && tmp.text != s) tmp.text = s; }
    }
}
