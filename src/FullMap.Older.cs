/*
 * Restyles the minimap's large mode: native panels are veiled, the map is fitted beside a side
 * panel of filter chips and a searchable pin list, and a cursor readout, zoom buttons, scale bar,
 * pin card, popover and cluster badges are added. Harmony patches reconcile filters before each
 * native pin update and recompute clusters, badges, marker visibility and the tracked mark after
 * it. A Watcher built in Init runs each LateUpdate, builds the overlay when the large map shows,
 * closes it on outside clicks and calls Tick. All state is static; native changes register undo
 * closures with two scene snapshots that Restore calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using CyriBex.Core;
using CyriBex.UI;
using Splatform;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace CyriBex.Travel {
    /// <summary>Restyles the game's full map with a pin panel, a pin card and cluster badges.</summary>
    public static class FullMap {
        /// <summary>
        /// Gap in canvas units between the overlay's pieces and the canvas edge; Fit, the side
        /// panel and card placement all use it, so changing it moves the map, panel and corner
        /// chips together.
        /// </summary>
        internal const float Margin = 40f;
        internal const float PanelWidth = 320f;
        const float Gutter = 12f;
        /// <summary>
        /// Left edge of the map area: the panel's margin plus its width plus the gutter, 40 + 320 +
        /// 12 = 372, so the map image starts just right of the side panel.
        /// </summary>
        const float MapLeft = PanelWidth + Margin + Gutter;
        /// <summary>
        /// Extra spacing inside the map area, used by the corner chips and by the bounds handed to
        /// card placement.
        /// </summary>
        const float Inset = 16f;
        const float ChipGap = 6f;
        const float ChipGlyph = 14f;
        const float RowGlyph = 16f;
        /// <summary>
        /// Longest width the scale bar may take; passed to MapRules.ScaleMeters and used as the
        /// line's first preferred width.
        /// </summary>
        const float ScaleMax = 90f;
        /// <summary>
        /// Distance MapRules.PlaceCard is asked to keep between the anchor point and a card.
        /// </summary>
        const float CardGap = 18f;
        const float ClusterWidth = 220f;
        const float CardWidth = 260f;
        /// <summary>
        /// Side of the square cluster badge in the badge layer's units.
        /// </summary>
        const float BadgeSize = 40f;
        /// <summary>
        /// Seconds between periodic panel refreshes in Tick; also the delay before an unpinned
        /// cluster card closes after the pointer leaves it.
        /// </summary>
        const float RefreshEvery = 0.25f;
        /// <summary>
        /// Upper bound on the rows the cluster card's list is sized for; UpdateClusterCard sets its
        /// height for at most this many 32-unit rows.
        /// </summary>
        const int ClusterRowsShown = 6;

        /// <summary>
        /// Shorthand for the scene snapshot's undo list; each change made to the native large map
        /// while restyling adds its reversal here.
        /// </summary>
        static List<Action> Undo => Scene.Undo;

        /// <summary>
        /// Reads as on while the setting is not registered, which is before Init and again after
        /// the ledger cleanup nulls it.
        /// </summary>
        public static bool Enabled => _on == null || _on.Value;
        public static bool Active => _active;
        public static int FilterCount => MapRules.AllFilters.Length;
        /// <summary>
        /// _listCount starts at -1 to mean the list has not been counted yet; this clamps that to 0
        /// for outside readers.
        /// </summary>
        public static int ListCount => Math.Max(0, _listCount);
        /// <summary>
        /// A filter with no stored setting reads as off, while a stored but null setting reads as
        /// on.
        /// </summary>
        public static bool GetFilter(MapRules.PinFilter filter) => FilterSettings.TryGetValue(filter, out Setting<bool> setting)
            && (setting == null || setting.Value);
        /// <summary>
        /// Changes go only through SettingsWindow.Write as a string; the Changed handler registered
        /// in Init then pushes the value into Filters and the minimap. Unknown filters and null
        /// settings are ignored.
        /// </summary>
        public static void SetFilter(MapRules.PinFilter filter, bool value) {
            if (FilterSettings.TryGetValue(filter, out Setting<bool> setting) && setting != null)
                SettingsWindow.Write(setting, value ? "true" : "false");
        }

        /// <summary>
        /// Registers the settings, patches and the watcher, then wires a ledger cleanup that
        /// unhooks events and resets all state; the final Refresh applies the restyle at once if
        /// the large map is already open.
        /// </summary>
        public static void Init(SettingsPage page) {
            _on = page.Toggle("map_restyle", "Restyle full map", true, SettingPolicy.Shared, false);
            _on.Changed += Refresh;
            // Each filter gets its own toggle; Filters is seeded from the stored value now and
            // kept in step by the handler, which also reapplies the minimap filter and marks the
            // panel dirty so chip counts and the list rebuild.
            foreach (MapRules.PinFilter filter in MapRules.AllFilters) {
                string key = MapRules.GetSettingKey(filter);
                string label = "Show " + filter.ToString() + " pins";
                Setting<bool> setting = page.Toggle(key, label, true, SettingPolicy.Shared, true);
                FilterSettings[filter] = setting;
                Filters.SetEnabled(filter, setting.Value);
                setting.Changed += () => { Filters.SetEnabled(filter, setting.Value); ApplyFiltersToMinimap(); _dirty = true; };
            }
            _pinNames = page.Toggle("map_pin_names", "Map pin names", true, SettingPolicy.Shared, false);
            _pinNames.Changed += ApplyPinLook;
            _pinSize = page.Slider("map_pin_size", "Map pin size", 48f, 32f, 64f, 4f, SettingPolicy.Shared, false);
            _pinSize.Changed += ApplyPinLook;
            // Zoom threshold handed to MapRules.HidePinAtZoom; HiddenAtZoom uses the same 0.15
            // when this setting is missing.
            _hideZoom = page.Slider("map_pin_hide_zoom", "Hide pins beyond zoom", 0.15f, 0.01f, 1f, 0.01f, SettingPolicy.Shared, false);
            _hideZoom.Changed += RefreshPins;
            var harmony = new Harmony("miteren.cyribex.travel.fullmap");
            harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(harmony, "travel full map");
            // The watcher lives on a DontDestroyOnLoad object, so its LateUpdate keeps running
            // across scene loads and while the map is closed.
            GameObject watcher = new GameObject("CyriBex.FullMapWatcher");
            Object.DontDestroyOnLoad(watcher);
            watcher.AddComponent<Watcher>();
            LedgerTrack.Object(watcher, "travel full map watcher");
            Theme.Changed += OnThemeChanged;
            _mapPinTravel = MapPinTravel.Register(page);
            _mapPinTravel.Changed += OnMapPinTravelChanged;
            // The cleanup unhooks the theme and travel handlers before Restore puts the native map
            // back, then clears the settings, course, tracking and session so a later Init starts
            // from nothing.
            Ledger.Add("travel full map state", () => {
                Theme.Changed -= OnThemeChanged;
                _mapPinTravel.Changed -= OnMapPinTravelChanged;
                _mapPinTravel = null;
                Restore();
                _on = null; _pinNames = null; _pinSize = null; _hideZoom = null;
                FilterSettings.Clear();
                _course = PinCardRules.Clear(_course);
                SyncTracked();
                _editing = false;
                _marked = null;
                _sessionMap = null;
            });
            PinTeleport.Init();
            Refresh();
        }

        /// <summary>
        /// Entry point for setting changes: with the restyle off it undoes everything; with it on
        /// it only applies while the map is large, since the SetMapMode patch applies it when the
        /// map opens.
        /// </summary>
        public static void Refresh() {
            if (!Enabled) { Restore(); return; }
            Minimap mm = Minimap.instance;
            if (mm != null && mm.m_mode == Minimap.MapMode.Large) Apply();
        }

        /// <summary>
        /// Puts the native map back: pin visibility is reset while pins still have markers, both
        /// scene snapshots restore, native filters come back, and the overlay is dropped; selection
        /// and _active clear last.
        /// </summary>
        public static void Restore() {
            _course = PinCardRules.Take(_course);
            ResetPinVisibility();
            MapOpen.Restore();
            Scene.Restore();
            RestoreFilters();
            DropOverlay();
            _selectedPin = null;
            _active = false;
        }

        /// <summary>
        /// A theme change drops the built overlay; Apply, called from the Watcher when the large
        /// map shows with no overlay, rebuilds it in the new theme.
        /// </summary>
        static void OnThemeChanged() => DropOverlay();

        /// <summary>
        /// Destroys the overlay, badge layer and map frame and forgets every reference into them,
        /// so the next Apply builds from scratch. The popover session is finished first so the
        /// native name input is not left holding the popover's pin.
        /// </summary>
        static void DropOverlay() {
            FinishPopoverSession();
            ResetPinVisibility();
            if (_mapFrame != null) {
                // Deactivated before Destroy, which Unity only carries out at the end of the
                // frame, so the frame does not draw once more.
                _mapFrame.gameObject.SetActive(false);
                Object.Destroy(_mapFrame.gameObject);
                _mapFrame = null;
                _frameLayoutValid = false;
            }
            // Any exception from Destroy is swallowed so the reference is always cleared.
            if (_overlay != null) { try { Object.Destroy(_overlay); } catch { } _overlay = null; }
            if (_badges != null) { try { Object.Destroy(_badges); } catch { } _badges = null; }
            _panel = null; _search = null; _searchInput = null; _searchWasFocused = false; _list = null;
            _clusterCard = null; _clusterList = null;
            _pinCard = null; _goButton = null; _editButton = null; _trackButton = null; _undoButton = null; _editBlock = null; _editField = null;
            _editing = false; _popover = null; _popPin = null; _popField = null;
            _sharedRow = null;
            _hoveredCluster = null; _clusterAnchor = null; _clusterPinned = false; _hoverExitAt = 0f;
            _chipSignature = null;
            // Sentinels that no real value matches, so the next UpdateChrome rewrites the cursor
            // and scale texts.
            _cursorX = _cursorZ = int.MinValue; _scaleMeters = -1f;
            // _listCount at -1 forces the next refresh to call Recount, and _panelDrawn false
            // forces a structural refresh.
            _panelDrawn = false; _cardPin = null; _shownCluster = null; _listCount = -1;
            // These pools and caches point into the destroyed overlay, so all are emptied; they
            // refill as the new overlay is built and refreshed.
            Chips.Clear(); ChipRows.Clear(); Rows.Clear(); ClusterRows.Clear();
            PopSlots.Clear(); EditSlots.Clear();
            BadgePool.Clear(); BadgeHovers.Clear(); VisiblePins.Clear(); ClusterInput.Clear();
            Clusters.Clear(); OrderedClusterMembers.Clear(); ClusterMemberDistances.Clear(); ListPins.Clear();
        }

        static MapRules.FilterState CurrentState() => Filters;

        static void ApplyFiltersToMinimap() => ApplyFiltersToMinimap(Minimap.instance, true);

        /// <summary>
        /// Pushes our filter state into the minimap's m_visibleIconTypes after capturing the native
        /// values; a pin update and, when asked, a retint of the filter icons follow only when
        /// ReconcileFilters reports a change.
        /// </summary>
        static void ApplyFiltersToMinimap(Minimap mm, bool refreshTint = true) {
            if (!Enabled || mm == null) return;
            CaptureFilters(mm);
            if (MapRules.ReconcileFilters(mm.m_visibleIconTypes, CurrentState())) {
                mm.m_pinUpdateRequired = true;
                if (refreshTint) RefreshFilterIcons(mm);
            }
        }

        /// <summary>
        /// The snapshot belongs to one minimap; if another instance shows up, the earlier
        /// instance's values are handed back before the new one is captured.
        /// </summary>
        static void CaptureFilters(Minimap mm) {
            if (NativeFilters.Owner != (object)mm) RestoreFilters();
            NativeFilters.Capture(mm, mm.m_visibleIconTypes);
        }

        /// <summary>
        /// Restore returns the minimap the snapshot belonged to, or nothing; a pin update and
        /// retint follow only when something was restored.
        /// </summary>
        static void RestoreFilters() {
            Minimap mm = NativeFilters.Restore() as Minimap;
            if (mm == null) return;
            mm.m_pinUpdateRequired = true;
            RefreshFilterIcons(mm);
        }

        /// <summary>
        /// Tints each filter icon's parent frame white when its type is visible and gray when not;
        /// icons without a parent, or with a pin type outside the visible array, are skipped.
        /// </summary>
        static void RefreshFilterIcons(Minimap mm) {
            foreach (KeyValuePair<Minimap.PinType, Image> pair in mm.m_selectedIcons) {
                if (pair.Value == null || pair.Value.transform.parent == null) continue;
                Image holder = pair.Value.transform.parent.GetComponent<Image>();
                int type = (int)pair.Key;
                if (holder != null && type >= 0 && type < mm.m_visibleIconTypes.Length)
                    holder.color = mm.m_visibleIconTypes[type] ? Color.white : Color.gray;
            }
        }

        /// <summary>
        /// Can be called repeatedly: a different minimap than the captured one triggers a full
        /// Restore first, the native scene is suppressed once per capture and the overlay built
        /// once, while filters, hints and the health panel are reasserted on every call.
        /// </summary>
        public static void Apply() {
            if (!Enabled) return;
            Minimap mm = Minimap.instance;
            // Scene.Owner is compared by reference; after a world change the stale snapshot has to
            // be undone before the new minimap is touched.
            if (Scene.Owner != (object)mm) Restore();
            if (mm == null || mm.m_largeRoot == null) return;
            ApplyFiltersToMinimap();
            HideHints(mm);
            if (Scene.Owner == null) Suppress(mm);
            if (_overlay == null) BuildOverlay(mm);
            _active = true;
            UpdateMapHealth(true);
        }

        /// <summary>
        /// Hides the HUD health bar's parent panel while the large map is open by zeroing a
        /// CanvasGroup alpha. MapOpen records which panel was captured, so repeated calls while
        /// open return early, and closing restores the old alpha.
        /// </summary>
        static void UpdateMapHealth(bool open) {
            if (!open) { MapOpen.Restore(); return; }
            Hud hud = Hud.instance;
            // m_healthBarRoot is read as a Transform and its parent is the object that gets
            // hidden.
            Transform panel = hud == null || hud.m_healthBarRoot == null ? null : ((Transform)hud.m_healthBarRoot).parent;
            if (panel == null || MapOpen.Owner == (object)panel) return;
            MapOpen.Capture(panel);
            CanvasGroup group = panel.GetComponent<CanvasGroup>();
            // Remembering whether the group was added lets the undo destroy only a component this
            // code created and leave an existing one in place.
            bool added = group == null;
            if (added) group = panel.gameObject.AddComponent<CanvasGroup>();
            float alpha = group.alpha;
            group.alpha = 0f;
            MapOpen.Undo.Add(() => {
                if (group == null) return;
                group.alpha = alpha;
                if (added) Object.Destroy(group);
            });
        }

        /// <summary>
        /// Hints are switched off on every Apply; the undo registered in Suppress turns them back
        /// on only when the map is still large and key hints are wanted.
        /// </summary>
        static void HideHints(Minimap mm) {
            if (mm.m_hints == null) return;
            foreach (GameObject hint in mm.m_hints) {
                if (hint != null && hint.activeSelf) hint.SetActive(false);
            }
        }

        /// <summary>
        /// Read from platform preferences with 1 as the default; the overlay builds its own hint
        /// strip only when this is 1.
        /// </summary>
        static bool HintsWanted => PlatformPrefs.GetInt("KeyHints", 1) == 1;

        /// <summary>
        /// Runs once per captured minimap. Each native change is paired with an undo closure that
        /// checks its target still exists before putting the old value back.
        /// </summary>
        static void Suppress(Minimap mm) {
            Scene.Capture(mm);
            Undo.Add(() => {
                if (mm == null || mm.m_hints == null || mm.m_mode != Minimap.MapMode.Large || !HintsWanted) return;
                foreach (GameObject hint in mm.m_hints) { if (hint != null) hint.SetActive(true); }
            });
            // The biome label is hidden, and its undo registered, only if it was showing, so a
            // label that was already hidden stays hidden after restore.
            if (mm.m_biomeNameLarge != null && mm.m_biomeNameLarge.gameObject.activeSelf) {
                mm.m_biomeNameLarge.gameObject.SetActive(false);
                Undo.Add(() => { if (mm.m_biomeNameLarge != null) mm.m_biomeNameLarge.gameObject.SetActive(true); });
            }

            Image backdrop = mm.m_largeRoot.GetComponent<Image>();
            if (backdrop != null) {
                bool on = backdrop.enabled;
                backdrop.enabled = false;
                Undo.Add(() => { if (backdrop != null) backdrop.enabled = on; });
            }

            // The map image and pin roots are refit beside the panel, then four native panels are
            // veiled; the two icon pickers are kept so ShowPickers can bring them back when a
            // gamepad is active.
            FitMap(mm);
            Veil(mm, "PublicPanel");
            Veil(mm, "SharedPanel");
            CanvasGroup one = Veil(mm, "IconPanel");
            CanvasGroup two = Veil(mm, "IconPanel2");
            List<CanvasGroup> pickers = new List<CanvasGroup>();
            if (one != null) pickers.Add(one);
            if (two != null) pickers.Add(two);
            _pickers = pickers.ToArray();
            _pickersShown = false;
            // Emptying the picker array on restore stops ShowPickers from touching groups whose
            // state has been handed back.
            Undo.Add(() => { _pickers = new CanvasGroup[0]; });
            ApplyPinLook();
        }

        /// <summary>
        /// Pin roots that are children of the map image move with it and are left alone; only roots
        /// that sit elsewhere get the same fit.
        /// </summary>
        static void FitMap(Minimap mm) {
            if (mm.m_mapImageLarge == null) return;
            RectTransform map = mm.m_mapImageLarge.rectTransform;
            Fit(map);
            foreach (RectTransform root in new[] { mm.m_pinRootLarge, mm.m_pinNameRootLarge }) {
                if (root != null && root != map && root.parent != map.transform) Fit(root);
            }
        }

        /// <summary>
        /// Stretches the rect over its parent minus the panel on the left and the margin elsewhere,
        /// offsets (372, 40) and (-40, -40); the previous anchors and offsets are captured for the
        /// undo.
        /// </summary>
        static void Fit(RectTransform rt) {
            Vector2 min = rt.anchorMin, max = rt.anchorMax, offMin = rt.offsetMin, offMax = rt.offsetMax;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(MapLeft, Margin);
            rt.offsetMax = new Vector2(-Margin, -Margin);
            Undo.Add(() => {
                if (rt == null) return;
                rt.anchorMin = min; rt.anchorMax = max; rt.offsetMin = offMin; rt.offsetMax = offMax;
            });
        }

        /// <summary>Native panels stay where they are; they turn invisible, and the exact state comes back on close.</summary>
        static CanvasGroup Veil(Minimap mm, string name) {
            // A missing panel returns null, which Suppress leaves out of the picker list.
            Transform panel = mm.m_largeRoot.transform.Find(name);
            if (panel == null) return null;
            CanvasGroup group = panel.GetComponent<CanvasGroup>();
            bool added = group == null;
            if (added) group = panel.gameObject.AddComponent<CanvasGroup>();
            float alpha = group.alpha;
            bool raycasts = group.blocksRaycasts;
            // Alpha 0 with raycasts off makes the panel invisible and click-through while its
            // layout and children stay as they are.
            group.alpha = 0f;
            group.blocksRaycasts = false;
            Undo.Add(() => {
                if (group == null) return;
                group.alpha = alpha;
                group.blocksRaycasts = raycasts;
                if (added) Object.Destroy(group);
            });
            return group;
        }

        /// <summary>
        /// The cached flag skips the loop when nothing changed; Suppress sets it to false because
        /// the veils it just applied left the pickers hidden.
        /// </summary>
        static void ShowPickers(bool show) {
            if (show == _pickersShown) return;
            _pickersShown = show;
            foreach (CanvasGroup group in _pickers) {
                if (group == null) continue;
                group.alpha = show ? 1f : 0f;
                group.blocksRaycasts = show;
            }
        }

        /// <summary>
        /// Acts only while this code owns the scene for the current minimap. The native large pin
        /// size is captured the first time, with one undo that restores it and the name root;
        /// _nativePinSize at -1 means not yet captured.
        /// </summary>
        static void ApplyPinLook() {
            Minimap mm = Minimap.instance;
            if (mm == null || Scene.Owner != (object)mm) return;
            if (mm.m_pinNameRootLarge != null) {
                bool want = _pinNames == null || _pinNames.Value;
                if (mm.m_pinNameRootLarge.gameObject.activeSelf != want) mm.m_pinNameRootLarge.gameObject.SetActive(want);
            }
            if (_nativePinSize < 0f) {
                _nativePinSize = mm.m_pinSizeLarge;
                Undo.Add(() => {
                    if (mm != null) {
                        if (mm.m_pinNameRootLarge != null) mm.m_pinNameRootLarge.gameObject.SetActive(true);
                        SetPinSize(mm, _nativePinSize);
                    }
                    _nativePinSize = -1f;
                });
            }
            // With no size setting, the captured native size is applied, which SetPinSize sees as
            // no change.
            SetPinSize(mm, _pinSize != null ? _pinSize.Value : _nativePinSize);
        }

        /// <summary>
        /// Nothing happens when the size is approximately the same. Otherwise, on the large map,
        /// every marker is destroyed and a pin update requested so fresh markers can be made at the
        /// new size.
        /// </summary>
        static void SetPinSize(Minimap mm, float size) {
            if (Mathf.Approximately(mm.m_pinSizeLarge, size)) return;
            mm.m_pinSizeLarge = size;
            if (mm.m_mode != Minimap.MapMode.Large || mm.m_pins == null) return;
            foreach (Minimap.PinData pin in mm.m_pins) {
                if (pin != null) mm.DestroyPinMarker(pin);
            }
            mm.m_pinUpdateRequired = true;
        }

        // --- overlay ----------------------------------------------------------------------------

        static void BuildOverlay(Minimap mm) {
            // The overlay is a full-stretch child of the large root. The frame rect and badge
            // layer come before the chrome and panels, and _dirty with _refreshAt at 0 force a
            // full panel refresh on the next Tick.
            _overlay = new GameObject("CyriBex.MapOverlay", typeof(RectTransform));
            _overlay.transform.SetParent(mm.m_largeRoot.transform, false);
            Stretch((RectTransform)_overlay.transform, 0f, 0f, 0f, 0f);

            _frame = Child("Frame", _overlay.transform);
            // _frame is the close area: the Watcher closes the map on clicks outside it that also
            // miss the map frame and the panels.
            MapFrameRules.CloseRect(Margin, out float closeLeft, out float closeBottom, out float closeRight, out float closeTop);
            Stretch(_frame, closeLeft, closeBottom, closeRight, closeTop);
            if (mm.m_mapImageLarge != null) {
                // Badges sit under the map image itself, in the same transform space as the pin
                // markers they are placed from.
                _badges = new GameObject("CyriBex.ClusterBadges", typeof(RectTransform));
                _badges.transform.SetParent(mm.m_mapImageLarge.transform, false);
                Stretch((RectTransform)_badges.transform, 0f, 0f, 0f, 0f);
            }

            BuildMapChrome(mm);
            BuildSidePanel(mm);
            BuildClusterCard();
            BuildPinCard();
            _dirty = true;
            _refreshAt = 0f;
        }

        /// <summary>
        /// Every UI piece is created through here; worldPositionStays false keeps the new rect's
        /// local values instead of converting them.
        /// </summary>
        internal static RectTransform Child(string name, Transform parent) {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        /// <summary>
        /// Fills the parent with the given insets: left and bottom become positive offsets and
        /// right and top are negated, so positive values always shrink the rect inward.
        /// </summary>
        internal static void Stretch(RectTransform rt, float left, float bottom, float right, float top) {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(left, bottom);
            rt.offsetMax = new Vector2(-right, -top);
        }

        /// <summary>
        /// Anchors and pivot share one corner, so the position is an offset from that corner; (1,1)
        /// with (-56,-56) sits 56 in from the top right.
        /// </summary>
        static void Corner(RectTransform rt, Vector2 corner, Vector2 position) {
            rt.anchorMin = rt.anchorMax = rt.pivot = corner;
            rt.anchoredPosition = position;
        }

        /// <summary>
        /// Children get their preferred sizes without stretching to fill the row.
        /// </summary>
        static HorizontalLayoutGroup RowLayout(GameObject go, float gap, TextAnchor align = TextAnchor.MiddleLeft) {
            HorizontalLayoutGroup layout = go.AddComponent<HorizontalLayoutGroup>();
            layout.spacing = gap;
            layout.childAlignment = align;
            layout.childControlWidth = layout.childControlHeight = true;
            layout.childForceExpandWidth = layout.childForceExpandHeight = false;
            return layout;
        }

        /// <summary>
        /// Children fill the column's width but keep their preferred heights.
        /// </summary>
        internal static VerticalLayoutGroup ColumnLayout(GameObject go, float gap) {
            VerticalLayoutGroup layout = go.AddComponent<VerticalLayoutGroup>();
            layout.spacing = gap;
            layout.childControlWidth = layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            return layout;
        }

        /// <summary>
        /// A zero or negative dimension is left untouched, so Size(go, 0, 30) fixes only the
        /// height; an existing LayoutElement is reused.
        /// </summary>
        internal static LayoutElement Size(GameObject go, float width, float height) {
            LayoutElement element = go.GetComponent<LayoutElement>() ?? go.AddComponent<LayoutElement>();
            if (width > 0f) {
                element.minWidth = element.preferredWidth = width;
                element.flexibleWidth = 0f;
            }
            if (height > 0f) {
                element.minHeight = element.preferredHeight = height;
                element.flexibleHeight = 0f;
            }
            return element;
        }

        /// <summary>
        /// Labels never catch raycasts, so text on chips and rows leaves clicks to the control
        /// beneath.
        /// </summary>
        internal static TextMeshProUGUI Label(Transform parent, string name, string value, float size, Color color) {
            TextMeshProUGUI text = Kit.Label(parent, name, value);
            text.fontSize = size;
            text.color = color;
            text.raycastTarget = false;
            text.alignment = TextAlignmentOptions.Left;
            return text;
        }

        /// <summary>
        /// A fixed square icon from the glyph set; size becomes both the minimum and preferred
        /// width and height.
        /// </summary>
        internal static Image Glyph(Transform parent, string glyph, float size, Color color) {
            RectTransform rt = Child("Glyph", parent);
            Image image = rt.gameObject.AddComponent<Image>();
            image.sprite = Glyphs.Get(glyph);
            image.color = color;
            image.raycastTarget = false;
            Size(rt.gameObject, size, size);
            return image;
        }

        /// <summary>A glass panel sized to its content, the shared form of every map control.</summary>
        internal static RectTransform GlassChip(string name, Transform parent) {
            // Fixed 30-unit height, 10-unit side padding and 8-unit spacing; the content size
            // fitter then sizes the chip to its children.
            RectTransform rt = Child(name, parent);
            HudParts.PanelBox(rt, Theme.Radius).raycastTarget = false; // the surface is not a control
            RowLayout(rt.gameObject, 8f).padding = new RectOffset(10, 10, 0, 0);
            Size(rt.gameObject, 0f, 30f);
            ContentSizeFitter fit = rt.gameObject.AddComponent<ContentSizeFitter>();
            fit.horizontalFit = fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            return rt;
        }

        // --- map chrome -------------------------------------------------------------------------

        static void BuildMapChrome(Minimap mm) {
            // Builds the map frame, cursor readout, zoom column, scale bar and, when wanted, the
            // key hint strip; all but the frame are placed from corners of the overlay inset by
            // Margin plus Inset.
            Transform root = _overlay.transform;

            if (mm.m_mapImageLarge != null) {
                RectTransform map = mm.m_mapImageLarge.rectTransform;
                // The frame is a sibling of the map image, moved first so it draws under the map
                // and markers; UpdateMapFrame keeps its rect matched to the map's.
                _mapFrame = Child("CyriBex.MapFrame", map.parent);
                HudParts.Box(_mapFrame, Theme.PanelSolid, Theme.Border, Theme.RadiusWindow, 1f);
                foreach (Graphic decoration in _mapFrame.GetComponentsInChildren<Graphic>(true)) decoration.raycastTarget = false;
                _mapFrame.SetAsFirstSibling(); // under the map and its markers
                _frameLayoutValid = false;
                UpdateMapFrame(mm);
            }

            RectTransform cursor = GlassChip("CursorChip", root);
            // Top left of the map area: x = 372 + 16 = 388, y = -(40 + 16) = -56.
            Corner(cursor, new Vector2(0f, 1f), new Vector2(MapLeft + Inset, -Margin - Inset));
            _cursorBiome = Label(cursor, "Biome", "", 13f, Theme.Text);
            _cursorPos = Label(cursor, "Position", "", 13f, Theme.TextDim);

            RectTransform zoom = Child("Zoom", root);
            Corner(zoom, new Vector2(1f, 1f), new Vector2(-Margin - Inset, -Margin - Inset));
            ColumnLayout(zoom.gameObject, 6f);
            ContentSizeFitter zoomFit = zoom.gameObject.AddComponent<ContentSizeFitter>();
            zoomFit.horizontalFit = zoomFit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            // A factor below 1 lowers LargeZoom: the plus button multiplies by 1/1.4, about 0.714,
            // so 0.5 becomes about 0.357, and the minus button multiplies by 1.4.
            ZoomButton(zoom, "plus", 1f / 1.4f);
            ZoomButton(zoom, "minus", 1.4f);

            RectTransform scaleChip = GlassChip("Scale", root);
            Corner(scaleChip, new Vector2(0f, 0f), new Vector2(MapLeft + Inset, Margin + Inset));
            _scaleText = Label(scaleChip, "Text", "", 13f, Theme.Text);
            RectTransform line = Child("Line", scaleChip);
            Image lineImage = line.gameObject.AddComponent<Image>();
            lineImage.color = Theme.TextDim;
            lineImage.raycastTarget = false;
            // UpdateChrome sets the line's width every frame; ScaleMax is only its starting width.
            _scaleLine = Size(line.gameObject, ScaleMax, 2f);

            // The strip is built only if the preference is on at build time; a later change shows
            // when the overlay is rebuilt.
            if (HintsWanted) {
                RectTransform hints = Kit.KeyHints(root, new List<string[]> {
                    new[] { "2×LMB", Lang.T("travel.pin", "Pin") },
                    new[] { "LMB", Lang.T("travel.cross_off", "Cross off") },
                    new[] { "RMB", Lang.T("travel.remove", "Remove") },
                    new[] { "MMB", Lang.T("travel.ping", "Ping") },
                    new[] { MapKey(), Lang.T("travel.close", "Close") }
                }, true);
                Corner(hints, new Vector2(1f, 0f), new Vector2(-Margin - Inset, Margin + Inset));
                ContentSizeFitter hintsFit = hints.gameObject.AddComponent<ContentSizeFitter>();
                hintsFit.horizontalFit = hintsFit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
                // Hint graphics ignore raycasts so the strip does not block clicks on the map
                // below it.
                foreach (Graphic g in hints.GetComponentsInChildren<Graphic>(true)) g.raycastTarget = false;
            }
        }

        /// <summary>
        /// A missing localization instance, an empty binding or any exception falls back to the
        /// literal key.
        /// </summary>
        static string MapKey() {
            try {
                string bound = Localization.instance != null ? Localization.instance.GetBoundKeyString("Map", false) : null;
                if (!string.IsNullOrEmpty(bound)) return bound;
            } catch { }
            return "M"; // the shipped default
        }

        /// <summary>
        /// The zoom is clamped to the minimap's own bounds, so repeated presses stop at m_minZoom
        /// or m_maxZoom.
        /// </summary>
        static void ZoomButton(Transform parent, string glyph, float factor) {
            KitButton button = Kit.Button(parent, null, () => {
                Minimap mm = Minimap.instance;
                if (mm != null) mm.LargeZoom = Mathf.Clamp(mm.LargeZoom * factor, mm.m_minZoom, mm.m_maxZoom);
            }, false);
            button.Glyph = glyph;
            button.HoverName = glyph == "plus" ? Lang.T("travel.zoom_in", "Zoom in") : Lang.T("travel.zoom_out", "Zoom out");
            button.Square = true;
        }

        /// <summary>
        /// The panel is pinned to the left edge: anchors span the full height, offsets keep it 40
        /// from the left, top and bottom and exactly 320 wide.
        /// </summary>
        static void BuildSidePanel(Minimap mm) {
            _panel = Kit.Panel(_overlay.transform, Lang.T("travel.map", "Map"), PanelWidth);
            ContentSizeFitter panelFit = _panel.GetComponent<ContentSizeFitter>();
            if (panelFit != null) panelFit.enabled = false; // the panel fills its canvas vertically
            RectTransform panelRt = (RectTransform)_panel.transform;
            panelRt.anchorMin = new Vector2(0f, 0f);
            panelRt.anchorMax = new Vector2(0f, 1f);
            panelRt.pivot = new Vector2(0f, 0.5f);
            panelRt.offsetMin = new Vector2(Margin, Margin);
            panelRt.offsetMax = new Vector2(Margin + PanelWidth, -Margin);

            _clock = Label(_panel.HeadEnd, "Clock", "", 13f, Theme.TextDim);

            Transform body = _panel.Content;
            // Each query change stores the text and marks the panel dirty; the list rebuilds on
            // the next Tick, not inside the callback.
            _search = Kit.Search(body, MapRules.SearchPlaceholder(0), query => { _query = query ?? ""; _dirty = true; });
            // The hit count runs the same BuildList with the same cap of 200 as RefreshPanel, so
            // the number agrees with the rows built.
            _search.HitCount = q => MapRules.BuildList(Entries, CurrentState(), q, 200).Count;
            _search.Query = _query;
            // The inner input field is kept so Tick and Typing can tell whether the search holds
            // keyboard focus.
            _searchInput = _search.GetComponentInChildren<TMP_InputField>(true);

            _showSection = Kit.Section(body, Lang.T("travel.show", "Show"), Lang.T("travel.all", "All"), false);
            _chipHost = Child("Chips", body);
            ColumnLayout(_chipHost.gameObject, ChipGap);
            NoMinWidth(_chipHost.gameObject);
            // One chip per filter in AllFilters order; Chips keeps that order, which FlowChips
            // relies on when pairing chips with widths and rows.
            foreach (MapRules.PinFilter filter in MapRules.AllFilters) {
                MapRules.PinFilter captured = filter;
                KitChip chip = Kit.Chip(_chipHost, MapRules.GetFilterLabel(filter), () => SetFilter(captured, !GetFilter(captured)));
                Image glyph = Glyph(chip.transform, MapRules.Glyph(filter), ChipGlyph, Theme.TextDim);
                Transform filterLabel = chip.transform.Find("Label");
                // Taking the label's sibling index puts the glyph just before the label.
                if (filterLabel != null) glyph.transform.SetSiblingIndex(filterLabel.GetSiblingIndex());
                Chips.Add(new ChipUI { Filter = filter, Chip = chip, Glyph = glyph });
            }

            Kit.Section(body, Lang.T("travel.pins", "Pins"), null, false);
            _list = Kit.List(body, 96f);
            _list.Bare = true;
            LayoutElement listElement = _list.GetComponent<LayoutElement>();
            if (listElement != null) listElement.flexibleHeight = 1f; // between 96 and the room below, nothing dead under it
            RectTransform rule = Child("Rule", body);
            Image ruleImage = rule.gameObject.AddComponent<Image>();
            ruleImage.color = Theme.Line;
            ruleImage.raycastTarget = false;
            Size(rule.gameObject, 0f, 1f);

            BuildOptions(mm, body);
        }

        /// <summary>
        /// Each mirrored toggle writes into its native toggle on change, and a PositionToggleSync
        /// copies the native state back every LateUpdate so changes made elsewhere show in the
        /// panel.
        /// </summary>
        static void BuildOptions(Minimap mm, Transform body) {
            RectTransform options = Child("Options", body);
            ColumnLayout(options.gameObject, 2f);

            Toggle pub = mm.m_publicPosition;
            if (pub != null) {
                KitToggle visible = Kit.Toggle(options, Lang.T("travel.visible_to_other_players", "Visible to other players"), pub.isOn, v => { if (pub != null) pub.isOn = v; });
                PositionToggleSync mirror = visible.gameObject.AddComponent<PositionToggleSync>();
                mirror.Original = pub;
                mirror.Switch = visible;
            }

            Transform sharedPanel = mm.m_largeRoot.transform.Find("SharedPanel");
            Toggle shared = sharedPanel != null ? sharedPanel.GetComponentInChildren<Toggle>(true) : null;
            if (shared != null) {
                TextMeshProUGUI text = shared.GetComponentInChildren<TextMeshProUGUI>(true);
                // The label comes from the native shared panel's own text when it has one, falling
                // back to a localized default.
                KitToggle option = Kit.Toggle(options, text != null && !string.IsNullOrEmpty(text.text) ? text.text : Lang.T("travel.shared_map", "Shared map"), shared.isOn, v => { if (shared != null) shared.isOn = v; });
                PositionToggleSync mirror = option.gameObject.AddComponent<PositionToggleSync>();
                mirror.Original = shared;
                mirror.Switch = option;
                // The native panel's active state is mirrored onto this row now and again on every
                // RefreshClock.
                _sharedRow = option.gameObject;
                _sharedPanel = sharedPanel.gameObject;
                _sharedRow.SetActive(_sharedPanel.activeSelf);
            }
            // Writes go through the settings window; the toggle is disabled when the setting is
            // missing or not editable.
            Kit.Toggle(options, Lang.T("travel.pin_names", "Pin names"), _pinNames == null || _pinNames.Value, v => { if (_pinNames != null) SettingsWindow.Write(_pinNames, v ? "true" : "false"); })
                .Interactable = _pinNames != null && _pinNames.Editable;

            Kit.Section(options, Lang.T("travel.pin_size", "Pin size"), null, false);
            // Uses the same 32 to 64 range and step of 4 as the setting registered in Init; values
            // are written with the invariant culture so the decimal separator never depends on the
            // user's locale.
            Kit.Slider(options, 32f, 64f, _pinSize != null ? _pinSize.Value : 48f, 4f,
                v => { if (_pinSize != null) SettingsWindow.Write(_pinSize, v.ToString(CultureInfo.InvariantCulture)); })
                .Locked = _pinSize == null || !_pinSize.Editable;
        }

        /// <summary>
        /// Anchored at the overlay's centre with a top-left pivot, so a position from PlaceCard, in
        /// the overlay's centre-based local space, is where the card's top-left corner goes.
        /// </summary>
        static void BuildClusterCard() {
            _clusterCard = Kit.Panel(_overlay.transform, null, ClusterWidth);
            _clusterCard.Tooltip = true;
            RectTransform rt = (RectTransform)_clusterCard.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0f, 1f);
            // The hover component cancels a pending close while the pointer is on the card.
            _clusterCard.gameObject.AddComponent<ClusterCardHover>();
            _clusterTitle = Kit.Section(_clusterCard.Content, MapRules.ClusterTitle(0), null, false);
            _clusterList = Kit.List(_clusterCard.Content, 32f);
            _clusterList.Bare = true;
            _clusterCard.gameObject.SetActive(false);
        }

        /// <summary>
        /// Builds every part the card can show once; UpdatePinCard later switches parts on and off
        /// instead of rebuilding. The go button and edit block start hidden, and the card stays
        /// inactive until a selection or a pending undo.
        /// </summary>
        static void BuildPinCard() {
            _pinCard = Kit.Panel(_overlay.transform, null, CardWidth);
            RectTransform rt = (RectTransform)_pinCard.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0f, 1f);

            RectTransform head = Child("Head", _pinCard.Content);
            RowLayout(head.gameObject, 8f);
            _pinCardGlyph = Glyph(head, "pin", RowGlyph, Theme.TextDim);
            _pinCardName = Label(head, "Name", "", Theme.FontSize, Theme.Heading);
            Kit.WrapText(_pinCardName);
            _pinCardCoords = Label(_pinCard.Content, "Coords", "", 13f, Theme.TextDim);

            RectTransform actions = Child("Buttons", _pinCard.Content);
            RowLayout(actions.gameObject, 8f).childForceExpandWidth = true;
            _removeButton = Kit.Button(actions, Lang.T("travel.remove", "Remove"), RemoveSelected, false);
            _removeButton.Size = ButtonSize.Small;
            _removeButton.Fit = false;
            KitButton ping = Kit.Button(actions, Lang.T("travel.ping", "Ping"), PingSelected, true);
            ping.Size = ButtonSize.Small;
            ping.Fit = false;
            _goButton = Kit.Button(_pinCard.Content, Lang.T("travel.go_here", "Go here"), GoSelected, false);
            _goButton.Size = ButtonSize.Small; _goButton.Fit = false;
            _goButton.gameObject.SetActive(false);
            _editButton = Kit.Button(_pinCard.Content, Lang.T("travel.edit", "Edit"), BeginEdit, false);
            _editButton.Size = ButtonSize.Small;
            _editButton.Fit = false;
            _trackButton = Kit.Button(_pinCard.Content, Lang.T("travel.track", "Track"), TrackSelected, true);
            _trackButton.Size = ButtonSize.Small;
            _trackButton.Fit = false;
            _undoButton = Kit.Button(_pinCard.Content, Lang.T("travel.undo", "Undo"), UndoRemoval, false);
            _undoButton.Size = ButtonSize.Small;
            _undoButton.Fit = false;

            _editBlock = Child("Edit", _pinCard.Content).gameObject;
            ColumnLayout(_editBlock, 8f);
            RectTransform nameHost = Child("Name", _editBlock.transform);
            Size(nameHost.gameObject, 0f, 30f);
            _editField = Kit.TextField(nameHost, "", null);
            _editField.Fill = true;
            RectTransform iconRow = Child("Icons", _editBlock.transform);
            RowLayout(iconRow.gameObject, 6f);
            // Edit slots follow PlaceableTypes order, which BeginEdit and ChooseEditType rely on
            // when matching slot i to type i.
            EditSlots.Clear();
            Minimap mm = Minimap.instance;
            foreach (int pinType in MapRules.PlaceableTypes) {
                int type = pinType;
                KitSlot slot = Kit.Slot(iconRow, SlotSize.Small);
                // With no minimap yet the icon stays empty; BeginEdit fills any missing icon
                // later.
                slot.Icon = mm != null ? mm.GetSprite((Minimap.PinType)type) : null;
                slot.OnClick = () => ChooseEditType(type);
                EditSlots.Add(slot);
            }
            RectTransform editActions = Child("EditButtons", _editBlock.transform);
            RowLayout(editActions.gameObject, 8f).childForceExpandWidth = true;
            KitButton cancel = Kit.Button(editActions, Lang.T("travel.cancel", "Cancel"), CancelEdit, false);
            cancel.Size = ButtonSize.Small;
            cancel.Fit = false;
            KitButton save = Kit.Button(editActions, Lang.T("travel.save", "Save"), SaveEdit, true);
            save.Size = ButtonSize.Small;
            save.Fit = false;
            _editBlock.SetActive(false);
            _pinCard.gameObject.SetActive(false);
        }

        /// <summary>
        /// Pings the selected pin's position through chat when both a selection and a chat instance
        /// exist.
        /// </summary>
        public static void PingSelected() {
            _course = PinCardRules.Take(_course);
            if (_selectedPin != null && Chat.instance != null) Chat.instance.SendPing(_selectedPin.m_pos);
        }

        /// <summary>
        /// Refuses unless the large map is open and the selected pin is still in the list and
        /// allowed on the card; the map drops to small only when GoHere reports that it acted.
        /// </summary>
        static void GoSelected() {
            Minimap mm = Minimap.instance;
            if (mm == null || mm.m_mode != Minimap.MapMode.Large || _selectedPin == null || mm.m_pins == null || !mm.m_pins.Contains(_selectedPin) || !CardPinVisible(mm, _selectedPin)) return;
            _course = PinCardRules.Take(_course);
            if (MapPinTravel.GoHere(_mapPinTravel, _selectedPin.m_pos, MapRules.IsListed((int)_selectedPin.m_type)))
                mm.SetMapMode(Minimap.MapMode.Small);
        }

        /// <summary>Keeps the pin selection in step with the travel setting.</summary>
        static void OnMapPinTravelChanged() {
            // A selection that filters now hide is kept only in player travel mode, the one mode
            // SelectPin lets pick such pins; the go button is then refreshed either way.
            Minimap mm = Minimap.instance;
            if (mm == null || mm.m_mode != Minimap.MapMode.Large) return;
            if (_selectedPin != null && !VisiblePin(mm, _selectedPin) && MapPinTravel.Mode(_mapPinTravel) != MapPinTravelMode.Player) SelectPin(null);
            RefreshGoButton();
        }

        /// <summary>The go button comes and goes with the selection and with the setting.</summary>
        static void RefreshGoButton() {
            if (_goButton == null) return;
            // Shown only with a selection, outside editing and the popover, and with travel not
            // off.
            bool on = _selectedPin != null && !_editing && _popover == null && MapPinTravel.Mode(_mapPinTravel) != MapPinTravelMode.Off;
            SetVisible(_goButton.gameObject, on);
        }

        /// <summary>
        /// Sets _captureRemoval around the native RemovePin so the prefix patch records this pin
        /// for undo, and clears it after in case the prefix left it set. The card is then updated
        /// at once to show the undo state.
        /// </summary>
        public static void RemoveSelected() {
            Minimap mm = Minimap.instance;
            if (_selectedPin == null || mm == null || !CanRemove(_selectedPin)) return;
            _captureRemoval = true;
            mm.RemovePin(_selectedPin);
            _captureRemoval = false;
            _selectedPin = null;
            _editing = false;
            _dirty = true;
            UpdatePinCard(mm);
        }

        /// <summary>
        /// Track on the current destination releases it, which is why the card's label reads Stop
        /// tracking then; SyncTracked hands the result to the compass and a pin update redraws the
        /// mark.
        /// </summary>
        static void TrackSelected() {
            if (_selectedPin == null || !PinCardRules.CanTrack((int)_selectedPin.m_type)) return;
            _course = PinCardRules.Take(_course);
            _course = PinCardRules.Track(_course, _selectedPin);
            SyncTracked();
            Minimap mm = Minimap.instance;
            if (mm != null) mm.m_pinUpdateRequired = true;
        }

        /// <summary>
        /// The compass gets the destination as a pin, or null when there is none or it is not a
        /// pin.
        /// </summary>
        static void SyncTracked() => CompassPins.SetTracked(_course.Destination as Minimap.PinData);

        // --- editing a pin's name and icon ------------------------------------------------------

        static void BeginEdit() {
            // Only editable pins can be edited. The card switches to edit mode before the field is
            // filled, and a positive character limit from the native name input carries over.
            Minimap.PinData pin = _selectedPin;
            Minimap mm = Minimap.instance;
            if (pin == null || mm == null || !PinCardRules.CanEdit((int)pin.m_type, pin.m_save)) return;
            _course = PinCardRules.Take(_course);
            _editing = true;
            _editPin = pin;
            _editType = (int)pin.m_type;
            UpdatePinCard(mm);
            if (_editField != null) {
                _editField.Value = pin.m_name ?? "";
                if (mm.m_nameInput != null && mm.m_nameInput.characterLimit > 0) _editField.MaxLength = mm.m_nameInput.characterLimit;
                _editField.Focus();
            }
            // Slots and PlaceableTypes are matched by index; the slot for the pin's current type
            // is marked chosen and missing icons are filled in.
            for (int i = 0; i < EditSlots.Count && i < MapRules.PlaceableTypes.Length; i++) {
                if (EditSlots[i] == null) continue;
                if (EditSlots[i].Icon == null) EditSlots[i].Icon = mm.GetSprite((Minimap.PinType)MapRules.PlaceableTypes[i]);
                EditSlots[i].Chosen = MapRules.PlaceableTypes[i] == _editType;
            }
        }

        static void ChooseEditType(int type) {
            _editType = type;
            for (int i = 0; i < EditSlots.Count && i < MapRules.PlaceableTypes.Length; i++) {
                if (EditSlots[i] != null) EditSlots[i].Chosen = MapRules.PlaceableTypes[i] == type;
            }
            if (_editField != null) _editField.Focus(); // the icons serve the name field, so focus stays there
        }

        /// <summary>
        /// Only clears the flag; UpdatePinCard hides the edit block on its next run.
        /// </summary>
        static void CancelEdit() => _editing = false;

        /// <summary>
        /// The flag clears first, so a pin that vanished meanwhile still ends the edit.
        /// PinCardRules.Apply decides the final name, type and crossed-off state from the field,
        /// the chosen type and the limit; a refused edit changes nothing.
        /// </summary>
        static void SaveEdit() {
            Minimap mm = Minimap.instance;
            Minimap.PinData pin = _selectedPin;
            _editing = false;
            if (mm == null || pin == null || mm.m_pins == null || !mm.m_pins.Contains(pin)) return;
            int limit = mm.m_nameInput != null ? mm.m_nameInput.characterLimit : 0;
            string author = pin.m_author.IsValid ? pin.m_author.ToString() : "";
            PinCardRules.Edit edit = PinCardRules.Apply(PinCardRules.CanEdit((int)pin.m_type, pin.m_save), _editField != null ? _editField.Value : "", _editType, limit, pin.m_checked, pin.m_ownerID, author);
            if (!edit.Ok) return;
            pin.m_name = edit.Name;
            pin.m_type = (Minimap.PinType)edit.Type;
            pin.m_icon = mm.GetSprite(pin.m_type);
            pin.m_checked = edit.Checked;
            RewritePinText(mm, pin);
            _cardPin = null; // re-bind the card even if the pin is the one it was already showing
            _dirty = true;
        }

        /// <summary>
        /// Expired undo is dropped first, then the stored pin is re-added through AddPin with its
        /// saved fields and selected; an empty author becomes PlatformUserID.None.
        /// </summary>
        static void UndoRemoval() {
            Minimap mm = Minimap.instance;
            _course = PinCardRules.ExpireUndo(_course, Time.unscaledTime, mm != null && mm.m_mode == Minimap.MapMode.Large);
            if (!_course.Undo.HasValue) return;
            PinCardRules.Removed removed = _course.Undo.Value;
            _course = PinCardRules.Take(_course);
            if (mm == null) return;
            PlatformUserID author = string.IsNullOrEmpty(removed.Author) ? PlatformUserID.None : new PlatformUserID(removed.Author);
            Minimap.PinData pin = mm.AddPin(new Vector3(removed.X, removed.Y, removed.Z), (Minimap.PinType)removed.Type, removed.Name ?? "", removed.Save, removed.Checked, removed.Owner, author);
            _dirty = true;
            SelectPin(pin);
        }

        /// <summary>
        /// Records the removed pin's data with the current time for the undo button. A removed pin
        /// that was the destination is tracked again, which releases it, and the compass follows.
        /// </summary>
        static void RememberRemoval(Minimap.PinData pin) {
            if (pin == null) return;
            _course = PinCardRules.Remember(_course, new PinCardRules.Removed {
                Name = pin.m_name ?? "", Type = (int)pin.m_type,
                X = pin.m_pos.x, Y = pin.m_pos.y, Z = pin.m_pos.z,
                Checked = pin.m_checked, Save = pin.m_save,
                Owner = pin.m_ownerID, Author = pin.m_author.IsValid ? pin.m_author.ToString() : "" }, Time.unscaledTime);
            if (_course.Destination == (object)pin) _course = PinCardRules.Track(_course, pin);
            SyncTracked();
            TransportMarkers.Detach(pin);
            _editing = false;
            _dirty = true;
        }

        /// <summary>
        /// Same release for callers outside this class; SyncTracked runs even when the pin was not
        /// tracked.
        /// </summary>
        internal static void ReleaseIfTracked(Minimap.PinData pin) {
            if (pin != null && _course.Destination == (object)pin) _course = PinCardRules.Track(_course, pin);
            SyncTracked();
        }

        /// <summary>Brings a pin's on-map icon and name in step with its data after a rename or icon change.</summary>
        internal static void RewritePinText(Minimap mm, Minimap.PinData pin) {
            if (mm == null || pin == null) return;
            if (pin.m_iconElement != null && pin.m_icon != null) pin.m_iconElement.sprite = pin.m_icon;
            // An empty name drops the name object and its data, a named pin without data gets
            // fresh name data, and otherwise the old name object is destroyed; a pin update is
            // then requested for the minimap to redraw.
            if (string.IsNullOrEmpty(pin.m_name)) {
                if (pin.m_NamePinData != null && pin.m_NamePinData.PinNameGameObject != null) Object.Destroy(pin.m_NamePinData.PinNameGameObject);
                pin.m_NamePinData = null;
            } else if (pin.m_NamePinData == null)
                pin.m_NamePinData = new Minimap.PinNameData(pin);
            else if (pin.m_NamePinData.PinNameGameObject != null) {
                Object.Destroy(pin.m_NamePinData.PinNameGameObject);
            }
            mm.m_pinUpdateRequired = true;
        }

        /// <summary>
        /// Only listed pin types can be removed, and never player pins.
        /// </summary>
        static bool CanRemove(Minimap.PinData pin) {
            return MapRules.IsListed((int)pin.m_type) && MapRules.ToFilter((int)pin.m_type) != MapRules.PinFilter.Players;
        }

        // --- selection and jumping --------------------------------------------------------------

        public static void SelectPin(Minimap.PinData pin) {
            _course = PinCardRules.Take(_course);
            Minimap mm = Minimap.instance;
            if (!VisiblePin(mm, pin)) {
                if (!NativePinShown(pin) || MapPinTravel.Mode(_mapPinTravel) != MapPinTravelMode.Player) pin = null;
            }
            _selectedPin = pin;
            _dirty = true;
            if (mm != null) {
                mm.m_pinUpdateRequired = true;
                UpdatePinCard(mm);
            }
        }

        /// <summary>
        /// m_mapOffset is set relative to the player, so the pin's position minus the player's puts
        /// the pin at the view's centre; nothing happens without a player or for an invisible pin.
        /// </summary>
        static void CentreOn(Minimap.PinData pin) {
            Minimap mm = Minimap.instance;
            Player player = Player.m_localPlayer;
            if (mm == null || player == null || !VisiblePin(mm, pin)) return;
            mm.m_mapOffset = pin.m_pos - player.transform.position;
        }

        /// <summary>A click on the map selects the nearest pin within reach; with none, the selection clears.</summary>
        public static void OnMapClick(Vector3 worldPos) {
            Minimap mm = Minimap.instance;
            if (mm == null) return;
            CloseClusterCard();
            // Reach grows with zoom: at LargeZoom 0.5 it equals m_removeRadius, at 0.25 it is half
            // of it.
            float radius = mm.m_removeRadius * (mm.LargeZoom * 2f);
            Minimap.PinData best = mm.GetClosestPin(worldPos, radius, true);
            // In player travel mode, unsaved pins whose markers show can win too if closer in the
            // ground plane; with no native pick, the radius is the distance to beat.
            if (MapPinTravel.Mode(_mapPinTravel) == MapPinTravelMode.Player && mm.m_pins != null) {
                float bestDistance = best == null ? radius : FlatDistance(worldPos, best.m_pos);
                foreach (Minimap.PinData pin in mm.m_pins) {
                    if (pin == null || pin.m_save || !NativePinShown(pin)) continue;
                    float distance = FlatDistance(worldPos, pin.m_pos);
                    if (distance < bestDistance) { best = pin; bestDistance = distance; }
                }
            }
            SelectPin(best);
        }

        /// <summary>
        /// Runs every Tick and after selection changes. It drops a dead selection, decides whether
        /// the card shows, then shows one of three states: the undo card for a removed pin, the
        /// edit block, or the pin details with their buttons.
        /// </summary>
        static void UpdatePinCard(Minimap mm) {
            _course = PinCardRules.ExpireUndo(_course, Time.unscaledTime, mm.m_mode == Minimap.MapMode.Large);
            if (_pinCard == null) return;
            // A selection with no live pin behind it drops first.
            if (_selectedPin != null && (mm.m_pins == null || !mm.m_pins.Contains(_selectedPin) || !CardPinVisible(mm, _selectedPin))) {
                _selectedPin = null;
                _editing = false;
            }
            if (_selectedPin != _editPin) {
                _editing = false; // abandoned on a selection change; the old edit must not revive
                _editPin = _selectedPin;
            }
            bool undo = _course.Undo.HasValue;
            // The card needs a selection or a pending undo, and stays hidden while the popover is
            // open.
            bool show = (_selectedPin != null || undo) && _popover == null;
            bool wasShown = _pinCard.gameObject.activeSelf;
            if (wasShown != show) _pinCard.gameObject.SetActive(show);
            if (!show) { _cardPin = null; return; }

            bool editing = _editing && _selectedPin != null;
            SetVisible(_editBlock, editing);
            SetVisible(_pinCardName != null ? _pinCardName.transform.parent.gameObject : null, !editing);
            SetVisible(_pinCardCoords != null ? _pinCardCoords.gameObject : null, _selectedPin != null && !editing);
            bool showing = _selectedPin != null && !editing;
            if (_removeButton != null) SetVisible(_removeButton.transform.parent.gameObject, showing);
            // Clearing _cardPin forces the details to rebind when the pin view comes back.
            if (!showing) { _cardPin = null; if (_goButton != null) SetVisible(_goButton.gameObject, false); }
            if (_editButton != null && !showing) SetVisible(_editButton.gameObject, false);
            if (_trackButton != null && !showing) SetVisible(_trackButton.gameObject, false);
            if (_undoButton != null) SetVisible(_undoButton.gameObject, undo && !editing);

            // The card only shows here because an undo is pending, so _course.Undo holds a value.
            if (!editing && _selectedPin == null) {
                PinCardRules.Removed removed = _course.Undo.Value;
                string name = string.IsNullOrEmpty(removed.Name) ? Lang.T("travel.pin", "Pin") : removed.Name;
                SetText(_pinCardName, MapRules.DisplayName(LocalizePinName(name), removed.Type));
                if (_pinCardGlyph != null) { _pinCardGlyph.sprite = Glyphs.Get(MapRules.Glyph(MapRules.ToFilter(removed.Type))); _pinCardGlyph.preserveAspect = false; }
                // The removed pin has no marker left; a card that just appeared sits under the cursor.
                if (!wasShown) {
                    RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform)_overlay.transform, ZInput.pointerPosition, null, out Vector2 at);
                    PlaceCard((RectTransform)_pinCard.transform, at);
                }
                return;
            }

            if (editing) {
                RectTransform canvas = (RectTransform)_overlay.transform;
                // Without a marker, the card is placed from the overlay's top-right corner and
                // PlaceCard keeps it inside the map area.
                Vector3 anchor = _selectedPin.m_uiElement != null ? canvas.InverseTransformPoint(_selectedPin.m_uiElement.position)
                    : new Vector3(canvas.rect.xMax, canvas.rect.yMax, 0f);
                PlaceCard((RectTransform)_pinCard.transform, anchor);
                return;
            }
            // The go button is recomputed only when the shown pin changes.
            if (_selectedPin != _cardPin) RefreshGoButton();

            bool canEdit = PinCardRules.CanEdit((int)_selectedPin.m_type, _selectedPin.m_save);
            if (_editButton.gameObject.activeSelf != canEdit) _editButton.gameObject.SetActive(canEdit);
            bool canTrack = PinCardRules.CanTrack((int)_selectedPin.m_type);
            if (_trackButton.gameObject.activeSelf != canTrack) _trackButton.gameObject.SetActive(canTrack);
            string trackLabel = _course.Destination == (object)_selectedPin ? Lang.T("travel.stop_tracking", "Stop tracking") : Lang.T("travel.track", "Track");
            if (_trackButton.Label != trackLabel) _trackButton.Label = trackLabel;

            int type = (int)_selectedPin.m_type;
            Vector3 playerPos = PlayerPosition();
            // Texts rebuild only when the pin, its name reference, type, position or the player's
            // position changed; the name is compared by reference, so a new string with the same
            // text also rebuilds.
            if (_selectedPin != _cardPin || (object)_selectedPin.m_name != (object)_cardName || type != _cardType || _selectedPin.m_pos != _cardPos || playerPos != _cardPlayer) {
                _cardPin = _selectedPin; _cardName = _selectedPin.m_name; _cardType = type; _cardPos = _selectedPin.m_pos; _cardPlayer = playerPos;
                SetText(_pinCardName, MapRules.DisplayName(LocalizePinName(_selectedPin.m_name), type));
                SetText(_pinCardCoords, MapRules.FormatPinCoords(_selectedPin.m_pos.x, _selectedPin.m_pos.z) + "   "
                    + MapRules.FormatDistance(FlatDistance(playerPos, _selectedPin.m_pos)));
                // Transport markers and unlisted pins keep their own sprite with its aspect; other
                // pins show the filter glyph.
                Sprite pinSprite = TransportMarkers.IsMarker(_selectedPin) || !MapRules.IsListed(type) ? _selectedPin.m_icon : null;
                _pinCardGlyph.sprite = pinSprite != null ? pinSprite : Glyphs.Get(MapRules.Glyph(MapRules.ToFilter(type)));
                _pinCardGlyph.preserveAspect = pinSprite != null;
            }
            bool canRemove = CanRemove(_selectedPin);
            if (_removeButton.Interactable != canRemove) _removeButton.Interactable = canRemove;
            RectTransform c = (RectTransform)_overlay.transform;
            Vector3 point = _selectedPin.m_uiElement != null ? c.InverseTransformPoint(_selectedPin.m_uiElement.position) : new Vector3(c.rect.xMax, c.rect.yMax, 0f);
            PlaceCard((RectTransform)_pinCard.transform, point);
        }

        /// <summary>
        /// Bounds are the map area in overlay space, inset by Inset: left at xMin + 388, bottom at
        /// yMin + 56, right at xMax - 56 and top at yMax - 56. The position is written only when it
        /// changes.
        /// </summary>
        static void PlaceCard(RectTransform card, Vector3 at) {
            Rect c = ((RectTransform)_overlay.transform).rect;
            MapRules.PlaceCard(at.x, at.y, card.rect.width, card.rect.height, CardGap,
                c.xMin + MapLeft + Inset, c.yMin + Margin + Inset, c.xMax - Margin - Inset, c.yMax - Margin - Inset, out float x, out float y);
            Vector2 position = new Vector2(x, y);
            if (card.anchoredPosition != position) card.anchoredPosition = position;
        }

        /// <summary>The inline editor for a newly placed pin, shown in place of the native name input.</summary>
        static void OpenPopover(Minimap mm) {
            // Any earlier popover closes first, and gamepad or touch input keeps the native name
            // input. Otherwise the native input is hidden, the selection cleared and a name card
            // is built at the pointer.
            ClosePopover();
            if (ZInput.IsGamepadActive() || ZInput.IsTouchActive()) return;
            Minimap.PinData pin = mm.m_namePin;
            if (pin == null || _overlay == null) return;
            if (mm.m_nameInput != null) mm.m_nameInput.gameObject.SetActive(false);

            _popPin = pin;
            _popMap = mm;
            _popType = (int)pin.m_type;
            _selectedPin = null;
            mm.m_pinUpdateRequired = true;

            _popover = Kit.Panel(_overlay.transform, null, CardWidth);
            RectTransform rt = (RectTransform)_popover.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0f, 1f);
            RectTransform nameHost = Child("Name", _popover.Content);
            Size(nameHost.gameObject, 0f, 30f);
            _popField = Kit.TextField(nameHost, "", null);
            _popField.Fill = true;
            if (mm.m_nameInput != null && mm.m_nameInput.characterLimit > 0) _popField.MaxLength = mm.m_nameInput.characterLimit; // the same limit the native editor uses
            RectTransform iconRow = Child("Icons", _popover.Content);
            RowLayout(iconRow.gameObject, 6f);
            PopSlots.Clear();
            foreach (int pinType in MapRules.PlaceableTypes) {
                int type = pinType;
                KitSlot slot = Kit.Slot(iconRow, SlotSize.Small);
                slot.Icon = mm.GetSprite((Minimap.PinType)type);
                slot.Chosen = type == _popType;
                slot.OnClick = () => ChoosePopType(type);
                PopSlots.Add(slot);
            }
            RectTransform actions = Child("Buttons", _popover.Content);
            RowLayout(actions.gameObject, 8f).childForceExpandWidth = true;
            KitButton cancel = Kit.Button(actions, Lang.T("travel.cancel", "Cancel"), CancelPopover, false);
            cancel.Size = ButtonSize.Small;
            cancel.Fit = false;
            KitButton add = Kit.Button(actions, Lang.T("travel.add_pin", "Add pin"), ConfirmPopover, true);
            add.Size = ButtonSize.Small;
            add.Fit = false;

            // The layout is rebuilt now so PlaceCard sees the card's real size rather than its
            // empty one.
            LayoutRebuilder.ForceRebuildLayoutImmediate(rt);
            RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform)_overlay.transform, ZInput.pointerPosition, null, out Vector2 at);
            PlaceCard(rt, at);
            _popField.Focus();
            // With the popover open, this call hides the pin card.
            UpdatePinCard(mm);
        }

        /// <summary>
        /// Changes the pending pin's type and icon at once so its marker previews the choice;
        /// SelectIcon keeps the native picker in step.
        /// </summary>
        static void ChoosePopType(int type) {
            Minimap mm = Minimap.instance;
            if (mm == null || _popPin == null) return;
            _popType = type;
            for (int i = 0; i < PopSlots.Count && i < MapRules.PlaceableTypes.Length; i++) {
                if (PopSlots[i] != null) PopSlots[i].Chosen = MapRules.PlaceableTypes[i] == type;
            }
            mm.SelectIcon((Minimap.PinType)type);
            _popPin.m_type = (Minimap.PinType)type;
            _popPin.m_icon = mm.GetSprite(_popPin.m_type);
            if (_popPin.m_iconElement != null) _popPin.m_iconElement.sprite = _popPin.m_icon;
            mm.m_pinUpdateRequired = true;
            if (_popField != null) _popField.Focus();
        }

        /// <summary>
        /// Commits only while the native side still holds this same pin as its name pin; the
        /// popover closes either way.
        /// </summary>
        static void ConfirmPopover() {
            Minimap mm = Minimap.instance;
            if (mm != null && _popPin != null && mm.m_namePin == _popPin && mm.m_nameInput != null) {
                // The native commit takes the name from its own input field.
                mm.m_nameInput.text = _popField != null ? _popField.Value : "";
                mm.OnPinTextEntered(mm.m_nameInput.text);
            }
            ClosePopover();
        }

        /// <summary>Cancelling discards the new pin, as native does.</summary>
        static void CancelPopover() {
            // Uses the minimap the popover was opened on. The pending pin is removed if still
            // listed, and the native input hidden only while it still holds that pin.
            Minimap mm = _popMap;
            if (mm != null && _popPin != null) {
                if (mm.m_pins != null && mm.m_pins.Contains(_popPin)) mm.RemovePin(_popPin);
                if (mm.m_namePin == _popPin) mm.HidePinTextInput(true);
            }
            ClosePopover();
        }

        /// <summary>The native session is left in a settled state, so nothing of a closed map ever reopens as a popover.</summary>
        static void FinishPopoverSession() {
            // Unlike cancel, passes false to HidePinTextInput and also resets m_wasFocused and
            // m_delayTextInput.
            Minimap mm = _popMap;
            if (mm != null && _popPin != null && mm.m_namePin == _popPin) {
                if (mm.m_pins != null && mm.m_pins.Contains(_popPin)) mm.RemovePin(_popPin);
                mm.HidePinTextInput(false);
                mm.m_wasFocused = false;
                mm.m_delayTextInput = -1f;
            }
            ClosePopover();
        }

        /// <summary>
        /// With nothing open it only clears state; otherwise the popover object is destroyed, a
        /// redraw requested and the panel marked dirty.
        /// </summary>
        static void ClosePopover() {
            if (_popover != null) Object.Destroy(_popover.gameObject);
            _popover = null;
            if (_popPin != null && Minimap.instance != null) Minimap.instance.m_pinUpdateRequired = true; // redraw without the pending pin
            _popPin = null; _popMap = null; _popField = null;
            PopSlots.Clear();
            _dirty = true;
        }

        /// <summary>The popover closes itself once native no longer holds the pin; Enter confirms it.</summary>
        static void TickPopover(Minimap mm) {
            if (_popover == null) return;
            // When native has moved on to another pin or none, an Escape that frame counts as a
            // cancel, which also removes the pin; otherwise the popover just closes.
            if (mm.m_namePin != _popPin) {
                if (ZInput.GetKeyDown(KeyCode.Escape)) CancelPopover(); else ClosePopover();
                return;
            }
            if (ZInput.GetKeyDown(KeyCode.Return) || ZInput.GetKeyDown(KeyCode.KeypadEnter)) ConfirmPopover();
        }

        // --- pins and the map -------------------------------------------------------------------

        static bool AvailablePin(Minimap mm, Minimap.PinData pin) {
            // Availability ignores our filters; RefreshPanel lists and counts available pins so
            // the chips can show counts for kinds that are filtered out.
            return mm != null && pin != null && MapRules.AvailablePin((int)pin.m_type, pin.m_ownerID, mm.m_sharedMapDataFade);
        }

        /// <summary>Whether a pin is available and its kind is on.</summary>
        static bool VisiblePin(Minimap mm, Minimap.PinData pin) {
            return mm != null && pin != null && MapRules.VisiblePin((int)pin.m_type, pin.m_ownerID, mm.m_sharedMapDataFade, Filters);
        }

        /// <summary>Whether the minimap currently shows the pin's marker.</summary>
        static bool NativePinShown(Minimap.PinData pin) {
            return pin?.m_uiElement != null && pin.m_uiElement.gameObject.activeInHierarchy;
        }

        /// <summary>The card keeps a pin that is visible, or an unlisted one the minimap still shows.</summary>
        static bool CardPinVisible(Minimap mm, Minimap.PinData pin) {
            return VisiblePin(mm, pin) || (NativePinShown(pin) && !MapRules.IsListed((int)pin.m_type));
        }

        /// <summary>Pins held by the selection, the popover, the native name input or the tracked course.</summary>
        static bool ProtectedPin(Minimap mm, Minimap.PinData pin) {
            return pin == _selectedPin || pin == _popPin || pin == mm.m_namePin || pin == _course.Destination;
        }

        /// <summary>
        /// Protected pins and transport markers are never hidden here; otherwise MapRules decides
        /// from type, crossed-off state, whether the pin is drawn large or animated, the map mode,
        /// the zoom and the threshold.
        /// </summary>
        static bool HiddenAtZoom(Minimap mm, Minimap.PinData pin) {
            if (ProtectedPin(mm, pin) || TransportMarkers.IsMarker(pin)) return false;
            return MapRules.HidePinAtZoom((int)pin.m_type, pin.m_checked, pin.m_doubleSize || pin.m_animate || pin.m_worldSize > 0f,
                mm.m_mode == Minimap.MapMode.Large, mm.LargeZoom, _hideZoom != null ? _hideZoom.Value : 0.15f);
        }

        /// <summary>
        /// Asks the minimap for a pin update and the panel for a rebuild; the UpdatePins postfix
        /// then reapplies visibility.
        /// </summary>
        public static void RefreshPins() {
            Minimap mm = Minimap.instance;
            if (mm != null) mm.m_pinUpdateRequired = true;
            _dirty = true;
        }

        /// <summary>
        /// Clears our caches and reapplies visibility with restyled false, which ignores folding,
        /// zoom hiding and highlight, so each marker and name shows by availability alone.
        /// </summary>
        static void ResetPinVisibility() {
            FoldedPins.Clear();
            PinsByName.Clear();
            PinNameObjects.Clear();
            PinNames.Clear();
            OverlappingPinNames.Clear();
            _highlightPin = null;
            _highlightRow = null;
            Minimap mm = Minimap.instance;
            if (mm == null || mm.m_pins == null) return;
            foreach (Minimap.PinData pin in mm.m_pins) ApplyPinVisibility(mm, pin, false);
            mm.m_pinUpdateRequired = true;
        }

        static void SetVisible(GameObject go, bool visible) {
            if (go != null && go.activeSelf != visible) go.SetActive(visible);
        }

        /// <summary>Re-asserts our visibility over everything native just decided.</summary>
        static void UpdatePinVisibility(Minimap mm) {
            PinsByName.Clear();
            foreach (Minimap.PinData pin in mm.m_pins) {
                ApplyPinVisibility(mm, pin, true);
                GameObject name = pin.m_NamePinData != null ? pin.m_NamePinData.PinNameGameObject : null;
                if (name != null) PinsByName[name] = pin;
            }
            HideOverlappingPinNames(mm);
        }

        /// <summary>Measures every shown pin name on screen and hides those that overlap.</summary>
        static void HideOverlappingPinNames(Minimap mm) {
            PinNameObjects.Clear();
            PinNames.Clear();
            OverlappingPinNames.Clear();
            // Nothing is culled on the small map or with pin names off; the caches stay empty.
            if (mm.m_mode != Minimap.MapMode.Large || (_pinNames != null && !_pinNames.Value)) return;
            Player player = Player.m_localPlayer;
            Vector3 playerPos = player != null ? player.transform.position : Vector3.zero;
            foreach (Minimap.PinData pin in mm.m_pins) {
                Minimap.PinNameData data = pin.m_NamePinData;
                GameObject name = data != null ? data.PinNameGameObject : null;
                TMP_Text text = data != null ? data.PinNameText : null;
                if (name == null || !name.activeInHierarchy || text == null || !text.enabled) continue;
                RectTransform textRt = text.rectTransform;
                Rect rect = textRt.rect;
                float halfWidth = text.preferredWidth * 0.5f;
                // Half extents use the text's preferred width and the larger of rect and preferred
                // height, so text wider than its rect is measured in full.
                float halfHeight = Mathf.Max(rect.height, text.preferredHeight) * 0.5f;
                if (halfWidth <= 0f || halfHeight <= 0f) continue;
                Canvas canvas = text.canvas;
                // Overlay canvases convert with a null camera; other canvases use their world
                // camera.
                Camera camera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
                var item = new MapRules.PinName {
                    Index = PinNameObjects.Count, Left = float.PositiveInfinity, Bottom = float.PositiveInfinity,
                    Right = float.NegativeInfinity, Top = float.NegativeInfinity,
                    Protected = ProtectedPin(mm, pin) || pin == _highlightPin, Own = pin.m_ownerID == 0,
                    DistanceSquared = (pin.m_pos.x - playerPos.x) * (pin.m_pos.x - playerPos.x) + (pin.m_pos.z - playerPos.z) * (pin.m_pos.z - playerPos.z)
                };
                // The two low bits of i pick the corner: bit 0 left or right, bit 1 bottom or top;
                // the four screen points give the bounding box.
                for (int i = 0; i < 4; i++) {
                    Vector3 local = new Vector3(rect.center.x + ((i & 1) == 0 ? -halfWidth : halfWidth), rect.center.y + ((i & 2) == 0 ? -halfHeight : halfHeight), 0f);
                    Vector2 point = RectTransformUtility.WorldToScreenPoint(camera, textRt.TransformPoint(local));
                    item.Left = Mathf.Min(item.Left, point.x);
                    item.Bottom = Mathf.Min(item.Bottom, point.y);
                    item.Right = Mathf.Max(item.Right, point.x);
                    item.Top = Mathf.Max(item.Top, point.y);
                }
                PinNameObjects.Add(name);
                PinNames.Add(item);
            }
            MapRules.CullPinNames(PinNames);
            foreach (MapRules.PinName item in PinNames) {
                if (!item.Hidden) continue;
                // Index points back into PinNameObjects, which was filled in the same order as
                // PinNames.
                GameObject name = PinNameObjects[item.Index];
                OverlappingPinNames.Add(name);
                SetVisible(name, false);
            }
        }

        /// <summary>
        /// A marker shows when its type is visible, the shared pin is not faded out and its point
        /// lies inside the current map image, unless HidePin hides it; a highlighted pin is never
        /// hidden as folded. Highlighted markers scale to 1.5 and draw last.
        /// </summary>
        static void ApplyPinVisibility(Minimap mm, Minimap.PinData pin, bool restyled) {
            if (pin == null || pin.m_uiElement == null) return;
            bool large = mm.m_mode == Minimap.MapMode.Large;
            int type = (int)pin.m_type;
            bool available = type >= 0 && type < mm.m_visibleIconTypes.Length && mm.m_visibleIconTypes[type]
                && MapRules.SharedPinVisible(pin.m_ownerID, mm.m_sharedMapDataFade)
                && mm.IsPointVisible(pin.m_pos, large ? mm.m_mapImageLarge : mm.m_mapImageSmall);
            // With restyled false all four flags are false, so availability alone decides.
            bool hiddenAtZoom = restyled && HiddenAtZoom(mm, pin);
            bool folded = restyled && FoldedPins.Contains(pin);
            bool highlighted = restyled && pin == _highlightPin;
            bool protectedPin = restyled && ProtectedPin(mm, pin);
            bool show = available && !MapRules.HidePin(hiddenAtZoom, folded && !highlighted, protectedPin);

            SetVisible(pin.m_uiElement.gameObject, show);
            Vector3 wanted = highlighted && show ? Vector3.one * 1.5f : Vector3.one;
            if (pin.m_uiElement.localScale != wanted) pin.m_uiElement.localScale = wanted;
            GameObject name = pin.m_NamePinData != null ? pin.m_NamePinData.PinNameGameObject : null;
            bool wantName = available && large && !string.IsNullOrEmpty(pin.m_name)
                && MapRules.PinNameVisible(mm.LargeZoom < mm.m_showNamesZoom, hiddenAtZoom, folded, protectedPin, highlighted);
            SetVisible(name, wantName);
            if (highlighted && show) pin.m_uiElement.SetAsLastSibling();
        }

        /// <summary>Native shows a name when its activation coroutine ends; our visibility is re-applied right after.</summary>
        static void AfterPinNameActivation(Minimap mm, GameObject name) {
            // Acts only for names recorded by the last UpdatePinVisibility; a name culled for
            // overlap is hidden again unless its pin is protected or highlighted.
            if (!Enabled || mm == null || name == null || mm.m_mode != Minimap.MapMode.Large || !PinsByName.TryGetValue(name, out Minimap.PinData pin)) return;
            ApplyPinVisibility(mm, pin, true);
            if (OverlappingPinNames.Contains(name) && !ProtectedPin(mm, pin) && pin != _highlightPin) SetVisible(name, false);
        }

        /// <summary>
        /// Steps the native coroutine and disposes it even when the outer coroutine is stopped
        /// early; visibility is reapplied only after a full run.
        /// </summary>
        static IEnumerator KeepPinNameVisibility(IEnumerator activation, Minimap mm, GameObject name) {
            try {
                while (activation.MoveNext()) yield return activation.Current;
            } finally {
                (activation as IDisposable)?.Dispose();
            }
            AfterPinNameActivation(mm, name);
        }

        /// <summary>Pin names may be localization keys, so the panel shows them translated.</summary>
        static string LocalizePinName(string name) {
            // Empty names give an empty string; without a localization instance the raw name is
            // returned.
            if (string.IsNullOrEmpty(name)) return "";
            if (Localization.instance == null) return name;
            return Localization.instance.Localize(name);
        }

        /// <summary>
        /// Returns the origin when there is no local player.
        /// </summary>
        static Vector3 PlayerPosition() {
            Player player = Player.m_localPlayer;
            return player != null ? player.transform.position : Vector3.zero;
        }

        /// <summary>
        /// Distance in the x-z plane with height ignored: (0,50,0) to (3,0,4) is 5.
        /// </summary>
        static float FlatDistance(Vector3 a, Vector3 b) => Vector2.Distance(new Vector2(a.x, a.z), new Vector2(b.x, b.z));

        static void SetText(TMP_Text t, string value) { if (t != null && t.text != value) t.text = value; }

        /// <summary>
        /// The structural refresh: collects available pins with their localized names and
        /// distances, updates chip counts and flow, the search placeholder, and binds list rows
        /// from a pool. Entry Index points into ListPins, which is how a row finds its pin.
        /// </summary>
        static void RefreshPanel(Minimap mm) {
            if (_panel == null || mm.m_pins == null) return;
            Vector3 player = PlayerPosition();
            ListPins.Clear(); Entries.Clear(); Types.Clear();
            for (int i = 0; i < mm.m_pins.Count; i++) {
                Minimap.PinData pin = mm.m_pins[i];
                if (!AvailablePin(mm, pin)) continue;
                Types.Add((int)pin.m_type);
                Entries.Add(new MapRules.PinEntry { Index = ListPins.Count, Type = (int)pin.m_type, Name = LocalizePinName(pin.m_name), Distance = FlatDistance(player, pin.m_pos), CrossedOff = pin.m_checked });
                ListPins.Add(pin);
            }

            MapRules.FilterState state = CurrentState();
            int[] counts = MapRules.Counts(Types);
            foreach (ChipUI chip in Chips) {
                bool on = state.IsEnabled(chip.Filter);
                chip.Chip.SetCount(counts[(int)chip.Filter]);
                chip.Chip.On = on;
                chip.Glyph.color = on ? Theme.Text : Theme.TextDim;
            }
            FlowChips(counts);
            _showSection.SetMeta(MapRules.ShowMeta(state));
            string searchPlaceholder = MapRules.SearchPlaceholder(MapRules.Total(counts));
            if (_search.Placeholder != searchPlaceholder) _search.Placeholder = searchPlaceholder;

            // At most 200 rows are built; the search hit count uses the same cap.
            List<MapRules.PinEntry> rows = MapRules.BuildList(Entries, state, _query, 200);
            for (int slot = 0; slot < rows.Count; slot++) {
                // Rows are added when the list grows past the pool; surplus rows are hidden below
                // rather than destroyed.
                if (slot >= Rows.Count) Rows.Add(NewRow(_list));
                BindRow(Rows[slot], ListPins[rows[slot].Index], rows[slot]);
            }
            for (int slot = rows.Count; slot < Rows.Count; slot++) {
                if (Rows[slot].Row.gameObject.activeSelf) Rows[slot].Row.gameObject.SetActive(false);
            }
            // Recount runs only when the row count changes.
            if (rows.Count != _listCount) { _listCount = rows.Count; _search.Recount(); }

            RefreshClock();
        }

        /// <summary>
        /// The cheap path of a refresh: updates the day and time text and mirrors the native shared
        /// panel's visibility onto its row.
        /// </summary>
        static void RefreshClock() {
            if (_clock != null && EnvMan.instance != null) SetText(_clock, MapRules.FormatDayTime(EnvMan.instance.GetDay(), EnvMan.instance.GetDayFraction()));
            if (_sharedRow != null && _sharedPanel != null && _sharedRow.activeSelf != _sharedPanel.activeSelf) _sharedRow.SetActive(_sharedPanel.activeSelf);
        }

        /// <summary>A cheap 64-bit hash of everything the panel reads; an unchanged value means the clock path is enough.</summary>
        static long PanelSignature(Minimap mm) {
            // Each value is folded in by xor then multiply with wraparound. Pins and names enter
            // by object identity, not content, and the count goes in before the loop, so skipped
            // null entries still change the result. Player movement changes it too, refreshing
            // distances.
            Vector3 player = PlayerPosition();
            long h = unchecked((long)14695981039346656037);
            h = unchecked((h ^ player.x.GetHashCode()) * 1099511628211);
            h = unchecked((h ^ player.z.GetHashCode()) * 1099511628211);
            h = unchecked((h ^ mm.m_sharedMapDataFade.GetHashCode()) * 1099511628211);
            h = unchecked((h ^ (_selectedPin == null ? 0 : RuntimeHelpers.GetHashCode(_selectedPin))) * 1099511628211);
            if (mm.m_pins == null) return h;
            h = unchecked((h ^ mm.m_pins.Count) * 1099511628211);
            for (int i = 0; i < mm.m_pins.Count; i++) {
                Minimap.PinData pin = mm.m_pins[i];
                if (pin == null) continue;
                h = unchecked((h ^ RuntimeHelpers.GetHashCode(pin)) * 1099511628211);
                h = unchecked((h ^ (pin.m_name == null ? 0 : RuntimeHelpers.GetHashCode(pin.m_name))) * 1099511628211);
                h = unchecked((h ^ (int)pin.m_type) * 1099511628211);
                h = unchecked((h ^ (pin.m_checked ? 1 : 2)) * 1099511628211);
                h = unchecked((h ^ pin.m_ownerID.GetHashCode()) * 1099511628211);
                h = unchecked((h ^ pin.m_pos.x.GetHashCode()) * 1099511628211);
                h = unchecked((h ^ pin.m_pos.z.GetHashCode()) * 1099511628211);
            }
            return h;
        }

        /// <summary>
        /// The click reads ui.Pin when it happens, so a row rebound to another pin centres on and
        /// selects that pin.
        /// </summary>
        static RowUI NewRow(KitList list) {
            RowUI ui = new RowUI { Row = list.AddRow("") };
            ui.Glyph = Glyph(ui.Row.Lead, "pin", RowGlyph, Theme.TextDim);
            ui.Row.OnClick = () => { if (ui.Pin == null) return; CentreOn(ui.Pin); SelectPin(ui.Pin); };
            return ui;
        }

        /// <summary>
        /// Each property is written only when it differs; crossed-off pins show faint with a faint
        /// glyph, and the row is marked selected when it names the selected pin.
        /// </summary>
        static void BindRow(RowUI ui, Minimap.PinData pin, MapRules.PinEntry entry) {
            ui.Pin = pin;
            if (!ui.Row.gameObject.activeSelf) ui.Row.gameObject.SetActive(true);
            string label = MapRules.RowLabel(entry.Name, entry.Type, entry.CrossedOff);
            if (ui.Row.Label != label) ui.Row.Label = label;
            string meta = MapRules.FormatDistance(entry.Distance);
            if (ui.Row.Meta != meta) ui.Row.Meta = meta;
            if (ui.Row.Faint != entry.CrossedOff) ui.Row.Faint = entry.CrossedOff;
            bool selected = pin == _selectedPin;
            if (ui.Row.Selected != selected) ui.Row.Selected = selected;
            ui.Glyph.sprite = Glyphs.Get(MapRules.Glyph(MapRules.ToFilter(entry.Type)));
            ui.Glyph.color = entry.CrossedOff ? Theme.Faint : Theme.TextDim;
        }

        /// <summary>Wraps chips greedily at the panel's own width; the signature skips every layout pass
        /// until a label or count actually changes.</summary>
        static void FlowChips(int[] counts) {
            if (_chipHost == null) return;
            List<string> labels = new List<string>();
            List<string> numbers = new List<string>();
            // Counts are formatted the way the chip shows them, so the signature and the measured
            // widths use the same text.
            foreach (ChipUI chip in Chips) { labels.Add(chip.Chip.Label); numbers.Add(ChipMath.Count(counts[(int)chip.Filter])); }
            string signature = MapPanelRules.ChipSignature(labels, numbers);
            if (signature == _chipSignature) return;
            _chipSignature = signature;

            List<float> widths = new List<float>();
            for (int i = 0; i < Chips.Count; i++) widths.Add(ChipWidth(Chips[i].Chip, numbers[i]));
            // WrapRows returns a row index per chip; with widths 100, 120 and 90, a 260 row width
            // and a gap of 6, the first two fit at 226 and the third starts row 1.
            int[] row = MapRules.WrapRows(widths, MapPanelRules.ChipRowWidth, ChipGap);
            int used = 0;
            for (int i = 0; i < Chips.Count; i++) {
                // Row hosts are created on demand and kept; hosts past the last used row are
                // hidden rather than destroyed.
                while (ChipRows.Count <= row[i]) {
                    RectTransform host = Child("Row", _chipHost);
                    RowLayout(host.gameObject, ChipGap);
                    NoMinWidth(host.gameObject);
                    ChipRows.Add(host);
                }
                Chips[i].Chip.transform.SetParent(ChipRows[row[i]], false);
                // Each chip moves to the end of its row, so chips keep their AllFilters order
                // within each row.
                Chips[i].Chip.transform.SetSiblingIndex(ChipRows[row[i]].childCount - 1);
                used = Math.Max(used, row[i] + 1);
            }
            for (int r = 0; r < ChipRows.Count; r++) ChipRows[r].gameObject.SetActive(r < used);
        }

        /// <summary>Glyph plus one measurement per text, in the same ceilings the chip applies.</summary>
        static float ChipWidth(KitChip chip, string count) {
            Transform labelT = chip.transform.Find("Label");
            Transform countT = chip.transform.Find("Count");
            TextMeshProUGUI label = labelT != null ? labelT.GetComponent<TextMeshProUGUI>() : null;
            TextMeshProUGUI number = countT != null ? countT.GetComponent<TextMeshProUGUI>() : null;
            float labelWidth = label != null ? Mathf.Ceil(label.GetPreferredValues(label.text).x) : 0f;
            // An empty count adds no width.
            float countWidth = number != null && count.Length > 0 ? Mathf.Ceil(number.GetPreferredValues(count).x) : 0f;
            return MapPanelRules.ChipWidth(ChipGlyph, labelWidth, countWidth);
        }

        static void NoMinWidth(GameObject go) {
            (go.GetComponent<LayoutElement>() ?? go.AddComponent<LayoutElement>()).minWidth = 0f;
        }

        /// <summary>
        /// Uses the cursor's world position while the pointer is over the map image, otherwise the
        /// player's, then writes the biome, coordinates and scale bar. Coordinates rewrite only
        /// when rounded x or z changes.
        /// </summary>
        static void UpdateChrome(Minimap mm) {
            if (mm.m_mapImageLarge == null) return;
            RawImage map = mm.m_mapImageLarge;
            Vector3 cursor = RectTransformUtility.RectangleContainsScreenPoint(map.rectTransform, ZInput.pointerPosition)
                ? ScreenToWorld(mm, ZInput.pointerPosition) : PlayerPosition();

            // Blank and hidden together until there is a name to show.
            string biome = mm.m_biomeNameLarge != null ? mm.m_biomeNameLarge.text : "";
            SetText(_cursorBiome, biome ?? "");
            if (_cursorBiome != null && _cursorBiome.gameObject.activeSelf == string.IsNullOrEmpty(biome)) {
                _cursorBiome.gameObject.SetActive(!string.IsNullOrEmpty(biome));
            }

            int x = (int)Math.Round(cursor.x), z = (int)Math.Round(cursor.z);
            if (x != _cursorX || z != _cursorZ) { _cursorX = x; _cursorZ = z; SetText(_cursorPos, MapRules.FormatCursor(cursor.x, cursor.z)); }

            float rectWidth = map.rectTransform.rect.width;
            if (rectWidth > 0f && _scaleText != null) {
                // World units per screen pixel: visible texture fraction times texture size times
                // world units per texel, over the rect width. Uv width 0.1, size 256, pixel size 2
                // and width 512 give 0.1; if ScaleMeters returns 5, the line is 50 wide.
                float worldUnitsPerPixel = map.uvRect.width * mm.m_textureSize * mm.m_pixelSize / rectWidth;
                float meters = MapRules.ScaleMeters(worldUnitsPerPixel, ScaleMax);
                if (meters != _scaleMeters) { _scaleMeters = meters; SetText(_scaleText, MapRules.FormatScale(meters)); }
                float lineWidth = worldUnitsPerPixel > 0f ? meters / worldUnitsPerPixel : 0f;
                if (!Mathf.Approximately(_scaleLine.preferredWidth, lineWidth)) _scaleLine.minWidth = _scaleLine.preferredWidth = lineWidth;
            }
        }

        /// <summary>Maps a screen point on the large map image to a world position.</summary>
        static Vector3 ScreenToWorld(Minimap mm, Vector3 mousePos) {
            Vector2 screen = mousePos;
            RectTransform rt = mm.m_mapImageLarge.transform as RectTransform;
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, screen, null, out Vector2 local)) {
                Vector2 normalized = Rect.PointToNormalized(rt.rect, local);
                Rect uv = mm.m_mapImageLarge.uvRect;
                float u = uv.xMin + normalized.x * uv.width, v = uv.yMin + normalized.y * uv.height;
                // The texture centre is the world origin: with size 256 and pixel size 2, u = 0.75
                // gives (192 - 128) * 2 = 128. y is always 0, and a failed conversion returns the
                // origin.
                int size = mm.m_textureSize, center = size / 2;
                float x = (u * size - center) * mm.m_pixelSize, z = (v * size - center) * mm.m_pixelSize;
                return new Vector3(x, 0f, z);
            }
            return Vector3.zero;
        }

        /// <summary>
        /// Runs after each native pin update. Gathers visible markers not hidden at this zoom,
        /// builds clusters, marks members as folded and places one pooled badge per cluster. The
        /// hovered cluster is found again through its anchor pin, since clusters are rebuilt each
        /// time.
        /// </summary>
        static void UpdateClustersAndBadges(Minimap mm) {
            if (mm.m_pins == null || _badges == null) return;
            VisiblePins.Clear();
            ClusterInput.Clear();
            for (int i = 0; i < mm.m_pins.Count; i++) {
                Minimap.PinData pin = mm.m_pins[i];
                if (!VisiblePin(mm, pin) || pin.m_uiElement == null || HiddenAtZoom(mm, pin)) continue;
                Vector2 position = pin.m_uiElement.anchoredPosition;
                VisiblePins.Add(pin);
                // Icon identity is the sprite's instance ID, or int.MinValue without one, so the
                // cluster code can compare members' icons.
                ClusterInput.Add(new PinClusters.Pin(position.x, position.y, (int)pin.m_type, pin.m_worldSize, ProtectedPin(mm, pin),
                    pin.m_icon != null ? pin.m_icon.GetInstanceID() : int.MinValue));
            }

            List<PinClusters.Cluster> clusters = MapPins.Build(ClusterInput, mm.LargeZoom, mm.m_pinSizeLarge, mm.m_minZoom, Clusters);
            FoldedPins.Clear();
            _hoveredCluster = null;
            for (int i = 0; i < clusters.Count; i++) {
                PinClusters.Cluster cluster = clusters[i];
                Sprite sharedIcon = null;
                foreach (int member in cluster.Members) {
                    Minimap.PinData pin = VisiblePins[member];
                    FoldedPins.Add(pin);
                    // The badge shows an icon only when a member's icon matches the cluster's
                    // icon.
                    if (ClusterInput[member].Icon == cluster.Icon) sharedIcon = pin.m_icon;
                    if (pin == _clusterAnchor) _hoveredCluster = cluster;
                }
                // The pool grows by one badge exactly when i reaches its size, so BadgePool and
                // BadgeHovers stay index-aligned.
                if (i == BadgePool.Count) { GameObject pooled = CreateBadge(_badges.transform); BadgePool.Add(pooled); BadgeHovers.Add(pooled.GetComponent<ClusterBadgeHover>()); }
                GameObject badge = BadgePool[i];
                ClusterBadgeHover hover = BadgeHovers[i];
                hover.Cluster = cluster;
                hover.Icon.sprite = sharedIcon;
                hover.Icon.enabled = sharedIcon != null;
                SetText(hover.CountText, cluster.Count.ToString());
                // The count tag widens with digits: 7 gets 22, 42 gets 30, 150 gets 40.
                hover.CountTag.sizeDelta = new Vector2(cluster.Count < 10 ? 22f : cluster.Count < 100 ? 30f : 40f, 20f);
                RectTransform anchor = VisiblePins[cluster.Members[0]].m_uiElement;
                // The cluster point is in marker anchored space; its offset from the first member
                // is turned into world space through that marker's parent and added to the
                // marker's world position.
                badge.transform.position = anchor.position + anchor.parent.TransformVector(
                    new Vector3(cluster.X - anchor.anchoredPosition.x, cluster.Y - anchor.anchoredPosition.y, 0f));
                SetVisible(badge, true);
                if (_hoveredCluster == cluster) _hoverAt = badge.transform.position;
            }
            for (int i = clusters.Count; i < BadgePool.Count; i++) SetVisible(BadgePool[i], false);
            // With no hovered cluster left the card closes; otherwise a highlight on a pin that is
            // no longer folded is dropped.
            if (_hoveredCluster == null) { CloseClusterCard(); return; }
            if (_highlightPin != null && !FoldedPins.Contains(_highlightPin)) SetHighlight(null);
        }

        /// <summary>
        /// A round backing that catches clicks, an accent ring, the icon inset 8 on each side and a
        /// count tag at the bottom-right corner; a click opens the card pinned at the badge.
        /// </summary>
        static GameObject CreateBadge(Transform parent) {
            RectTransform rt = Child("CyriBex.ClusterBadge", parent);
            rt.sizeDelta = new Vector2(BadgeSize, BadgeSize);
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
            Image back = rt.gameObject.AddComponent<Image>();
            back.sprite = Shapes.Fill(64f);
            back.color = Theme.PanelSolid;
            back.raycastTarget = true;
            Image ring = Child("Ring", rt).gameObject.AddComponent<Image>();
            Stretch(ring.rectTransform, 0f, 0f, 0f, 0f);
            ring.sprite = Shapes.Ring(64f, 4f);
            ring.color = Theme.Accent;
            ring.raycastTarget = false;
            Image icon = Child("Icon", rt).gameObject.AddComponent<Image>();
            Stretch(icon.rectTransform, 8f, 8f, 8f, 8f);
            icon.preserveAspect = true;
            icon.raycastTarget = false;
            RectTransform tagRt = Child("CountTag", rt);
            tagRt.anchorMin = tagRt.anchorMax = new Vector2(1f, 0f);
            tagRt.pivot = new Vector2(0.5f, 0.5f);
            tagRt.anchoredPosition = new Vector2(-2f, 2f);
            tagRt.sizeDelta = new Vector2(22f, 20f);
            HudParts.Box(tagRt, Theme.PanelSolid, Theme.Border, 6f, 1f);
            TextMeshProUGUI count = Label(tagRt, "Count", "", 12f, Theme.Text);
            Theme.NormalizeText(count);
            count.alignment = TextAlignmentOptions.Center;
            Stretch(count.rectTransform, 0f, 0f, 0f, 0f);
            Button button = rt.gameObject.AddComponent<Button>();
            button.targetGraphic = back;
            button.transition = Selectable.Transition.None;
            ClusterBadgeHover hover = rt.gameObject.AddComponent<ClusterBadgeHover>();
            hover.CountText = count;
            hover.CountTag = tagRt;
            hover.Icon = icon;
            // hover.Cluster is read at click time, so a reused badge opens whichever cluster it
            // currently shows.
            button.onClick.AddListener(() => OpenClusterCard(hover.Cluster, rt.position, true));
            return rt.gameObject;
        }

        /// <summary>
        /// Single pins never open a card. The first member is kept as anchor so the next rebuild
        /// can find the same cluster; a pinned card ignores hover exits.
        /// </summary>
        static void OpenClusterCard(PinClusters.Cluster cluster, Vector3 at, bool pinned) {
            if (cluster == null || cluster.Count < 2) return;
            _hoveredCluster = cluster;
            _clusterAnchor = VisiblePins[cluster.Members[0]];
            _clusterPinned = pinned;
            _hoverAt = at;
            _hoverExitAt = 0f;
            UpdateClusterCard();
        }

        /// <summary>The one on-map highlight, shared by a pin and the row that names it.</summary>
        static void SetHighlight(Minimap.PinData pin) {
            // A change requests a pin update so ApplyPinVisibility rescales and reorders the
            // markers.
            if (_highlightPin == pin) return;
            _highlightPin = pin;
            RefreshPins();
        }

        static void CloseClusterCard() {
            _hoveredCluster = null;
            _clusterAnchor = null;
            _clusterPinned = false;
            _hoverExitAt = 0f;
            _highlightRow = null;
            SetHighlight(null);
            if (_clusterCard != null) SetVisible(_clusterCard.gameObject, false);
        }

        /// <summary>
        /// Centres on the pin and sets LargeZoom to m_minZoom, the lowest the zoom buttons allow,
        /// then selects it.
        /// </summary>
        static void SelectClusterMember(Minimap.PinData pin) {
            Minimap mm = Minimap.instance;
            if (mm == null || !VisiblePin(mm, pin)) return;
            CloseClusterCard();
            CentreOn(pin);
            mm.LargeZoom = mm.m_minZoom;
            SelectPin(pin);
        }

        /// <summary>
        /// Returns shared lists reused on every call; out-of-range member indices are skipped and
        /// the rest are ordered with their distances by MapRules.OrderMembersInPlace.
        /// </summary>
        static List<int> OrderedMembers(PinClusters.Cluster cluster) {
            List<int> indices = OrderedClusterMembers;
            List<float> distances = ClusterMemberDistances;
            indices.Clear();
            distances.Clear();
            if (cluster == null || cluster.Members == null) return indices;
            Vector3 player = PlayerPosition();
            foreach (int member in cluster.Members) {
                if (member < 0 || member >= VisiblePins.Count) continue;
                indices.Add(member);
                distances.Add(FlatDistance(player, VisiblePins[member].m_pos));
            }
            MapRules.OrderMembersInPlace(indices, distances);
            return indices;
        }

        /// <summary>
        /// Shows the card for crowded clusters with no popover open. A rebind happens only when
        /// something it shows changed; then the list is sized for up to six rows and the card
        /// placed beside the hover point.
        /// </summary>
        static void UpdateClusterCard() {
            if (_clusterCard == null) return;
            List<int> ordered = OrderedMembers(_hoveredCluster);
            bool show = MapRules.IsCrowded(ordered.Count) && _popover == null; // never on top of the pin popover
            if (_clusterCard.gameObject.activeSelf != show) _clusterCard.gameObject.SetActive(show);
            if (!show) { _shownCluster = null; return; }

            Vector3 player = PlayerPosition();
            int state = 17;
            // Folds in each member's name and pin identity, type and crossed-off state, in order.
            foreach (int member in ordered) { Minimap.PinData pin = VisiblePins[member]; state = state * 31 + (pin.m_name == null ? 0 : RuntimeHelpers.GetHashCode(pin.m_name)) + RuntimeHelpers.GetHashCode(pin) + (int)pin.m_type + (pin.m_checked ? 1 : 0); }
            // No re-bind while every visible input of the card reads the same, so an idle crowded cluster builds once.
            if (!_dirty && _hoveredCluster == _shownCluster && ordered.Count == _shownCount && state == _shownState && _selectedPin == _shownSelected && player == _shownPlayer && _hoverAt == _shownAt) return;
            _shownState = state; _shownCluster = _hoveredCluster; _shownCount = ordered.Count; _shownSelected = _selectedPin; _shownPlayer = player; _shownAt = _hoverAt;
            _clusterTitle.Label = MapRules.ClusterTitle(ordered.Count);

            for (int slot = 0; slot < ordered.Count; slot++) {
                if (slot >= ClusterRows.Count) {
                    RowUI ui = new RowUI { Row = _clusterList.AddRow("") };
                    ui.Glyph = Glyph(ui.Row.Lead, "pin", RowGlyph, Theme.TextDim);
                    ui.Row.OnClick = () => { if (ui.Pin != null) SelectClusterMember(ui.Pin); };
                    ui.Row.gameObject.AddComponent<ClusterRowHover>().Row = ui;
                    ClusterRows.Add(ui);
                }
                Minimap.PinData pin = VisiblePins[ordered[slot]];
                BindRow(ClusterRows[slot], pin, new MapRules.PinEntry { Index = slot, Type = (int)pin.m_type, Name = LocalizePinName(pin.m_name), Distance = FlatDistance(player, pin.m_pos), CrossedOff = pin.m_checked });
                // A hovered row's pin is highlighted again after a rebind, since that row may now
                // name another pin.
                if (_highlightRow == ClusterRows[slot]) SetHighlight(pin);
            }
            for (int slot = ordered.Count; slot < ClusterRows.Count; slot++) {
                if (ClusterRows[slot].Row.gameObject.activeSelf) ClusterRows[slot].Row.gameObject.SetActive(false);
            }
            int visibleRows = Math.Min(ordered.Count, ClusterRowsShown);
            // Rows are 32 high with 2 between: 4 members give 134, and 8 members are capped at 6
            // rows, giving 202.
            float listHeight = visibleRows * 32f + (visibleRows - 1) * 2f;
            LayoutElement listSize = _clusterList.GetComponent<LayoutElement>();
            if (listSize != null && !Mathf.Approximately(listSize.preferredHeight, listHeight)) listSize.minHeight = listSize.preferredHeight = listHeight;

            RectTransform cardRt = (RectTransform)_clusterCard.transform;
            // Layout is forced so PlaceCard sees the card's final size.
            LayoutRebuilder.ForceRebuildLayoutImmediate(cardRt);
            PlaceCard(cardRt, ((RectTransform)_overlay.transform).InverseTransformPoint(_hoverAt));
        }

        /// <summary>
        /// Copies the map image's anchors, pivot, rotation and scale onto the frame and expands its
        /// offsets through MapFrameRules, writing only when a cached value differs or the cache was
        /// invalidated. The frame shows only on the large map with the image active.
        /// </summary>
        static void UpdateMapFrame(Minimap mm) {
            if (_mapFrame == null || mm.m_mapImageLarge == null) return;
            RectTransform map = mm.m_mapImageLarge.rectTransform;
            MapFrameRules.Expand(map.offsetMin.x, map.offsetMin.y, map.offsetMax.x, map.offsetMax.y,
                out float left, out float bottom, out float right, out float top);
            Vector2 offsetMin = new Vector2(left, bottom);
            Vector2 offsetMax = new Vector2(right, top);
            Vector3 scale = map.localScale;
            if (!_frameLayoutValid || _frameAnchorMin != map.anchorMin || _frameAnchorMax != map.anchorMax || _framePivot != map.pivot || _frameRotation != map.localRotation
                || _frameScale != scale || _frameOffsetMin != offsetMin || _frameOffsetMax != offsetMax) {
                _mapFrame.anchorMin = _frameAnchorMin = map.anchorMin;
                _mapFrame.anchorMax = _frameAnchorMax = map.anchorMax;
                _mapFrame.pivot = _framePivot = map.pivot;
                _mapFrame.localRotation = _frameRotation = map.localRotation;
                _mapFrame.localScale = _frameScale = scale;
                _mapFrame.offsetMin = _frameOffsetMin = offsetMin;
                _mapFrame.offsetMax = _frameOffsetMax = offsetMax;
                _frameLayoutValid = true;
            }
            bool show = mm.m_mode == Minimap.MapMode.Large && map.gameObject.activeInHierarchy;
            if (_mapFrame.gameObject.activeSelf != show) _mapFrame.gameObject.SetActive(show);
        }

        /// <summary>
        /// Per-frame work while the large map is open and the overlay active, in order: frame and
        /// health panel, the portal picker swap, gamepad pickers, edit keys, popover, chrome, hover
        /// close, pin card, then the throttled panel refresh and search focus.
        /// </summary>
        static void Tick(Minimap mm) {
            if (_overlay == null || !_active || mm.m_mode != Minimap.MapMode.Large) return;

            UpdateMapFrame(mm);
            UpdateMapHealth(true);
            // The side panel hides while the portal picker is shown and returns when it goes.
            if (_panel != null && _panel.gameObject.activeSelf == PortalPicker.Shown) _panel.gameObject.SetActive(!PortalPicker.Shown);
            ShowPickers(ZInput.IsGamepadActive());

            // Escape cancels and Enter saves an in-card edit.
            if (_editing && ZInput.GetKeyDown(KeyCode.Escape)) CancelEdit();
            else if (_editing && (ZInput.GetKeyDown(KeyCode.Return) || ZInput.GetKeyDown(KeyCode.KeypadEnter))) SaveEdit();

            TickPopover(mm);
            UpdateChrome(mm);
            // A hover-opened cluster card closes once the exit delay has passed; pinned cards
            // stay.
            if (!_clusterPinned && _hoverExitAt > 0f && Time.unscaledTime >= _hoverExitAt) CloseClusterCard();
            UpdatePinCard(mm);

            // A refresh runs when dirty or every 0.25 s; it is structural when dirty, on the first
            // draw or when the signature changed, and otherwise only the clock updates.
            if (_dirty || Time.unscaledTime >= _refreshAt) {
                long signature = PanelSignature(mm);
                bool structural = _dirty || !_panelDrawn || signature != _panelSignature;
                _dirty = false;
                _refreshAt = Time.unscaledTime + RefreshEvery;
                _panelSignature = signature;
                _panelDrawn = true;
                if (structural) RefreshPanel(mm); else RefreshClock();
            }

            bool focused = _searchInput != null && _searchInput.isFocused;
            if (focused && ZInput.GetKeyDown(KeyCode.Escape) && EventSystem.current != null) { // the search owns Esc only while it has the text
                EventSystem.current.SetSelectedGameObject(null);
                focused = false;
            }
            // Typing reads this value, so the search focus is remembered from one Tick to the
            // next.
            _searchWasFocused = focused;
        }

        /// <summary>
        /// MapRules.Typing combines whether the overlay is active and showing, whether an editor is
        /// open, and whether the search has or just had focus.
        /// </summary>
        static bool Typing => MapRules.Typing(_active, _overlay != null && _overlay.activeInHierarchy, _popover != null || _editing, _searchInput != null && _searchInput.isFocused, _searchWasFocused);

        static bool PointerOverPanels() => Over(_panel) || Over(_clusterCard) || Over(_pinCard) || Over(_popover) || PortalPicker.PointerOver;

        /// <summary>
        /// Returns zero over the portal picker; otherwise MapRules.ScrollWheel decides from the
        /// wheel value, the restyle state, the map mode and whether the pointer is over a panel.
        /// </summary>
        static float MapScrollWheel() {
            Minimap mm = Minimap.instance;
            if (PortalPicker.PointerOver) return 0f;
            return MapRules.ScrollWheel(ZInput.GetMouseScrollWheel(), Enabled, _active, mm != null && mm.m_mode == Minimap.MapMode.Large,
                PointerOverPanels());
        }

        /// <summary>
        /// Only active panels count; hit tests use a null camera.
        /// </summary>
        static bool Over(KitPanel panel) => panel != null && panel.gameObject.activeInHierarchy && RectTransformUtility.RectangleContainsScreenPoint((RectTransform)panel.transform, ZInput.pointerPosition, null);

        /// <summary>
        /// The first minimap seen clears nothing; a later different one clears teleport entries,
        /// the course, tracking, the edit and the mark.
        /// </summary>
        static void NoteSession(Minimap mm) {
            if ((object)_sessionMap == mm) return;
            // A new minimap means a new world: teleport entries, the course and any edit belong to the departed one.
            bool changed = _sessionMap != null;
            _sessionMap = mm;
            if (changed) { PinTeleport.Clear(); _course = PinCardRules.Clear(_course); SyncTracked(); _editing = false; _marked = null; }
            // TransportMarkers hears of every new minimap, the first included.
            TransportMarkers.OnWorld(mm);
        }

        /// <summary>
        /// A tracked pin no longer in the minimap's list is dropped from the course. The previous
        /// mark's scale resets unless it is highlighted; the tracked marker is tinted with the
        /// accent, scaled to 1.35, shows its name and draws last.
        /// </summary>
        static void MarkTracked(Minimap mm) {
            Minimap.PinData tracked = _course.Destination as Minimap.PinData;
            if (tracked != null && (mm == null || mm.m_pins == null || !mm.m_pins.Contains(tracked))) {
                _course = PinCardRules.DropMissing(_course, false);
                tracked = null;
                SyncTracked();
            }
            if (_marked != null && _marked != tracked && _marked.m_uiElement != null && _marked != _highlightPin) _marked.m_uiElement.localScale = Vector3.one;
            _marked = tracked;
            if (tracked == null || tracked.m_uiElement == null) return;
            if (tracked.m_iconElement != null) tracked.m_iconElement.color = Theme.Accent;
            Vector3 wanted = Vector3.one * 1.35f;
            if (tracked.m_uiElement.localScale != wanted) tracked.m_uiElement.localScale = wanted;
            if (tracked.m_NamePinData != null) SetVisible(tracked.m_NamePinData.PinNameGameObject, true);
            tracked.m_uiElement.SetAsLastSibling();
        }

        // --- patches ----------------------------------------------------------------------------

        static class Patches {
            /// <summary>
            /// First-priority prefix so our filters are in place before the native pin update and
            /// before other prefixes run.
            /// </summary>
            [HarmonyPatch(typeof(Minimap), "UpdatePins")]
            [HarmonyPrefix]
            [HarmonyPriority(Priority.First)]
            static void BeforeUpdatePins(Minimap __instance) {
                ApplyFiltersToMinimap(__instance, true);
            }

            /// <summary>
            /// Last-priority postfix so our visibility is set after native code and other
            /// postfixes; outside the restyled large map only the tracked mark is refreshed.
            /// </summary>
            [HarmonyPatch(typeof(Minimap), "UpdatePins")]
            [HarmonyPostfix]
            [HarmonyPriority(Priority.Last)]
            static void AfterUpdatePins(Minimap __instance) {
                if (!Enabled || !_active || __instance.m_mode != Minimap.MapMode.Large) { MarkTracked(__instance); return; }
                // Clusters come first because visibility reads FoldedPins, and the card reads the
                // fresh VisiblePins.
                UpdateClustersAndBadges(__instance);
                UpdatePinVisibility(__instance);
                UpdateClusterCard();
                MarkTracked(__instance);
            }

            /// <summary>
            /// Arms the capture during a removal by position, so a pin-level RemovePin running
            /// inside it is remembered; the postfix disarms it.
            /// </summary>
            [HarmonyPatch(typeof(Minimap), "RemovePin", new Type[] { typeof(Vector3), typeof(float) })]
            [HarmonyPrefix]
            static void BeforeRemoveAt() { _captureRemoval = true; }

            [HarmonyPatch(typeof(Minimap), "RemovePin", new Type[] { typeof(Vector3), typeof(float) })]
            [HarmonyPostfix]
            static void AfterRemoveAt() { _captureRemoval = false; }

            [HarmonyPatch(typeof(Minimap), "RemovePin", new Type[] { typeof(Minimap.PinData) })]
            [HarmonyPrefix]
            static void BeforeRemovePin(Minimap.PinData pin) {
                // Only the first pin removed while armed is remembered, since the flag clears
                // before recording.
                if (!_captureRemoval || pin == null) return;
                _captureRemoval = false;
                RememberRemoval(pin);
            }

            [HarmonyPatch(typeof(Minimap), "DelayActivation")]
            [HarmonyPostfix]
            static void AfterDelayActivation(Minimap __instance, GameObject go, ref IEnumerator __result) {
                __result = KeepPinNameVisibility(__result, __instance, go);
            }

            [HarmonyPatch(typeof(Minimap), "AddPin")]
            [HarmonyPrefix]
            static void BeforeAddPin(Minimap __instance, Minimap.PinType type, bool save, out int __state) {
                __state = -1;
                if (!Enabled || __instance == null) return;
                if (PinCardRules.CanEdit((int)type, save)) _course = PinCardRules.Take(_course);
                CaptureFilters(__instance);
                __state = MapRules.PrepareAddPin(__instance.m_visibleIconTypes, (int)type);
            }

            [HarmonyPatch(typeof(Minimap), "AddPin")]
            [HarmonyPostfix]
            static void AfterAddPin(Minimap __instance, int __state) {
                if (!Enabled || __instance == null) return;
                // The tint is refreshed only when FilterTintChanged says the add changed it.
                bool tintChanged = MapRules.FilterTintChanged(__instance.m_visibleIconTypes, CurrentState(), __state);
                ApplyFiltersToMinimap(__instance, tintChanged);
                _dirty = true;
            }

            [HarmonyPatch(typeof(Minimap), "ToggleIconFilter")]
            [HarmonyPostfix]
            static void AfterToggleIconFilter(Minimap __instance, Minimap.PinType type) {
                if (!Enabled || __instance == null) return;
                MapRules.FilterState state = CurrentState();
                if (MapRules.AdoptNativeFilter(__instance.m_visibleIconTypes, (int)type, state))
                    SetFilter(MapRules.ToFilter((int)type), state.IsPinVisible((int)type));
                ApplyFiltersToMinimap(__instance, true);
                _dirty = true;
            }

            [HarmonyPatch(typeof(Minimap), "SetMapMode")]
            [HarmonyPostfix]
            static void OnSetMapMode(Minimap __instance, Minimap.MapMode mode) {
                if (mode != Minimap.MapMode.Large) UpdateMapHealth(false);
                if (mode != Minimap.MapMode.Large && _mapFrame != null) _mapFrame.gameObject.SetActive(false);
                if (mode != Minimap.MapMode.Large) {
                    _course = PinCardRules.Take(_course);
                    CloseClusterCard(); ResetPinVisibility();
                    foreach (GameObject badge in BadgePool) SetVisible(badge, false);
                }
                if (!Enabled || __instance == null) return;
                if (mode == Minimap.MapMode.Large) { Apply(); if (_overlay != null) _overlay.SetActive(true); RefreshGoButton(); _dirty = true; }
                else {
                    if (_popover != null) ClosePopover();
                    _searchWasFocused = false;
                    if (_overlay != null) _overlay.SetActive(false);
                }
            }

            [HarmonyPatch(typeof(Minimap), "OnMapLeftUp")]
            [HarmonyPostfix]
            static void OnMapLeftUp(Minimap __instance) {
                if (!Enabled || __instance == null || __instance.m_mode != Minimap.MapMode.Large) return;
                if (_popover != null) return; // never a pick behind an open popover
                // The pick uses the pointer position converted to world coordinates.
                OnMapClick(ScreenToWorld(__instance, ZInput.pointerPosition));
            }

            [HarmonyPatch(typeof(Minimap), "ShowPinNameInput")]
            [HarmonyPostfix]
            static void OnShowPinNameInput(Minimap __instance) {
                // Replaces the native name input with the popover while the restyle is active.
                if (Enabled && _active && __instance != null) OpenPopover(__instance);
            }

            [HarmonyPatch(typeof(Minimap), "InTextInput")]
            [HarmonyPostfix]
            static void OnInTextInput(ref bool __result) {
                // Only ever turns false into true, so native text input is never reported as
                // absent.
                if (!__result && Typing) __result = true;
            }

            /// <summary>Routes the mouse wheel reads in UpdateMap through <see cref="MapScrollWheel"/>, so scrolling over
            /// the panels does not zoom the map. <see cref="MapWheelPatch"/> owns the rewrite and warns once when it fails.</summary>
            [HarmonyPatch(typeof(Minimap), "UpdateMap")]
            [HarmonyTranspiler]
            static IEnumerable<CodeInstruction> FilterMapWheel(IEnumerable<CodeInstruction> instructions) {
                // Both methods are looked up by exact parameterless signature and handed to
                // MapWheelPatch.Rewrite with a warn-once logger.
                MethodInfo wheel = typeof(ZInput).GetMethod("GetMouseScrollWheel", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
                MethodInfo guard = typeof(FullMap).GetMethod("MapScrollWheel", BindingFlags.NonPublic | BindingFlags.Static, null, Type.EmptyTypes, null);
                return MapWheelPatch.Rewrite(instructions, wheel, guard, message => MwLog.WarnOnce("travel.map-wheel", message));
            }
        }

        // --- types belonging to FullMap ---------------------------------------------------------
        sealed class ChipUI {
            /// <summary>
            /// One filter's chip and glyph; RefreshPanel sets the chip's count and state and tints
            /// the glyph.
            /// </summary>
            public MapRules.PinFilter Filter;
            public KitChip Chip;
            public Image Glyph;
        }

        /// <summary>A row and the pin it currently names; built once, rebound on every refresh.</summary>
        sealed class RowUI {
            public KitRow Row;
            public Image Glyph;
            /// <summary>
            /// Read at click time by the row's handler, so rebinding is enough to retarget a row.
            /// </summary>
            public Minimap.PinData Pin;
        }

        /// <summary>
        /// Copies the native toggle's value and interactable state into the panel switch every
        /// LateUpdate without notifying, so the switch's write-back callback does not run.
        /// </summary>
        sealed class PositionToggleSync : MonoBehaviour {
            public Toggle Original;
            public KitToggle Switch;
            void LateUpdate() {
                if (Original == null || Switch == null) return;
                Switch.SetValueWithoutNotify(Original.isOn);
                bool interactable = Original.IsInteractable();
                if (Switch.Interactable != interactable) Switch.Interactable = interactable;
            }
        }

        /// <summary>
        /// Hovering opens the card unpinned; leaving schedules a close after 0.25 s unless a card
        /// is pinned or another cluster is shown.
        /// </summary>
        sealed class ClusterBadgeHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler {
            public PinClusters.Cluster Cluster;
            public TextMeshProUGUI CountText;
            public RectTransform CountTag;
            public Image Icon;
            public void OnPointerEnter(PointerEventData eventData) {
                if (!_clusterPinned) OpenClusterCard(Cluster, transform.position, false);
            }
            public void OnPointerExit(PointerEventData eventData) {
                if (!_clusterPinned && _hoveredCluster == Cluster) _hoverExitAt = Time.unscaledTime + RefreshEvery;
            }
        }

        /// <summary>
        /// Hovering a row highlights its pin; release clears the highlight only if this row still
        /// owns it.
        /// </summary>
        sealed class ClusterRowHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler {
            public RowUI Row;
            public void OnPointerEnter(PointerEventData eventData) {
                _highlightRow = Row;
                SetHighlight(Row.Pin);
            }
            public void OnPointerExit(PointerEventData eventData) => Release();
            void OnDisable() => Release(); // popup gone under a stationary pointer: nothing stays lit
            void Release() {
                if (_highlightRow != Row) return;
                _highlightRow = null;
                SetHighlight(null);
            }
        }

        /// <summary>
        /// Entering the card cancels a pending close; leaving schedules one unless the card is
        /// pinned.
        /// </summary>
        sealed class ClusterCardHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler {
            public void OnPointerEnter(PointerEventData eventData) => _hoverExitAt = 0f;
            public void OnPointerExit(PointerEventData eventData) {
                if (!_clusterPinned) _hoverExitAt = Time.unscaledTime + RefreshEvery;
            }
        }

        /// <summary>Lives on its own object so it survives map close and settings changes; a cheap per-frame check.</summary>
        sealed class Watcher : MonoBehaviour {
            /// <summary>
            /// Notes the session, restores when the scene snapshot asks or the filter snapshot
            /// belongs to another or no minimap, then drives the open map or hides the overlay
            /// pieces when it is closed.
            /// </summary>
            void LateUpdate() {
                Minimap mm = Minimap.instance;
                NoteSession(mm);
                if (Scene.NeedsRestore(mm, _overlay != null, _popover != null) || (NativeFilters.Owner != null && (mm == null || NativeFilters.Owner != (object)mm))) Restore();
                if (!Enabled) return;
                if (mm != null && mm.m_largeRoot != null && mm.m_largeRoot.activeInHierarchy) {
                    // Builds the overlay when missing, such as after a theme change dropped it.
                    if (_overlay == null) Apply();
                    // A click outside the map frame and the panels closes the map.
                    if (ZInput.GetMouseButtonDown(0) && _frame != null) {
                        Vector3 pointer = ZInput.pointerPosition;
                        bool frameHit = _mapFrame != null && _mapFrame.gameObject.activeInHierarchy && RectTransformUtility.RectangleContainsScreenPoint(_mapFrame, pointer, null);
                        // Returning after the mode change skips Tick for this frame.
                        if (MapFrameRules.ClickClosesMap(RectTransformUtility.RectangleContainsScreenPoint(_frame, pointer, null), frameHit, PointerOverPanels())) {
                            mm.SetMapMode(Minimap.MapMode.Small);
                            return;
                        }
                    }
                    Tick(mm);
                } else {
                    // Closed map: the health panel comes back, the course is taken, and the frame
                    // and overlay hide.
                    UpdateMapHealth(false);
                    _course = PinCardRules.Take(_course);
                    if (_mapFrame != null && _mapFrame.gameObject.activeSelf) _mapFrame.gameObject.SetActive(false);
                    if (_overlay != null && _overlay.activeSelf) _overlay.SetActive(false);
                }
            }
        }

        static Setting<bool> _on;
        static Setting<bool> _pinNames;
        static Setting<float> _pinSize;
        static Setting<float> _hideZoom;
        /// <summary>
        /// Set by Apply and cleared by Restore; Tick and the UpdatePins postfix act only while it
        /// is true.
        /// </summary>
        static bool _active;
        static GameObject _overlay;
        /// <summary>
        /// Close area inside the overlay, inset by MapFrameRules.CloseRect.
        /// </summary>
        static RectTransform _frame;
        /// <summary>
        /// Frame drawn behind the map image; it lives beside the map rather than in the overlay, so
        /// DropOverlay destroys it separately.
        /// </summary>
        static RectTransform _mapFrame;
        /// <summary>
        /// False forces UpdateMapFrame to copy the map's layout; the fields below hold the last
        /// copied values.
        /// </summary>
        static bool _frameLayoutValid;
        static Vector2 _frameAnchorMin;
        static Vector2 _frameAnchorMax;
        static Vector2 _framePivot;
        static Vector2 _frameOffsetMin;
        static Vector2 _frameOffsetMax;
        static Vector3 _frameScale;
        static Quaternion _frameRotation;
        static GameObject _badges;
        static KitPanel _panel;
        static TextMeshProUGUI _clock;
        static KitSearch _search;
        static TMP_InputField _searchInput;
        static bool _searchWasFocused;
        static KitSection _showSection;
        static RectTransform _chipHost;
        /// <summary>
        /// Last label and count signature; null forces a reflow.
        /// </summary>
        static string _chipSignature;
        /// <summary>
        /// Last PanelSignature, compared in Tick to choose a structural refresh.
        /// </summary>
        static long _panelSignature;
        static bool _panelDrawn;
        /// <summary>
        /// Pin whose details the card last showed; null forces a rebind, and the _card fields below
        /// hold the values compared.
        /// </summary>
        static Minimap.PinData _cardPin;
        static Setting<bool> _mapPinTravel;
        static string _cardName;
        static int _cardType;
        static Vector3 _cardPos;
        static Vector3 _cardPlayer;
        /// <summary>
        /// Inputs the cluster card was last bound with; UpdateClusterCard skips a rebind while all
        /// of them match.
        /// </summary>
        static PinClusters.Cluster _shownCluster;
        static Minimap.PinData _shownSelected;
        static int _shownCount;
        static int _shownState;
        static Vector3 _shownPlayer;
        static Vector3 _shownAt;
        static KitList _list;
        /// <summary>
        /// Unscaled time of the next periodic panel refresh.
        /// </summary>
        static float _refreshAt;
        /// <summary>
        /// Set by anything that changes what the panel lists; Tick clears it on the next refresh.
        /// </summary>
        static bool _dirty;
        static GameObject _sharedRow;
        static GameObject _sharedPanel;
        static bool _pickersShown;
        static TextMeshProUGUI _cursorBiome;
        static TextMeshProUGUI _cursorPos;
        static TextMeshProUGUI _scaleText;
        static LayoutElement _scaleLine;
        /// <summary>
        /// First member of the hovered cluster, used to find that cluster again after a rebuild.
        /// </summary>
        static Minimap.PinData _clusterAnchor;
        static Minimap.PinData _highlightPin;
        static RowUI _highlightRow;
        static bool _clusterPinned;
        static readonly Dictionary<GameObject, Minimap.PinData> PinsByName = new Dictionary<GameObject, Minimap.PinData>();
        static readonly List<GameObject> PinNameObjects = new List<GameObject>();
        static readonly List<MapRules.PinName> PinNames = new List<MapRules.PinName>();
        /// <summary>
        /// Names culled for overlap in the last pass.
        /// </summary>
        static readonly HashSet<GameObject> OverlappingPinNames = new HashSet<GameObject>();
        /// <summary>
        /// Pins drawn as part of a cluster badge; their markers hide unless highlighted.
        /// </summary>
        static readonly HashSet<Minimap.PinData> FoldedPins = new HashSet<Minimap.PinData>();
        static readonly Dictionary<MapRules.PinFilter, Setting<bool>> FilterSettings = new Dictionary<MapRules.PinFilter, Setting<bool>>();
        /// <summary>
        /// Our filter state, seeded and kept in step from the settings registered in Init.
        /// </summary>
        static readonly MapRules.FilterState Filters = new MapRules.FilterState(true);
        /// <summary>
        /// Snapshot of the minimap's own visible types, captured before ours are applied.
        /// </summary>
        static readonly MapFilterSnapshot NativeFilters = new MapFilterSnapshot();
        /// <summary>
        /// Holds the health panel change, undone whenever the large map closes.
        /// </summary>
        static readonly MapSceneRules MapOpen = new MapSceneRules();
        /// <summary>
        /// Holds the changes Suppress and ApplyPinLook make to the native large map.
        /// </summary>
        static readonly MapSceneRules Scene = new MapSceneRules();
        static readonly List<ChipUI> Chips = new List<ChipUI>();
        static readonly List<RectTransform> ChipRows = new List<RectTransform>();
        /// <summary>
        /// Last rounded cursor coordinates shown; the minimum int means nothing shown yet.
        /// </summary>
        static int _cursorX = int.MinValue, _cursorZ = int.MinValue;
        static float _scaleMeters = -1f;
        static readonly List<RowUI> Rows = new List<RowUI>();
        static readonly List<Minimap.PinData> ListPins = new List<Minimap.PinData>();
        static readonly List<MapRules.PinEntry> Entries = new List<MapRules.PinEntry>();
        static readonly List<int> Types = new List<int>();
        static string _query = "";
        /// <summary>
        /// Row count of the last list build, -1 until the first.
        /// </summary>
        static int _listCount = -1;
        static CanvasGroup[] _pickers = new CanvasGroup[0];
        static readonly List<GameObject> BadgePool = new List<GameObject>();
        static readonly List<ClusterBadgeHover> BadgeHovers = new List<ClusterBadgeHover>();
        static readonly List<Minimap.PinData> VisiblePins = new List<Minimap.PinData>();
        static readonly List<PinClusters.Pin> ClusterInput = new List<PinClusters.Pin>();
        /// <summary>
        /// Workspace reused across cluster builds.
        /// </summary>
        static readonly PinClusters.Workspace Clusters = new PinClusters.Workspace();
        static readonly List<int> OrderedClusterMembers = new List<int>();
        static readonly List<float> ClusterMemberDistances = new List<float>();
        static readonly List<RowUI> ClusterRows = new List<RowUI>();
        /// <summary>
        /// Native large pin size captured by ApplyPinLook; -1 means not captured.
        /// </summary>
        static float _nativePinSize = -1f;

        // --- selection, card and jumping ---
        static KitPanel _clusterCard;
        static KitSection _clusterTitle;
        static KitList _clusterList;
        /// <summary>
        /// Cluster whose card is open or hovered, found again after each rebuild.
        /// </summary>
        static PinClusters.Cluster _hoveredCluster;
        /// <summary>
        /// World position of that cluster's badge, where the card is placed.
        /// </summary>
        static Vector3 _hoverAt;
        /// <summary>
        /// Unscaled time after which an unpinned card closes; 0 means no close is pending.
        /// </summary>
        static float _hoverExitAt;

        /// <summary>
        /// Pin shown on the card and highlighted in the lists.
        /// </summary>
        static Minimap.PinData _selectedPin;
        static KitPanel _pinCard;
        static Image _pinCardGlyph;
        static TextMeshProUGUI _pinCardName, _pinCardCoords;
        static KitButton _removeButton, _goButton, _editButton, _trackButton, _undoButton;
        static GameObject _editBlock;
        static KitTextField _editField;
        static readonly List<KitSlot> EditSlots = new List<KitSlot>();
        /// <summary>
        /// Type chosen in the edit block, applied on save.
        /// </summary>
        static int _editType;
        // --- editing one's own pin ---
        static Minimap.PinData _editPin;
        /// <summary>
        /// _captureRemoval is armed only around removals whose pin should be remembered for undo.
        /// </summary>
        static bool _editing, _captureRemoval;
        /// <summary>
        /// Holds the tracked destination and any pending removal undo; every change goes through
        /// PinCardRules.
        /// </summary>
        static PinCardRules.Course _course;
        /// <summary>
        /// Minimap seen last by NoteSession, used to spot a new world.
        /// </summary>
        static Minimap _sessionMap;
        /// <summary>
        /// Pin currently drawn with the tracked mark.
        /// </summary>
        static Minimap.PinData _marked;
        // --- the in-world name popover ---
        static KitPanel _popover;
        /// <summary>
        /// Minimap the popover was opened on, used by cancel and session finish.
        /// </summary>
        static Minimap _popMap;
        static Minimap.PinData _popPin;
        static KitTextField _popField;
        /// <summary>
        /// Type chosen in the popover, mirrored onto the pending pin at once.
        /// </summary>
        static int _popType;
        static readonly List<KitSlot> PopSlots = new List<KitSlot>();
    }
}
