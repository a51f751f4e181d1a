// Stand-in for the text package (TMPro): text components whose text is a plain string that a host
// can print, and font assets.
using UnityEngine;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Center = 514, Bottom = 1026 }

    public class TMP_FontAsset : ScriptableObject { }

    public abstract class TMP_Text : MonoBehaviour
    {
        public string text = "";
        public TMP_FontAsset font;
        public float fontSize = 36f, fontSizeMin = 18f, fontSizeMax = 72f, outlineWidth;
        public bool enableAutoSizing, enableWordWrapping = true, richText = true;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public Color color = Color.white;
        public Color32 outlineColor = new Color32(0, 0, 0, 255);

        // Text lives in a rect: the object's transform becomes a RectTransform on first use.
        public RectTransform rectTransform => transform as RectTransform ?? gameObject.AddComponent<RectTransform>();
    }

    public class TextMeshPro : TMP_Text { }
    public class TextMeshProUGUI : TMP_Text { }
}
