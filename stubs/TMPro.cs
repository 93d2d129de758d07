// Stand-in for the TextMeshPro text types (TMPro), which can't be had here.
// A text component stores its string and settings; sizes are a plain estimate from the character count, nothing is drawn.
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_FontAsset : ScriptableObject { }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; set; }
    }

    public enum TextAlignmentOptions { TopRight, MidlineLeft, BottomRight }

    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1 }

    public enum TextWrappingModes { NoWrap, Normal }

    public class TMP_Text : Graphic
    {
        public string text { get; set; } = string.Empty;
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public Bounds textBounds { get; private set; }
        // Estimate: half the font size per character of the longest line, 1.2 font sizes per line.
        public float preferredWidth => string.IsNullOrEmpty(text) ? 0f : text.Split('\n').Max(line => line.Length) * fontSize * 0.5f;
        public float preferredHeight => string.IsNullOrEmpty(text) ? 0f : text.Split('\n').Length * fontSize * 1.2f;
        public void ForceMeshUpdate()
        {
            Rect r = rectTransform != null ? rectTransform.rect : new Rect(0, 0, 0, 0);
            Vector3 center = new Vector3(r.x + r.width / 2, r.y + r.height / 2, 0);
            textBounds = new Bounds(center, new Vector3(preferredWidth, preferredHeight, 0));
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
