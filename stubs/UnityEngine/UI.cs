// Stand-in for Unity UI (UnityEngine.UI.Image, CanvasGroup) and TextMesh Pro text. Not Unity or
// TextMesh Pro: they hold what is set on them; GetPreferredValues is a plain estimate.
using System;
using System.Linq;
using UnityEngine;

namespace UnityEngine
{
    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, TopRight = 260, BottomLeft = 1025, BottomRight = 1028 }

    public class TMP_FontAsset : ScriptableObject
    {
        /// <summary>Stand-in only: the characters this font can draw.</summary>
        public string characters = "";
        public bool HasCharacter(char character) => characters.IndexOf(character) >= 0;
    }

    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
        public bool enableAutoSizing { get; set; }
        public bool enableWordWrapping { get; set; }
        public bool richText { get; set; } = true;
        public TextAlignmentOptions alignment { get; set; }

        /// <summary>Estimate: half a font size per visible character, wrapped at the width.</summary>
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            string plain = System.Text.RegularExpressions.Regex.Replace(text ?? "", "<[^>]*>", "");
            float charWidth = fontSize * 0.5f;
            int lines = plain.Split('\n').Sum(line => Math.Max(1, (int)Math.Ceiling(line.Length * charWidth / Math.Max(1f, width))));
            return new Vector2(Math.Min(width, plain.Split('\n').Max(l => l.Length) * charWidth), lines * fontSize * 1.2f);
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
