// Stand-in for TextMeshPro: texts hold their text and font, and GetPreferredValues measures with a
// fixed advance per character. No glyph is rendered and no font file is read.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;

namespace TMPro
{
    public enum AtlasPopulationMode { Static, Dynamic }

    public class TMP_FontAsset : Object
    {
        public List<TMP_FontAsset> fallbackFontAssetTable;

        public static TMP_FontAsset CreateFontAsset(Font font, int samplingPointSize, int atlasPadding, GlyphRenderMode renderMode,
            int atlasWidth, int atlasHeight, AtlasPopulationMode atlasPopulationMode, bool enableMultiAtlasSupport)
        {
            return new TMP_FontAsset { name = font.name };
        }
    }

    public static class TMP_Settings
    {
        public static List<TMP_FontAsset> fallbackFontAssets { get; } = new List<TMP_FontAsset>();
    }

    public class TMP_Text : MonoBehaviour
    {
        /// <summary>The width of one character in GetPreferredValues.</summary>
        public const float Advance = 10f;
        private string m_text;
        public TMP_FontAsset font;
        public bool enableWordWrapping = true;
        public RectTransform rectTransform { get; } = new RectTransform();

        public string text { get { return m_text; } [MethodImpl(MethodImplOptions.NoInlining)] set { m_text = value; } }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetText(string sourceText, bool syncTextInputBox = true) { m_text = sourceText; }

        /// <summary>x is the width of the longest line.</summary>
        public Vector2 GetPreferredValues() { return new Vector2 { x = (m_text ?? "").Split('\n').Max(l => l.Length) * Advance }; }
    }

    public class TextMeshProUGUI : TMP_Text
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnEnable() { }
    }
}
