// Stand-in for the Unity UI controls (UnityEngine.UI): controls keep their state and fire their events; layout is computed on request.
using System;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform ?? gameObject.AddComponent<RectTransform>();
        public Canvas canvas => GetComponentInParent<Canvas>();
    }
    public class MaskableGraphic : Graphic { public bool maskable { get; set; } = true; }
    /// <summary>
    /// Unity's Image is an ILayoutElement that reports its sprite's size. This stub's Image reports
    /// nothing, so an Image with no LayoutElement measures 0 inside a layout group.
    /// </summary>
    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        public float fillAmount { get; set; } = 1f;
    }
    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }
    public class RectMask2D : UIBehaviour { }

    public class Selectable : UIBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        public bool interactable { get; set; } = true;
        /// <summary>
        /// Unity's IsInteractable is also false when a parent CanvasGroup disallows interaction.
        /// This stub reads only interactable, so CanvasGroup.interactable never blocks a Button or
        /// Toggle here.
        /// </summary>
        public bool IsInteractable() => interactable;
        public Transition transition { get; set; } = Transition.ColorTint;
        public Graphic targetGraphic { get; set; }
    }
    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
        public void OnPointerClick(PointerEventData eventData) { if (isActiveAndEnabled && interactable && eventData.button == PointerEventData.InputButton.Left) onClick.Invoke(); }
    }
    public class Toggle : Selectable, IPointerClickHandler
    {
        public class ToggleEvent : UnityEvent<bool> { }
        bool m_isOn;
        public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();
        public Graphic graphic { get; set; }
        public bool isOn { get => m_isOn; set { if (m_isOn == value) return; m_isOn = value; onValueChanged.Invoke(value); } }
        public void SetIsOnWithoutNotify(bool value) => m_isOn = value;
        /// <summary>
        /// Unity's Toggle ignores clicks from buttons other than the left one, but this stub flips
        /// isOn for a click from any button.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData) { if (isActiveAndEnabled && interactable) isOn = !isOn; }
    }

    public interface ILayoutElement
    {
        float minWidth { get; }
        float preferredWidth { get; }
        float flexibleWidth { get; }
        float minHeight { get; }
        float preferredHeight { get; }
        float flexibleHeight { get; }
    }
    public class LayoutElement : UIBehaviour, ILayoutElement
    {
        public bool ignoreLayout { get; set; }
        public float minWidth { get; set; } = -1f;
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
        public float flexibleWidth { get; set; } = -1f;
        public float flexibleHeight { get; set; } = -1f;
    }
    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }
    /// <summary>
    /// Unity's LayoutGroup is itself an ILayoutElement. Here it is not, and LayoutUtility asks an
    /// enabled group for its size directly.
    /// </summary>
    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor childAlignment { get; set; }
        internal RectTransform[] Children() => transform.m_children.OfType<RectTransform>()
            .Where(c => c.gameObject.activeSelf && !(c.GetComponent<LayoutElement>() is LayoutElement e && e.enabled && e.ignoreLayout)).ToArray();
        internal float Pad(int axis) => axis == 0 ? padding.horizontal : padding.vertical;
        internal float Align(int axis) => axis == 0 ? (int)childAlignment % 3 * 0.5f : (int)childAlignment / 3 * 0.5f;
        internal abstract float Size(int axis, bool min);
        internal abstract void Arrange();
        // Places a child from the parent's top-left corner (y grows downwards), as a layout group does.
        internal static void Place(RectTransform c, int axis, float pos, float size)
        {
            c.anchorMin = new Vector2(0f, 1f); c.anchorMax = new Vector2(0f, 1f);
            var sd = c.sizeDelta; sd[axis] = size; c.sizeDelta = sd;
            var ap = c.anchoredPosition; ap[axis] = axis == 0 ? pos + size * c.pivot.x : -(pos + size * (1f - c.pivot.y)); c.anchoredPosition = ap;
        }
        internal float Start(int axis) => axis == 0 ? padding.left : padding.top;
    }
    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
        bool Main(int axis) => (axis == 0) == this is HorizontalLayoutGroup;
        bool Control(int axis) => axis == 0 ? childControlWidth : childControlHeight;
        bool Expand(int axis) => axis == 0 ? childForceExpandWidth : childForceExpandHeight;
        float ChildSize(RectTransform c, int axis, bool min) => Control(axis) ? LayoutUtility.GetSize(c, axis, min) : c.rect.size[axis];
        internal override float Size(int axis, bool min)
        {
            var sizes = Children().Select(c => ChildSize(c, axis, min)).ToArray();
            if (sizes.Length == 0) return Pad(axis);
            return Pad(axis) + (Main(axis) ? sizes.Sum() + spacing * (sizes.Length - 1) : sizes.Max());
        }
        internal override void Arrange()
        {
            var kids = Children(); var r = ((RectTransform)transform).rect;
            for (int axis = 0; axis < 2; axis++)
            {
                float avail = r.size[axis] - Pad(axis);
                var sizes = kids.Select(c => ChildSize(c, axis, false)).ToArray();
                var flex = kids.Select(c => Control(axis) ? Math.Max(LayoutUtility.GetFlexibleSize(c, axis), Expand(axis) ? 1f : 0f) : 0f).ToArray();
                if (Main(axis))
                {
                    float extra = avail - sizes.Sum() - spacing * Math.Max(0, kids.Length - 1), weight = flex.Sum();
                    if (extra > 0f && weight > 0f) { for (int i = 0; i < kids.Length; i++) sizes[i] += extra * flex[i] / weight; extra = 0f; }
                    float pos = Start(axis) + Math.Max(0f, extra) * Align(axis);
                    for (int i = 0; i < kids.Length; i++) { Place(kids[i], axis, pos, sizes[i]); pos += sizes[i] + spacing; }
                }
                else
                    for (int i = 0; i < kids.Length; i++)
                    {
                        float size = flex[i] > 0f ? avail : sizes[i];
                        Place(kids[i], axis, Start(axis) + (avail - size) * Align(axis), size);
                    }
            }
        }
    }
    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }
        public Vector2 cellSize { get; set; } = new Vector2(100f, 100f);
        public Vector2 spacing { get; set; }
        public Constraint constraint { get; set; }
        public int constraintCount { get; set; } = 2;
        int Columns(int n, float width) => constraint == Constraint.FixedColumnCount ? constraintCount
            : constraint == Constraint.FixedRowCount ? (n + constraintCount - 1) / constraintCount
            : float.IsInfinity(width) ? (int)Math.Ceiling(Math.Sqrt(n)) : Math.Max(1, (int)((width + spacing.x) / (cellSize.x + spacing.x)));
        float Span(int axis, int cells) => Pad(axis) + cells * cellSize[axis] + Math.Max(0, cells - 1) * spacing[axis];
        internal override float Size(int axis, bool min)
        {
            int n = Children().Length, cols = Math.Max(1, Columns(n, float.PositiveInfinity));
            return Span(axis, axis == 0 ? Math.Min(n, cols) : (n + cols - 1) / cols);
        }
        internal override void Arrange()
        {
            var kids = Children(); var r = ((RectTransform)transform).rect;
            int cols = Math.Max(1, Columns(kids.Length, r.width - Pad(0))), rows = (kids.Length + cols - 1) / cols;
            float x0 = Start(0) + Math.Max(0f, r.width - Span(0, Math.Min(kids.Length, cols))) * Align(0);
            float y0 = Start(1) + Math.Max(0f, r.height - Span(1, rows)) * Align(1);
            for (int i = 0; i < kids.Length; i++)
            {
                Place(kids[i], 0, x0 + i % cols * (cellSize.x + spacing.x), cellSize.x);
                Place(kids[i], 1, y0 + i / cols * (cellSize.y + spacing.y), cellSize.y);
            }
        }
    }

    public static class LayoutUtility
    {
        public static float GetMinWidth(RectTransform rect) => GetSize(rect, 0, true);
        public static float GetMinHeight(RectTransform rect) => GetSize(rect, 1, true);
        public static float GetPreferredWidth(RectTransform rect) => GetSize(rect, 0, false);
        public static float GetPreferredHeight(RectTransform rect) => GetSize(rect, 1, false);
        static float Get(ILayoutElement e, int axis, bool min) => min ? (axis == 0 ? e.minWidth : e.minHeight) : (axis == 0 ? e.preferredWidth : e.preferredHeight);
        // A LayoutElement's own values win; otherwise the group or text content decides; preferred is never below min.
        internal static float GetSize(RectTransform rect, int axis, bool min)
        {
            var le = rect.GetComponent<LayoutElement>();
            if (le != null && !le.enabled) le = null;
            float m = le != null ? Get(le, axis, true) : -1f;
            if (m < 0f) m = Content(rect, axis, true);
            if (min) return m;
            float p = le != null ? Get(le, axis, false) : -1f;
            return Math.Max(m, p >= 0f ? p : Content(rect, axis, false));
        }
        static float Content(RectTransform rect, int axis, bool min)
        {
            var g = rect.GetComponent<LayoutGroup>();
            if (g != null && g.enabled) return g.Size(axis, min);
            return rect.GetComponents<ILayoutElement>().Where(e => !(e is LayoutElement)).Select(e => Get(e, axis, min)).DefaultIfEmpty(0f).Max();
        }
        public static float GetFlexibleSize(RectTransform rect, int axis)
        {
            var le = rect.GetComponent<LayoutElement>();
            return le != null && le.enabled ? Math.Max(0f, axis == 0 ? le.flexibleWidth : le.flexibleHeight) : 0f;
        }
    }

    public static class LayoutRebuilder
    {
        // Top-down: fit this rect to its content, arrange its children, then the same for each child.
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (layoutRoot == null || !layoutRoot.gameObject.activeInHierarchy) return;
            var fit = layoutRoot.GetComponent<ContentSizeFitter>();
            if (fit != null && fit.enabled)
                for (int axis = 0; axis < 2; axis++)
                {
                    var mode = axis == 0 ? fit.horizontalFit : fit.verticalFit;
                    if (mode != ContentSizeFitter.FitMode.Unconstrained)
                        layoutRoot.SetSizeWithCurrentAnchors((RectTransform.Axis)axis, LayoutUtility.GetSize(layoutRoot, axis, mode == ContentSizeFitter.FitMode.MinSize));
                }
            var g = layoutRoot.GetComponent<LayoutGroup>();
            if (g != null && g.enabled) g.Arrange();
            foreach (var c in layoutRoot.m_children.OfType<RectTransform>().ToArray()) ForceRebuildLayoutImmediate(c);
        }
    }
}
