/*
 * Runs a single portal browser on the large world map as static state. Show builds the panel and
 * the mark layer on first use or for a new Minimap, replacing any old build via Drop. After that,
 * each Tick refreshes rows and marks when they are dirty, repositions marks when the view moves,
 * and polices the search field's focus. List rows and map marks are pooled and only rebound on
 * refresh, and they are never destroyed until Drop. Hover is a single shared mark that the pointer
 * handlers, Refresh and Place all read and reset.
 */
using System;
using System.Collections.Generic;
using CyriBex.Core;
using CyriBex.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CyriBex.Travel
{
    /// Portal browser on the world map. The list follows the search; the marks show every known
    /// portal. Marks are drawn on a layer beside pinRootLarge that copies its anchors, so they
    /// track the map; positions are re-evaluated while the set or the view changes.
    internal static class PortalPicker
    {
        /// <summary>
        /// A pooled list row. Portal is reassigned on every bind, and the click and star delegates
        /// read it at click time, so a reused row acts on the portal it currently shows.
        /// </summary>
        private sealed class RowUI
        {
            public KitRow Row;
            public Image Glyph;
            public KitButton Star;
            public PortalEntry Portal;
        }

        /// <summary>
        /// A pooled map mark. Refresh sets Row, and Hit carries pointer events back to this mark.
        /// </summary>
        private sealed class MarkUI
        {
            public RectTransform Rect;
            public Image Ring;
            public TextMeshProUGUI Name;
            public PortalMark Hit;
            public PortalRow Row;
        }

        private sealed class PortalMark : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler,
            IPointerExitHandler, IPointerDownHandler, IPointerUpHandler
        {
            public Image Icon;
            public MarkUI Owner;

            public void OnPointerClick(PointerEventData e)
            {
                // Only left clicks pick a portal. Owner is null until NewMark assigns it.
                if (e.button == PointerEventData.InputButton.Left && Owner != null)
                    Portals.Pick(Owner.Row.Portal);
            }

            public void OnPointerDown(PointerEventData e) { }

            public void OnPointerUp(PointerEventData e) { }

            public void OnPointerEnter(PointerEventData e)
            {
                Hover(Owner);
            }

            public void OnPointerExit(PointerEventData e)
            {
                // Hover is cleared only if this mark still holds it, so moving straight onto a
                // neighbouring mark is not undone by the old mark's exit.
                if (_hovered == Owner) Hover(null);
            }

            /// <summary>
            /// A mark that Place or Refresh hides while it is hovered also hides the tip and loses
            /// the hover scale.
            /// </summary>
            private void OnDisable()
            {
                if (_hovered == Owner) Hover(null);
            }
        }

        /// <summary>
        /// Used as each mark's first size and as the fallback when the map's large pin size is not
        /// positive.
        /// </summary>
        private const float MarkSize = 34f;
        private const float RowGlyph = 16f;
        /// <summary>
        /// The list binds at most this many rows, and the search hit count is clipped to the same
        /// number.
        /// </summary>
        private const int RowCap = 200;

        private static Minimap _map;
        private static GameObject _root;
        private static RectTransform _layer;
        private static KitPanel _panel;
        private static KitSearch _search;
        private static TMP_InputField _searchInput;
        // Frame the picker was last opened on; focus the field gains within a few frames of it
        // without a click is dropped.
        private static int _shownFrame = -100;

        // Focus of the search field as of the last tick.
        private static bool _searchWasFocused;

        private static KitList _list;
        private static KitSection _here;
        private static RectTransform _accessHost;
        private static KitSegmented _access;
        /// <summary>
        /// The choices the segmented control was built from. Its click delegate indexes into this
        /// array.
        /// </summary>
        private static PortalAccess[] _choices = new PortalAccess[0];
        private static RectTransform _tip;
        private static TextMeshProUGUI _tipName;
        private static TextMeshProUGUI _tipDistance;

        private static readonly List<RowUI> Rows = new List<RowUI>();
        private static readonly List<MarkUI> Marks = new List<MarkUI>();
        private static MarkUI _hovered;
        private static string _query = "";
        /// <summary>
        /// Starts at -1 so the first Refresh always recounts the search, even when it shows zero
        /// rows.
        /// </summary>
        private static int _shownRows = -1;
        /// <summary>
        /// The number of marks bound in the last Refresh. Place positions only these.
        /// </summary>
        private static int _shownMarks;
        /// <summary>
        /// Set when the data changes. The next Tick clears it and runs Refresh.
        /// </summary>
        private static bool _dirty;
        /// <summary>
        /// Forces the next Place to reposition all marks even when the map view has not moved.
        /// </summary>
        private static bool _placeDirty;
        /// <summary>
        /// The map's uv rect and on-screen size from the last Place. An unchanged view skips the
        /// placement pass.
        /// </summary>
        private static Rect _uv;
        private static Vector2 _mapSize;

        internal static bool Shown { get { return _root != null && _root.activeSelf; } }

        /// <summary>
        /// Also true while the last Tick saw focus, so it stays true until the next Tick after
        /// focus is lost.
        /// </summary>
        internal static bool Typing
        {
            get { return Shown && ((_searchInput != null && _searchInput.isFocused) || _searchWasFocused); }
        }
        internal static bool PointerOver
        {
            // Passes no camera, so the panel rectangle is tested directly against the pointer's
            // screen position.
            get { return Shown && _panel != null && RectTransformUtility.RectangleContainsScreenPoint(_panel.transform as RectTransform, ZInput.pointerPosition, null); }
        }

        internal static void MarkDirty() { _dirty = true; }

        internal static void Show(Minimap mm)
        {
            if (mm == null || mm.m_largeRoot == null) return;
            // A different Minimap gets a fresh build. Drop destroys the old objects first.
            if (_root == null || _map != mm) { Drop(); Build(mm); }
            // Each opening starts with an empty search.
            _query = "";
            // The field and the stored query are both reset, so the first Refresh lists every
            // portal.
            _search.Query = "";
            _shownFrame = Time.frameCount;
            _root.SetActive(true);
            if (_layer != null) _layer.gameObject.SetActive(true);
            // Forces a full refresh and placement on the next Tick.
            _dirty = true;
            _placeDirty = true;
        }

        internal static void Hide()
        {
            // Clearing hover first resets the hovered mark's scale and hides the tip before the
            // objects are deactivated.
            Hover(null);
            _searchWasFocused = false;
            if (_root != null) _root.SetActive(false);
            if (_layer != null) _layer.gameObject.SetActive(false);
        }

        internal static void Drop()
        {
            if (_root != null) UnityEngine.Object.Destroy(_root);
            // The mark layer hangs under the pin root's parent, not under _root, so it must be
            // destroyed separately.
            if (_layer != null) UnityEngine.Object.Destroy(_layer.gameObject);
            _root = null;
            _layer = null;
            _map = null;
            _panel = null;
            _search = null;
            _searchInput = null;
            _searchWasFocused = false;
            _list = null;
            _here = null;
            _accessHost = null;
            _access = null;
            _choices = new PortalAccess[0];
            _tip = null;
            _tipDistance = null;
            _tipName = null;
            _hovered = null;
            Rows.Clear();
            Marks.Clear();
            _shownRows = -1;
            _shownMarks = 0;
        }

        // ---------- build ----------

        private static void Build(Minimap mm)
        {
            _map = mm;
            _root = new GameObject("CyriBex.PortalPicker",
                typeof(RectTransform));
            // The picker's root is stretched over the whole large map.
            _root.transform.SetParent(mm.m_largeRoot.transform, false);
            FullMap.Stretch(_root.transform as RectTransform, 0f, 0f, 0f, 0f);

            _panel = Kit.Panel(_root.transform, Lang.T("travel.portals", "Portals"), 320f);
            ContentSizeFitter fitter = _panel.GetComponent<ContentSizeFitter>();
            // The fitter is turned off so the anchors below set the panel's height. The panel
            // spans the full height minus 40 at top and bottom, and runs from 40 to 360 across.
            if (fitter != null) fitter.enabled = false;

            RectTransform panel = _panel.transform as RectTransform;
            panel.anchorMin = new Vector2(0f, 0f);
            panel.anchorMax = new Vector2(0f, 1f);
            panel.pivot = new Vector2(0f, 0.5f);
            panel.offsetMin = new Vector2(40f, 40f);
            panel.offsetMax = new Vector2(360f, -40f);

            // Search, then the list, then a rule and This portal, in one column.
            RectTransform body = _panel.Content;
            _search = Kit.Search(body, PortalRules.SearchPlaceholder(0),
                delegate(string q) { _query = q ?? ""; _dirty = true; });
            // Each count runs a full BuildRows for that query.
            _search.HitCount = delegate(string q) { return Math.Min(RowCap, BuildRows(q).Count); };
            _searchInput = _search.GetComponentInChildren<TMP_InputField>(true);

            _list = Kit.List(body, 96f);
            _list.Bare = true;
            LayoutElement listLayout = _list.GetComponent<LayoutElement>();
            // The list takes whatever height the column has left.
            if (listLayout != null) listLayout.flexibleHeight = 1f;

            // Hairline between the list and This portal.
            Transform rule = FullMap.Child("Rule", body);
            Image dash = rule.gameObject.AddComponent<Image>();
            dash.color = Theme.Line;
            dash.raycastTarget = false;
            FullMap.Size(rule.gameObject, 0f, 1f);

            _here = Kit.Section(body, Lang.T("travel.this_portal", "This portal"));
            _accessHost = FullMap.Child("Access", body);
            FullMap.ColumnLayout(_accessHost.gameObject, 0f);

            RectTransform pins = mm.m_pinRootLarge;
            // Without a pin root there is no mark layer or tip. _layer stays null, and Refresh and
            // Place then skip the marks.
            if (pins == null) return;
            // The layer copies the pin root's anchors and offsets, so it covers the same
            // rectangle. Being the last sibling, it draws above the pins.
            _layer = FullMap.Child("CyriBex.PortalMarks", pins.parent);
            _layer.anchorMin = pins.anchorMin;
            _layer.anchorMax = pins.anchorMax;
            _layer.pivot = pins.pivot;
            _layer.offsetMin = pins.offsetMin;
            _layer.offsetMax = pins.offsetMax;
            _layer.SetAsLastSibling();

            _tip = FullMap.GlassChip("PortalName", _layer);
            _tip.anchorMin = _tip.anchorMax = Vector2.zero;
            // The tip is anchored like the marks, with a bottom-centre pivot so that it sits above
            // the point it is placed at.
            _tip.pivot = new Vector2(0.5f, 0f);
            _tipName = FullMap.Label(_tip, "Name", "", 13f, Theme.Text);
            _tipDistance = FullMap.Label(_tip, "Distance", "", 13f, Theme.TextDim);
            _tip.gameObject.SetActive(false);
        }

        // ---------- content ----------

        private static List<PortalRow> BuildRows(string query)
        {
            Player p = Player.m_localPlayer;
            // With no local player, distances are measured from the world origin.
            Vector3 from = p != null ? p.transform.position : Vector3.zero;
            return PortalRules.Rows(Portals.List, Portals.SourceKey, from.x, from.z, Portals.Favorites(), query);
        }

        internal static void Tick(Minimap mm)
        {
            if (!Shown) return;
            if (_dirty)
            {
                _dirty = false;
                Refresh(mm);
            }
            // Refresh runs before Place, so new or rebound marks are positioned on the same frame.
            Place(mm);
            bool focused = _searchInput != null && _searchInput.isFocused;
            // Focus picked up within a few frames of opening without a mouse press is dropped;
            // Escape ends focus.
            if (focused && Time.frameCount - _shownFrame <= 3 &&
                !Input.GetMouseButton(0) && !Input.GetMouseButtonDown(0) &&
                EventSystem.current != null)
            {
                _searchInput.DeactivateInputField(false);
                EventSystem.current.SetSelectedGameObject(null);
                focused = false;
            }
            if (focused && ZInput.GetKeyDown(KeyCode.Escape, true) && EventSystem.current != null)
            {
                EventSystem.current.SetSelectedGameObject(null);
                focused = false;
            }
            _searchWasFocused = focused;
        }

        // Title and result rows follow the search; the marks follow every known portal.
        private static void Refresh(Minimap mm)
        {
            // The unfiltered list drives the title count and the marks. A blank query reuses it
            // for the rows instead of building it twice.
            List<PortalRow> all = BuildRows("");
            List<PortalRow> rows = _query.Trim().Length == 0 ? all : BuildRows(_query);

            string title = PortalRules.SearchPlaceholder(all.Count);
            if (_search.Placeholder != title) _search.Placeholder = title;

            // With 250 matches, 200 rows are bound. Any extra pooled rows are hidden, not
            // destroyed.
            int shown = Math.Min(rows.Count, RowCap);
            for (int i = 0; i < shown; i++)
            {
                if (i >= Rows.Count) Rows.Add(NewRow());
                BindRow(Rows[i], rows[i]);
            }
            for (int i = shown; i < Rows.Count; i++)
                if (Rows[i].Row.gameObject.activeSelf) Rows[i].Row.gameObject.SetActive(false);

            // The search recounts only when the number of shown rows changes.
            if (shown != _shownRows)
            {
                _shownRows = shown;
                _search.Recount();
            }

            // Hover is cleared across the rebind and restored if its mark is still shown.
            MarkUI was = _hovered;
            // Hover is cleared across the rebind.
            Hover(null);

            // The marks cover every portal, not only the search's.
            if (_layer != null)
            {
                Sprite sprite = mm.GetSprite(Minimap.PinType.Icon4);
                // The map's own large pin size is used when it is positive.
                float size = mm.m_pinSizeLarge > 0f ? mm.m_pinSizeLarge : MarkSize;
                for (int i = 0; i < all.Count; i++)
                {
                    if (i >= Marks.Count) Marks.Add(NewMark());
                    MarkUI m = Marks[i];
                    m.Row = all[i];
                    m.Hit.Icon.sprite = sprite;
                    if (m.Rect.sizeDelta.x != size)
                        m.Rect.sizeDelta = new Vector2(size, size);
                    // A portal that already has a transport marker keeps its name off the map;
                    // hover still names it.
                    PortalKey key = all[i].Portal.Key;
                    // The key is converted to a ZDOID to look up transport markers.
                    bool named = !TransportMarkers.HasPortal(new ZDOID(key.User, key.Id));
                    if (m.Name.gameObject.activeSelf != named)
                        m.Name.gameObject.SetActive(named);
                    if (named && m.Name.text != all[i].Name) m.Name.text = all[i].Name;
                    if (m.Ring.enabled != all[i].Favorite) m.Ring.enabled = all[i].Favorite;
                }
                for (int i = all.Count; i < Marks.Count; i++)
                    if (Marks[i].Rect.gameObject.activeSelf) Marks[i].Rect.gameObject.SetActive(false);
                _shownMarks = all.Count;
                // Forces placement, since marks may now stand for different portals.
                _placeDirty = true;

                // The old hover is found in the pool by reference. A pool index at or past the
                // portal count means that mark is unbound, and an inactive mark is out of view, so
                // neither is restored.
                int still = was != null ? Marks.IndexOf(was) : -1;
                if (still >= 0 && still < all.Count && Marks[still].Rect.gameObject.activeSelf)
                    Hover(Marks[still]);
            }

            RefreshAccess();
        }

        // ---------- rows ----------

        private static RowUI NewRow()
        {
            RowUI ui = new RowUI();
            ui.Row = _list.AddRow("");
            ui.Glyph = FullMap.Glyph(ui.Row.Lead, "portal", RowGlyph, Theme.TextDim);
            // The lambda captures ui itself, so a click picks whatever portal the row holds at
            // that moment.
            ui.Row.OnClick = delegate { Portals.Pick(ui.Portal); };
            KitButton star = Kit.Button(ui.Row.Slot, "", delegate
            {
                if (ui.Portal != null) Portals.ToggleFavorite(ui.Portal);
            }, false);
            star.Glyph = "star";
            star.Size = ButtonSize.Small;
            star.Fit = true;
            star.HoverName = Lang.T("travel.favorite", "Favorite");
            ui.Star = star;
            return ui;
        }

        private static void BindRow(RowUI ui, PortalRow row)
        {
            ui.Portal = row.Portal;
            if (!ui.Row.gameObject.activeSelf) ui.Row.gameObject.SetActive(true);
            if (ui.Row.Label != row.Name) ui.Row.Label = row.Name;
            string meta = MapRules.FormatDistance(row.Distance);
            if (ui.Row.Meta != meta) ui.Row.Meta = meta;
            if (ui.Star.Selected != row.Favorite) ui.Star.Selected = row.Favorite;
            // A favourite's glyph uses the accent colour.
            ui.Glyph.color = row.Favorite ? Theme.Accent : Theme.TextDim;
        }

        // ---------- markers ----------

        private static MarkUI NewMark()
        {
            RectTransform rect = FullMap.Child("CyriBex.PortalMark", _layer);
            rect.anchorMin = rect.anchorMax = Vector2.zero;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(MarkSize, MarkSize);

            Image ring = FullMap.Child("Ring", rect).gameObject.AddComponent<Image>();
            // The ring extends 4 units past each edge of the mark. Refresh shows it only for
            // favourites.
            FullMap.Stretch(ring.rectTransform, -4f, -4f, -4f, -4f);
            ring.sprite = Shapes.Ring(64f, 4f);
            ring.color = Theme.Accent;
            ring.raycastTarget = false;

            // The icon sits on the mark's root next to PortalMark, and its raycast target is what
            // lets the mark receive pointer events.
            Image icon = rect.gameObject.AddComponent<Image>();
            icon.preserveAspect = true;
            icon.raycastTarget = true;

            // The portal's name, to the right of its mark.
            TextMeshProUGUI name = FullMap.Label(rect, "Name", "", 13f, Theme.Text);
            name.textWrappingMode = TextWrappingModes.NoWrap;
            name.overflowMode = TextOverflowModes.Overflow;
            name.rectTransform.anchorMin = name.rectTransform.anchorMax = new Vector2(1f, 0.5f);
            name.rectTransform.pivot = new Vector2(0f, 0.5f);
            name.rectTransform.anchoredPosition = new Vector2(4f, 0f);
            name.rectTransform.sizeDelta = new Vector2(160f, 18f);

            MarkUI m = new MarkUI();
            m.Rect = rect;
            m.Ring = ring;
            m.Name = name;
            m.Hit = rect.gameObject.AddComponent<PortalMark>();
            m.Hit.Icon = icon;
            m.Hit.Owner = m;
            // Children draw in sibling order, so the tip is moved after each new mark to stay on
            // top.
            if (_tip != null) _tip.SetAsLastSibling();
            return m;
        }

        // ---------- placement ----------

        private static void Place(Minimap mm)
        {
            RawImage map = mm.m_mapImageLarge;
            if (_layer == null || map == null) return;
            Rect uv = map.uvRect;
            Vector2 size = map.rectTransform.rect.size;
            if (!_placeDirty && uv == _uv && size == _mapSize) return;
            _placeDirty = false;
            _uv = uv;
            _mapSize = size;

            for (int i = 0; i < _shownMarks && i < Marks.Count; i++)
            {
                MarkUI m = Marks[i];
                PortalEntry p = m.Row.Portal;
                float u;
                float v;
                // The world position is converted to map coordinates, then compared with the
                // visible uv window.
                mm.WorldToMapPoint(new Vector3(p.X, p.Y, p.Z), out u, out v);
                // Points must lie strictly inside the window, and an empty window hides every
                // mark.
                bool inside = uv.width > 0f && uv.height > 0f &&
                              u > uv.xMin && u < uv.xMax && v > uv.yMin && v < uv.yMax;
                if (m.Rect.gameObject.activeSelf != inside) m.Rect.gameObject.SetActive(inside);
                if (inside)
                    m.Rect.anchoredPosition = new Vector2((u - uv.xMin) / uv.width * size.x,
                                                          (v - uv.yMin) / uv.height * size.y);
            }
            // Keeps the tip on the hovered mark after it moves.
            if (_hovered != null) PlaceTip(_hovered);
        }

        // ---------- hover ----------

        private static void Hover(MarkUI mark)
        {
            // Re-hovering the same mark does nothing, so the tip is not rebuilt each frame.
            if (_hovered == mark) return;
            if (_hovered != null && _hovered.Rect != null) _hovered.Rect.localScale = Vector3.one;
            _hovered = mark;
            // Without a tip the hover is recorded, but the new mark is not scaled.
            if (_tip == null) return;
            if (mark == null)
            {
                _tip.gameObject.SetActive(false);
                return;
            }
            mark.Rect.localScale = Vector3.one * 1.25f;
            _tipName.text = mark.Row.Name;
            _tipDistance.text = MapRules.FormatDistance(mark.Row.Distance);
            _tip.gameObject.SetActive(true);
            PlaceTip(mark);
        }

        private static void PlaceTip(MarkUI mark)
        {
            // The tip's bottom sits 0.75 of the mark's height above the mark's centre. A 34-unit
            // mark puts it 25.5 above the centre, 8.5 above the mark's top edge.
            _tip.anchoredPosition = mark.Rect.anchoredPosition +
                new Vector2(0f, mark.Rect.sizeDelta.y * 0.75f);
        }

        // ---------- this portal ----------

        private static void RefreshAccess()
        {
            string tag;
            PortalAccess access;
            PortalAccess[] choices;
            // When there is no source portal, the meta is cleared and the choice control is
            // hidden.
            if (!Portals.SourceInfo(out tag, out access, out choices))
            {
                _here.SetMeta("");
                SetChoices(new PortalAccess[0], access);
                return;
            }

            string name = TransportRules.PortalName(tag);
            // The access label is appended only when there is nothing to choose from and the
            // access is not Public.
            _here.SetMeta(choices.Length == 0 && access != PortalAccess.Public
                ? name + " · " + PortalRules.Label(access) : name);
            SetChoices(choices, access);
        }

        private static void SetChoices(PortalAccess[] choices, PortalAccess access)
        {
            if (_accessHost == null) return;
            // The control is created or replaced only when the number of choices differs from the
            // stored ones.
            if (_access == null || choices.Length != _choices.Length)
            {
                if (_access != null) UnityEngine.Object.Destroy(_access.gameObject);
                _access = null;
                _choices = choices;
                if (choices.Length != 0)
                {
                    string[] labels = new string[choices.Length];
                    for (int i = 0; i < choices.Length; i++) labels[i] = PortalRules.Label(choices[i]);
                    _access = Kit.Segmented(_accessHost, labels, 0, delegate(int i)
                    {
                        // The index is checked against the stored choices when the segment is
                        // clicked.
                        if (i >= 0 && i < _choices.Length) Portals.SetAccess(_choices[i]);
                    });
                }
            }

            // The host is shown only while there are choices.
            if (_accessHost.gameObject.activeSelf != (choices.Length != 0))
                _accessHost.gameObject.SetActive(choices.Length != 0);
            if (_access == null) return;
            // The segment matching the current access is selected. If the access is not among the
            // choices, the selection is left as it is.
            int index = Array.IndexOf(_choices, access);
            if (index >= 0 && _access.Index != index) _access.Index = index;
        }
    }
}
