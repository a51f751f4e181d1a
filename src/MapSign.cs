/*
 * Mounts the sign's text as two TextMeshPro children, one on each broad face of a box of the given
 * size, using the font of the first active on-screen text.
 */
using System.Collections;
using System.Linq;
using UnityEngine;

namespace WKMapLoader;

/// <summary>
/// A sign readable from either side, with the game's own font. Text is mounted on both faces across the
/// box's thinner horizontal axis, sized to fit the face.
/// </summary>
public class MapSign : MonoBehaviour
{
    public string text = "";
    public Vector3 size;

    /// <summary>
    /// This runs as a coroutine, so the half-second wait comes before the font search; if no active
    /// text has a font by then, the sign stays blank and is not retried.
    /// </summary>
    IEnumerator Start()
    {
        yield return new WaitForSeconds(0.5f);

        TMPro.TMP_FontAsset font = null;
        foreach (var t in Object.FindObjectsByType<TMPro.TMP_Text>(FindObjectsSortMode.None))
            if (t != null && t.font != null && t.isActiveAndEnabled) { font = t.font; break; }
        if (font == null) yield break;

        // For example, size (0.2, 1, 2) gives alongZ true, so the faces sit on the X axis at ±0.12
        // (half of 0.2 plus 0.02 to clear the surface), width 2, and the text box is 1.8 by 0.8.
        var alongZ = size.x < size.z;
        var along = alongZ ? Vector3.right : Vector3.forward;
        var offset = (alongZ ? size.x : size.z) / 2f + 0.02f;
        var width = alongZ ? size.z : size.x;

        foreach (var side in new[] { 1f, -1f })
        {
            var go = new GameObject("sign_text");
            go.transform.SetParent(transform, false);
            go.transform.localPosition = along * side * offset;
            go.transform.localRotation = Quaternion.LookRotation(-along * side);
            var tmp = go.AddComponent<TMPro.TextMeshPro>();
            tmp.font = font;
            tmp.rectTransform.sizeDelta = new Vector2(width * 0.9f, size.y * 0.8f);
            tmp.enableAutoSizing = true;
            tmp.fontSizeMin = 0.5f;
            tmp.fontSizeMax = 20f;
            tmp.alignment = TMPro.TextAlignmentOptions.Center;
            tmp.color = Color.white;
            tmp.richText = true;
            tmp.text = text;
        }
    }
}
