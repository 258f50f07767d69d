// Stand-in for Unity's TextMeshPro: text components that hold their text and settings; nothing is drawn.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Center = 514 }

    public enum TextWrappingModes { Normal = 1 }

    /// <summary>A font asset (a placeholder: it has no glyphs).</summary>
    public class TMP_FontAsset : ScriptableObject
    {
    }

    /// <summary>TextMeshPro's project settings; only the default font is asked for.</summary>
    public class TMP_Settings : ScriptableObject
    {
        private static TMP_FontAsset _defaultFontAsset;

        /// <summary>The default font: a placeholder named like TextMeshPro's, made on first use.</summary>
        public static TMP_FontAsset defaultFontAsset
        {
            get
            {
                if (_defaultFontAsset == null)
                {
                    _defaultFontAsset = new TMP_FontAsset { name = "LiberationSans SDF" };
                }
                return _defaultFontAsset;
            }
        }
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        private string _text = "";

        public virtual string text
        {
            get => _text;
            set => _text = value ?? "";
        }

        public TMP_FontAsset font { get; set; }

        public float fontSize { get; set; } = 36f;

        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;

        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
