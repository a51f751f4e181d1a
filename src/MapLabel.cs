using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace WKMapLoader;

/// <summary>
/// Text on a map object, shown while you look at it and turned to face the camera. It uses the font of
/// the first active text on screen.
///
/// Detection is a camera ray against each label's world bounds rather than a physics raycast. The bounds
/// come from the enabled mesh renderers, or from a collider when there are none. Anything solid in
/// front wins, so a wall between you and the part still blocks it.
/// </summary>
public class MapLabel : MonoBehaviour
{
    internal static readonly List<MapLabel> All = new();

    public string title = "";
    public string description = "";

    static TMPro.TextMeshPro tmp;
    static MapLabel shown;

    const float Reach = 8f;

    void OnEnable() => All.Add(this);
    void OnDisable()
    {
        All.Remove(this);
        if (ReferenceEquals(shown, this)) Hide();
    }

    Bounds WorldBounds()
    {
        var meshes = GetComponentsInChildren<Renderer>().Where(x => x.enabled && x is MeshRenderer).ToList();
        if (meshes.Count > 0)
        {
            var b = meshes[0].bounds;
            foreach (var m in meshes.Skip(1)) b.Encapsulate(m.bounds);
            return b;
        }
        var c = GetComponentInChildren<Collider>();
        return c != null ? c.bounds : new Bounds(transform.position, Vector3.one);
    }

    internal static void Tick()
    {
        var cam = Camera.main;
        // With no camera or no labels, hide so a stale label doesn't stay floating over a part.
        if (cam == null || All.Count == 0) { Hide(); return; }
        var ray = new Ray(cam.transform.position, cam.transform.forward);

        MapLabel best = null;
        // Starting the best distance at Reach drops anything farther than 8 units, and a nearer
        // hit replaces the current best.
        var bestD = Reach;
        var bounds = default(Bounds);
        foreach (var l in All)
        {
            // Bounds are rebuilt every tick so moved or toggled renderers are picked up, at the
            // cost of one search over children per label.
            var b = l.WorldBounds();
            if (b.IntersectRay(ray, out var d) && d < bestD)
            {
                best = l;
                bestD = d;
                bounds = b;
            }
        }

        // Anything solid closer than the labelled part wins, so a wall ahead of it blocks the label.
        // Triggers are ignored so they don't shadow parts behind them.
        if (best != null && Physics.Raycast(ray, out var hit, bestD, ~0, QueryTriggerInteraction.Ignore) &&
            hit.distance < bestD - 0.3f && !hit.transform.IsChildOf(best.transform))
            best = null;

        if (best == null) { Hide(); return; }
        // If no font is on screen yet, nothing is shown and creation is retried next tick.
        if (tmp == null && !Make()) return;
        // Text is rebuilt only when the target changes, not every frame.
        if (!ReferenceEquals(shown, best))
        {
            shown = best;
            tmp.text = "<b>" + best.title + "</b>" +
                       (string.IsNullOrEmpty(best.description) ? "" : "\n<size=55%>" + best.description + "</size>");
        }
        tmp.gameObject.SetActive(true);
        // The label sits 0.25 above the top of the bounds, centred over it.
        var pos = new Vector3(bounds.center.x, bounds.max.y + 0.25f, bounds.center.z);
        tmp.transform.position = pos;
        tmp.transform.rotation = Quaternion.LookRotation(pos - cam.transform.position);
        var dist = Vector3.Distance(cam.transform.position, pos);
        // Scale grows with distance so the size on screen stays about even; at 5 units it is 1,
        // and it stays within 0.5 to 1.6.
        tmp.transform.localScale = Vector3.one * Mathf.Clamp(dist / 5f, 0.5f, 1.6f);
    }

    static bool Make()
    {
        var font = HudFont();
        if (font == null) return false;

        tmp = new GameObject("map_label").AddComponent<TMPro.TextMeshPro>();
        tmp.font = font;
        tmp.fontSize = 2.2f;
        tmp.alignment = TMPro.TextAlignmentOptions.Bottom;
        // A pivot on the bottom edge makes the text grow upward from the anchor point instead of
        // into the part.
        tmp.rectTransform.pivot = new Vector2(0.5f, 0f);
        tmp.rectTransform.sizeDelta = new Vector2(4f, 2f);
        tmp.enableWordWrapping = true;
        tmp.color = Color.white;
        tmp.richText = true;
        return true;
    }

    static TMPro.TMP_FontAsset HudFont()
    {
        foreach (var t in Object.FindObjectsByType<TMPro.TMP_Text>(FindObjectsSortMode.None))
            if (t != null && t.font != null && t.isActiveAndEnabled) return t.font;
        return null;
    }

    static void Hide()
    {
        shown = null;
        if (tmp != null) tmp.gameObject.SetActive(false);
    }
}
