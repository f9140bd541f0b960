// Stand-in for TextMeshPro (Unity.TextMeshPro): text components, the font asset and settings, as plain
// data on the UI graphic types (nothing is laid out or drawn).
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Top = 258,
        TopRight = 260,
        Left = 513,
        Center = 514,
        Right = 516,
        BottomLeft = 1025,
        Bottom = 1026,
        BottomRight = 1028
    }

    [Flags]
    public enum FontStyles
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        Underline = 4,
        LowerCase = 8,
        UpperCase = 16,
        SmallCaps = 32
    }

    public enum TextOverflowModes
    {
        Overflow = 0,
        Ellipsis = 1,
        Masking = 2,
        Truncate = 3
    }

    public class TMP_FontAsset : ScriptableObject
    {
    }

    public class TMP_Settings : ScriptableObject
    {
        // Stand-in: the project's default font; a plain asset unless the host sets one.
        private static TMP_FontAsset s_DefaultFontAsset;

        public static TMP_FontAsset defaultFontAsset
        {
            get => s_DefaultFontAsset ?? (s_DefaultFontAsset = new TMP_FontAsset { name = "Default Font" });
            set => s_DefaultFontAsset = value;
        }
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField]
        private string m_text = string.Empty;

        [SerializeField]
        private TMP_FontAsset m_fontAsset;

        [SerializeField]
        private Material m_sharedMaterial;

        public virtual string text
        {
            get => m_text;
            set => m_text = value ?? string.Empty;
        }

        public TMP_FontAsset font
        {
            get => m_fontAsset;
            set => m_fontAsset = value;
        }

        public Material fontSharedMaterial
        {
            get => m_sharedMaterial;
            set => m_sharedMaterial = value;
        }

        /// <summary>
        /// These are plain values here and nothing is laid out again on a change; TextMeshPro marks
        /// the text for a new layout, and its outline settings also change the font material.
        /// </summary>
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }
        public float outlineWidth { get; set; }
        public Color32 outlineColor { get; set; } = new Color32(0, 0, 0, 255);
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TMP_InputField : Selectable
    {
        [SerializeField]
        private string m_Text = string.Empty;

        public string text
        {
            get => m_Text;
            // Setting the text only stores it here; TextMeshPro's input field also updates its
            // text component and raises onValueChanged.
            set => m_Text = value ?? string.Empty;
        }
    }
}
