/*
 * Stand-in for TextMesh Pro's UI text (not TextMesh Pro): TMP_Text and TextMeshProUGUI as the text and font settings
 * they hold, written from what the plug-in calls. No glyphs are laid out or drawn; alpha is the colour's alpha, as in
 * TextMesh Pro.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Center = 514 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1 }
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }

    public class TMP_FontAsset : ScriptableObject { }

    public abstract class TMP_Text : Graphic
    {
        public virtual string text { get; set; } = "";
        public float alpha { get => color.a; set { Color c = color; c.a = value; color = c; } }
        public TMP_FontAsset font { get; set; }
        public virtual Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public bool enableAutoSizing { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
    }

    public class TextMeshProUGUI : TMP_Text { }
}
