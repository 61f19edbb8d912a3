// Stand-in for the text components (TMPro): text and input fields keep their values and fire their events; sizes are estimated from the text.
using System;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// Text and input-field types with estimated layout: sizes come from character counts rather
    /// than font glyphs, and input fields apply the character limit and fire their events in code.
    /// </summary>
    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, MidlineLeft, Midline, MidlineRight, BottomLeft, Bottom, BottomRight }
    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4 }

    // Glyphs are taken as half the font size wide and lines as 1.2 font sizes high.
    public class TMP_Text : MaskableGraphic, ILayoutElement
    {
        public virtual string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
        public Vector2 GetPreferredValues(string text) => Measure(text, float.PositiveInfinity);
        public Vector2 GetPreferredValues(string text, float width, float height) => Measure(text, width);
        Vector2 Measure(string s, float wrapWidth)
        {
            // Unlike TextMeshPro, which measures real glyph metrics, this only counts characters;
            // at font size 36, "ab\ncdef" gives widths 36 and 72 and a height of 2 × 43.2 = 86.4.
            var lines = (richText ? Regex.Replace(s ?? "", "<[^>]*>", "") : s ?? "").Split('\n').Select(l => l.Length * fontSize * 0.5f).ToArray();
            bool wrap = textWrappingMode == TextWrappingModes.Normal || textWrappingMode == TextWrappingModes.PreserveWhitespace;
            float count = lines.Sum(w => wrap && wrapWidth > 0f && w > wrapWidth ? (float)Math.Ceiling(w / wrapWidth) : 1f);
            return new Vector2(lines.Max(w => wrap && wrapWidth > 0f ? Math.Min(w, wrapWidth) : w), count * fontSize * 1.2f);
        }
        float WrapWidth => transform is RectTransform rt && rt.rect.width > 0f ? rt.rect.width : float.PositiveInfinity;
        public float minWidth => 0f;
        public float minHeight => 0f;
        public float flexibleWidth => -1f;
        public float flexibleHeight => -1f;
        public float preferredWidth => Measure(text, float.PositiveInfinity).x;
        public float preferredHeight => Measure(text, WrapWidth).y;
    }
    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }
        public class SelectionEvent : UnityEvent<string> { }
        string m_text = "";
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public SelectionEvent onSelect { get; set; } = new SelectionEvent();
        public SelectionEvent onDeselect { get; set; } = new SelectionEvent();
        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public int characterLimit { get; set; }
        public bool isFocused { get; private set; }
        public string text
        {
            get => m_text;
            set { string v = Limit(value); if (v == m_text) return; SetTextWithoutNotify(v); onValueChanged.Invoke(v); }
        }
        string Limit(string v) { v ??= ""; return characterLimit > 0 && v.Length > characterLimit ? v.Substring(0, characterLimit) : v; }
        public void SetTextWithoutNotify(string value) { m_text = Limit(value); if (textComponent != null) textComponent.text = m_text; }
        public void ActivateInputField() { if (isFocused) return; isFocused = true; onSelect.Invoke(m_text); }
        public void DeactivateInputField(bool clearSelection = false) { if (!isFocused) return; isFocused = false; onEndEdit.Invoke(m_text); onDeselect.Invoke(m_text); }
    }
}
