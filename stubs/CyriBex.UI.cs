// Small working replacement for the maker's shared CyriBex.UI kit: Kit builds plain controls (components on
// GameObjects) that hold their text and value; Click/Type/Slide act as the user and fire the handlers.
using System;
using System.Collections.Generic;
using System.Globalization;
using CyriBex.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CyriBex.UI
{
    public enum ButtonSize { Normal, Small }
    public enum SlotSize { Normal, Small }

    public static class Kit
    {
        internal static readonly Dictionary<Component, string> Hovers = new Dictionary<Component, string>();

        internal static T Make<T>(Transform parent, string name) where T : Component => Parts.Rect(name, parent).gameObject.AddComponent<T>();

        public static TextMeshProUGUI Label(Transform parent, string name, string value)
        {
            TextMeshProUGUI t = Make<TextMeshProUGUI>(parent, name);
            t.text = value ?? "";
            t.color = Theme.Text;
            t.fontSize = Theme.FontSize;
            return t;
        }

        public static void WrapText(TMP_Text text) => text.textWrappingMode = TextWrappingModes.Normal;
        public static void HoverName(Component target, string text) => Hovers[target] = text;

        public static RectTransform KeyHints(Transform parent, List<string[]> hints, bool dim)
        {
            RectTransform rt = Parts.Rect("Key hints", parent);
            foreach (string[] h in hints) Label(rt, "Hint", string.Join("  ", h)).color = dim ? Theme.TextDim : Theme.Text;
            return rt;
        }

        public static KitButton Button(Transform parent, string label, Action onClick, bool primary)
        {
            KitButton b = Make<KitButton>(parent, "Button");
            b.gameObject.AddComponent<HorizontalLayoutGroup>();
            b.Text = Label(b.transform, "Label", "");
            b.Label = label;
            b.OnClick = onClick;
            b.Primary = primary;
            return b;
        }

        public static KitChip Chip(Transform parent, string label, Action onClick)
        {
            KitChip c = Make<KitChip>(parent, "Chip");
            c.Text = Label(c.transform, "Label", label);
            c.CountText = Label(c.transform, "Count", "");
            c.OnClick = onClick;
            return c;
        }

        public static KitDialog Dialog(string title, float width)
        {
            KitDialog d = Make<KitDialog>(null, "CyriBex.Dialog");
            ((RectTransform)d.transform).sizeDelta = new Vector2(width, 0f);
            Label(d.transform, "Title", title);
            d.Body = Parts.Rect("Body", d.transform);
            d.Buttons = Parts.Rect("Buttons", d.transform);
            return d;
        }

        public static KitPanel Panel(Transform parent, string title, float width)
        {
            KitPanel p = Make<KitPanel>(parent, "CyriBex.Panel");
            ((RectTransform)p.transform).sizeDelta = new Vector2(width, 0f);
            p.gameObject.AddComponent<ContentSizeFitter>();
            RectTransform head = Parts.Rect("Head", p.transform);
            if (title != null) Label(head, "Title", title);
            p.HeadEnd = Parts.Rect("HeadEnd", head);
            p.Content = Parts.Rect("Content", p.transform);
            return p;
        }

        public static KitSection Section(Transform parent, string title, string meta = null, bool first = false)
        {
            KitSection s = Make<KitSection>(parent, "Section");
            s.gameObject.AddComponent<LayoutElement>();
            s.Text = Label(s.transform, "Label", title);
            s.MetaText = Label(s.transform, "Meta", meta);
            return s;
        }

        public static KitList List(Transform parent, float height)
        {
            KitList l = Make<KitList>(parent, "List");
            l.gameObject.AddComponent<LayoutElement>().preferredHeight = height;
            return l;
        }

        public static KitSearch Search(Transform parent, string placeholder, Action<string> onChange)
        {
            KitSearch s = Make<KitSearch>(parent, "Search");
            s.Input = Make<TMP_InputField>(s.transform, "Input");
            s.Hits = Label(s.transform, "Hits", "");
            s.Placeholder = placeholder;
            s.OnChange = onChange;
            return s;
        }

        public static KitSegmented Segmented(Transform parent, string[] labels, int index, Action<int> onChange, bool fill = false)
        {
            KitSegmented s = Make<KitSegmented>(parent, "Segmented");
            s.Labels = labels;
            s.Index = index;
            s.OnChange = onChange;
            foreach (string l in labels) Label(s.transform, "Segment", l);
            return s;
        }

        public static KitSlider Slider(Transform parent, float min, float max, float value, float step, Action<float> onChange)
        {
            KitSlider s = Make<KitSlider>(parent, "Slider");
            s.Min = min; s.Max = max; s.Step = step; s.Value = value; s.OnChange = onChange;
            return s;
        }

        public static KitSlot Slot(Transform parent, SlotSize size)
        {
            KitSlot s = Make<KitSlot>(parent, "Slot");
            s.Image = Make<Image>(s.transform, "Icon");
            s.Size = size;
            return s;
        }

        public static KitTextField TextField(Transform parent, string value, Action<string> onChange)
        {
            KitTextField f = Make<KitTextField>(parent, "TextField");
            f.Input = Make<TMP_InputField>(f.transform, "Input");
            f.Value = value;
            f.OnChange = onChange;
            return f;
        }

        public static KitToggle Toggle(Transform parent, string label, bool value, Action<bool> onChange)
        {
            KitToggle t = Make<KitToggle>(parent, "Toggle");
            Label(t.transform, "Label", label);
            t.SetValueWithoutNotify(value); t.OnChange = onChange;
            return t;
        }
    }

    public class KitButton : MonoBehaviour
    {
        internal TextMeshProUGUI Text;
        public Action OnClick;
        public bool Primary, Compact, Ghost, Square, On, Selected, Fit = true, Interactable = true;
        public float FixedWidth;
        public string Glyph;
        public ButtonSize Size;
        public TextRole LabelRole;
        public string Label { get => Text.text; set => Text.text = value ?? ""; }
        public string HoverName { get => Kit.Hovers.TryGetValue(this, out var h) ? h : null; set => Kit.HoverName(this, value); }
        public void UseSingleLineLabel() => Text.textWrappingMode = TextWrappingModes.NoWrap;
        /// <summary>A disabled button explains itself with the reason as its hover text.</summary>
        public void ShowDisabledTip(string reason) { Interactable = false; HoverName = reason; }
        public void Click() { if (Interactable) OnClick?.Invoke(); }
    }

    public class KitChip : MonoBehaviour
    {
        internal TextMeshProUGUI Text, CountText;
        internal Action OnClick;
        public bool On;
        public string Label { get => Text.text; set => Text.text = value ?? ""; }
        public void SetCount(int count) => CountText.text = ChipMath.Count(count);
        public void Click() => OnClick?.Invoke();
    }

    public class KitDialog : MonoBehaviour
    {
        public RectTransform Body { get; internal set; }
        internal RectTransform Buttons;

        public KitButton AddButton(string label, Action onClick, bool primary, bool closes) =>
            Kit.Button(Buttons, label, () => { onClick?.Invoke(); if (closes) Close(); }, primary);

        public KitTextField AddInput(string value, int maxLength, string placeholder, bool focus, bool fill)
        {
            KitTextField f = Kit.TextField(Body, value, null);
            f.MaxLength = maxLength; f.Fill = fill;
            if (focus) f.Focus();
            return f;
        }

        public void Close() { if (this) Destroy(gameObject); }
    }

    public class KitPanel : MonoBehaviour
    {
        public RectTransform Content { get; internal set; }
        public RectTransform HeadEnd { get; internal set; }
        public bool Tooltip;
    }

    public class KitSection : MonoBehaviour
    {
        internal TextMeshProUGUI Text, MetaText;
        public string Label { get => Text.text; set => Text.text = value ?? ""; }
        public void SetMeta(string meta) => MetaText.text = meta ?? "";
    }

    public class KitList : MonoBehaviour
    {
        readonly List<KitRow> _rows = new List<KitRow>();
        public bool Bare;
        public IReadOnlyList<KitRow> Rows => _rows;

        public KitRow AddRow(string label)
        {
            KitRow r = Kit.Make<KitRow>(transform, "Row");
            r.Lead = Parts.Rect("Lead", r.transform);
            r.Text = Kit.Label(r.transform, "Label", label);
            r.MetaText = Kit.Label(r.transform, "Meta", "");
            r.Slot = Parts.Rect("Slot", r.transform);
            _rows.Add(r);
            return r;
        }

        public KitRow AddGroup(string label, int count, bool header)
        {
            KitRow r = AddRow(label);
            r.Meta = count.ToString(CultureInfo.InvariantCulture);
            r.Faint = header;
            return r;
        }

        public void Clear() { foreach (KitRow r in _rows) if (r) Destroy(r.gameObject); _rows.Clear(); }
    }

    public class KitRow : MonoBehaviour
    {
        internal TextMeshProUGUI Text, MetaText;
        public RectTransform Lead { get; internal set; }
        public RectTransform Slot { get; internal set; }
        public Action OnClick;
        public bool Selected, Faint, AccentLabel, Hairline;
        public string Label { get => Text.text; set => Text.text = value ?? ""; }
        public string Meta { get => MetaText.text; set => MetaText.text = value ?? ""; }
        public void PlaceSlotBeforeMeta() => Slot.SetSiblingIndex(MetaText.transform.GetSiblingIndex());
        public void UseSingleLineLabel() => Text.textWrappingMode = TextWrappingModes.NoWrap;
        public void Click() => OnClick?.Invoke();
    }

    public class KitSearch : MonoBehaviour
    {
        internal TMP_InputField Input;
        internal TextMeshProUGUI Hits;
        internal Action<string> OnChange;
        public Func<string, int> HitCount;
        public string Placeholder;
        /// <summary>Sets the text without calling the change handler.</summary>
        public string Query { get => Input.text; set { Input.text = value ?? ""; Recount(); } }
        public void Recount() => Hits.text = HitCount == null || Query.Length == 0 ? "" : HitCount(Query).ToString(CultureInfo.InvariantCulture);
        public void Type(string text) { Query = text; OnChange?.Invoke(Query); }
    }

    public class KitSegmented : MonoBehaviour
    {
        internal string[] Labels;
        internal Action<int> OnChange;
        public int Index;
        public void Click(int index) { if (index < 0 || index >= Labels.Length || index == Index) return; Index = index; OnChange?.Invoke(index); }
    }

    public class KitSlider : MonoBehaviour
    {
        internal Action<float> OnChange;
        internal float Min, Max, Step;
        public float Value;
        public bool Locked;
        public void Slide(float value)
        {
            if (Locked) return;
            if (Step > 0f) value = Min + Mathf.Round((value - Min) / Step) * Step;
            Value = Mathf.Clamp(value, Min, Max);
            OnChange?.Invoke(Value);
        }
    }

    public class KitSlot : MonoBehaviour
    {
        internal Image Image;
        public SlotSize Size;
        public Action OnClick;
        public bool Chosen;
        public Sprite Icon { get => Image.sprite; set => Image.sprite = value; }
        public void Click() => OnClick?.Invoke();
    }

    public class KitTextField : MonoBehaviour
    {
        internal TMP_InputField Input;
        internal Action<string> OnChange;
        public bool Fill, Focused;
        public int MaxLength { get => Input.characterLimit; set => Input.characterLimit = value; }
        public string Value { get => Input.text; set => Input.text = value ?? ""; }
        public void Focus() => Focused = true;
        public void Type(string text)
        {
            Value = MaxLength > 0 && text != null && text.Length > MaxLength ? text.Substring(0, MaxLength) : text;
            OnChange?.Invoke(Value);
        }
    }

    public class KitToggle : MonoBehaviour
    {
        internal Action<bool> OnChange;
        public bool Value { get; private set; }
        public bool Interactable = true;
        public void SetValueWithoutNotify(bool value) => Value = value;
        public void Click() { if (!Interactable) return; Value = !Value; OnChange?.Invoke(Value); }
    }

    public static class ChipMath
    {
        public static string Count(int count) => count > 999 ? "999+" : Math.Max(0, count).ToString(CultureInfo.InvariantCulture);
        /// <summary>Content width plus the count and 10 px padding on each side.</summary>
        public static float Width(float content, float count) => content + count + 20f;
    }

    public static class PanelMath
    {
        /// <summary>A panel's body is its width less 16 px padding on each side.</summary>
        public static float BodyWidth(float panelWidth) => panelWidth - 32f;
    }

    /// <summary>Building blocks for hand-made layouts.</summary>
    public static class Parts
    {
        public static RectTransform Rect(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            if (parent != null) go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }
        public static HorizontalLayoutGroup Row(GameObject go, float gap, TextAnchor align)
        {
            HorizontalLayoutGroup h = go.AddComponent<HorizontalLayoutGroup>();
            h.spacing = gap; h.childAlignment = align;
            return h;
        }
        public static LayoutElement Size(GameObject go, float width, float height)
        {
            LayoutElement e = go.GetComponent<LayoutElement>() ?? go.AddComponent<LayoutElement>();
            if (width >= 0f) e.preferredWidth = width;
            if (height >= 0f) e.preferredHeight = height;
            return e;
        }
        public static Image Flat(string name, Transform parent) => Kit.Make<Image>(parent, name);
    }

    /// <summary>A fill image with a border image over it.</summary>
    public class RoundedBox : MonoBehaviour
    {
        public Image Fill { get; private set; }
        public Image Border { get; private set; }
        public float BorderOverride = -1f;
        public static RoundedBox Attach(GameObject go)
        {
            RoundedBox box = go.AddComponent<RoundedBox>();
            box.Fill = Kit.Make<Image>(go.transform, "Fill");
            box.Border = Kit.Make<Image>(go.transform, "Border");
            box.Refresh();
            return box;
        }
        public void Refresh()
        {
            Fill.sprite = Shapes.Fill(Theme.Radius);
            Border.sprite = Shapes.Ring(Theme.Radius, BorderOverride >= 0f ? BorderOverride : 1f);
        }
    }
}
