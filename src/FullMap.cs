/*
 * Replaces the look and behaviour of the game's large map while it is open, and puts the native
 * state back when it closes or the feature turns off. Init registers settings and Harmony patches
 * and creates a Watcher whose LateUpdate drives everything: it calls Apply to hide native parts
 * and build the overlay, Tick each frame while the large map shows, and Restore when the scene or
 * minimap changes. The native changes made while suppressing are paired with undo delegates held
 * in a MapSceneRules, so Restore replays them; the minimap's filter flags are snapshotted
 * separately in NativeFilters. The UpdatePins postfix does the pin work on each native pin pass
 * (clustering into badges, per-pin visibility, name culling and the tracked marker), while Tick
 * refreshes the side panel on a 0.25 s throttle guarded by a hash of the pin state. All state is
 * static and shared, so the overlay fields are null whenever no overlay exists and the builders
 * and refreshers check them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Text;
using HarmonyLib;
using Splatform;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using CyriBex.Core;
using CyriBex.UI;

namespace CyriBex.Travel
{
    /// <summary>
    /// Static only: every field below is shared, and the overlay references are rebuilt from
    /// scratch by BuildOverlay after DropOverlay has nulled them.
    /// </summary>
    public static class FullMap
    {
        // ----- counts under the glyphs -----
        static readonly Dictionary<MapKindRules.Kind, Setting<string>> FilterSettings = new Dictionary<MapKindRules.Kind, Setting<string>>();
        /// <summary>
        /// One bit mask per kind, indexed by the kind's int value. ReadFilters is the only code
        /// that writes them, decoding the stored strings; GetFilter, the list, the marker checks
        /// and the minimap's visible-icon flags all read from here.
        /// </summary>
        static readonly int[] KindMasks = new int[MapKindRules.All.Length];
        /// <summary>
        /// Raw stored text of every kind's filter setting. All of them are collected before any
        /// mask is decoded, because ReadMask is handed the whole array rather than one value.
        /// </summary>
        static readonly string[] FilterValues = new string[MapKindRules.All.Length];
        /// <summary>
        /// The minimap's own visible-icon flags as they stood before this code overwrote them, with
        /// the minimap they belong to as Owner. RestoreFilters writes them back on Restore, and
        /// CaptureFilters returns an old minimap's flags before capturing a new one.
        /// </summary>
        static readonly MapFilterSnapshot NativeFilters = new MapFilterSnapshot();
        /// <summary>
        /// Masks saved by the first press of the filter summary button. Non-null means the next
        /// press restores them; any single-kind SetFilter discards them, so a later press shows
        /// everything again instead of reviving a stale set.
        /// </summary>
        static int[] _restoreFilters;
        /// <summary>
        /// True while ToggleAllFilters writes every kind. Each write fires the setting's Changed,
        /// which calls ReadFilters; the flag turns those calls into no-ops so the masks are decoded
        /// once, after all kinds are written, rather than from a half-written set.
        /// </summary>
        static bool _bulkFilters;
        /// <summary>
        /// Asks the Watcher to run MapMarks.Recover over every pin on its next LateUpdate and then
        /// refresh pins. Set when the language changes, the world changes, or the location-icon RPC
        /// arrives.
        /// </summary>
        static bool _recoverMarks;
        /// <summary>
        /// Holds the undo that brings back the HUD layer hidden while the large map is open; its
        /// Owner is that layer's transform, so a second capture for the same layer is skipped.
        /// </summary>
        static readonly MapSceneRules MapOpen = new MapSceneRules();
        /// <summary>
        /// Holds the undo delegates for everything Suppress changes on the minimap. Owner is the
        /// minimap they belong to: Apply suppresses only while it is null and restores first when
        /// it points at another minimap.
        /// </summary>
        static readonly MapSceneRules Scene = new MapSceneRules();
        static bool _active;
        static GameObject _overlay;
        static GameObject _badges;
        static RectTransform _frame;
        static RectTransform _legend;
        static RectTransform _zoom;
        /// <summary>
        /// Backing box drawn behind the large map image. It is a sibling of the map rather than a
        /// child of the overlay, so DropOverlay, OnSetMapMode and the Watcher handle it on their
        /// own.
        /// </summary>
        static RectTransform _mapFrame;
        /// <summary>
        /// Gap kept on every side of the screen: the side panel starts here, Fit leaves it round
        /// the map, and PlaceCard keeps cards inside it.
        /// </summary>
        internal const float Margin = 40f;
        /// <summary>
        /// The layout last copied onto _mapFrame. UpdateMapFrame compares the map's current values
        /// with these and writes only on a difference; clearing _frameLayoutValid forces the next
        /// call to write everything.
        /// </summary>
        static bool _frameLayoutValid;
        static Vector2 _frameAnchorMin;
        static Vector2 _frameAnchorMax;
        static Vector2 _framePivot;
        static Vector2 _frameOffsetMin;
        static Vector2 _frameOffsetMax;
        static Vector3 _frameScale;
        static Quaternion _frameRotation;
        /// <summary>
        /// Shorthand for the scene's undo list; delegates added here run when Scene.Restore is
        /// called from Restore.
        /// </summary>
        static List<Action> Undo { get { return Scene.Undo; } }
        // Derived, never written: turning the setting off restores the last filter.
        public static bool Enabled {
            // True only when the panel owner allows the full-map surface and the restyle toggle is
            // on. Before Init and after teardown _on is null, and then the owner check alone
            // decides.
            get { return PanelOwners.CanUse(PanelSurface.FullMap) && (_on == null || _on.Value); }
        }
        public static bool Active { get { return _active; } }
        /// <summary>
        /// _listCount starts at -1 as a never-counted mark, so callers see 0 until the first
        /// RefreshPanel.
        /// </summary>
        public static int ListCount { get { return Math.Max(0, _listCount); } }
        public static bool GetFilter(MapKindRules.Kind kind)
        {
            // The answer comes from MapKindRules.AllOn over the kind's mask; SetFilter only ever
            // writes the kind's complete mask or zero.
            return MapKindRules.AllOn(KindMasks, kind);
        }
        public static void SetFilter(MapKindRules.Kind kind, bool value)
        {
            // A manual change to one kind cancels the bulk toggle's saved masks.
            _restoreFilters = null;
            // On writes the kind's complete mask, off writes 0; the mask reaches KindMasks only
            // after the setting's Changed event runs ReadFilters.
            WriteFilter(kind, value ? MapKindRules.CompleteMask(kind) : 0);
        }
        static void WriteFilter(MapKindRules.Kind kind, int mask)
        {
            // The new mask goes through SettingsWindow.Write so the value is stored and Changed
            // fires; StoreMask is given the current string as well as the mask to encode.
            Setting<string> setting = FilterSettings[kind];
            SettingsWindow.Write(setting, MapKindRules.StoreMask(mask, setting.Value));
        }
        static void ReadFilters()
        {
            // Skipped while ToggleAllFilters is mid-write; its finally block calls this once at
            // the end.
            if (_bulkFilters) return;
            foreach (MapKindRules.Kind kind in MapKindRules.All)
                FilterValues[(int)kind] = FilterSettings[kind].Value;
            // Second pass: every string is in place before any kind is decoded.
            foreach (MapKindRules.Kind kind in MapKindRules.All)
                KindMasks[(int)kind] = MapKindRules.ReadMask(kind, FilterValues);
            // Pushes the new masks into the minimap's visible-icon flags and retints the native
            // filter buttons, then marks pins and the panel for a redraw.
            ApplyFiltersToMinimap(Minimap.instance, true);
            RefreshPins();
        }
        static void ToggleAllFilters()
        {
            // Read before anything is overwritten. Null means this press turns every kind on and
            // remembers the current masks; non-null means this press writes the saved masks back
            // and forgets them. Example: with masks {3, 0, ...} the first press saves them and
            // writes every complete mask, the second writes {3, 0, ...} again.
            int[] restore = _restoreFilters;
            _bulkFilters = true;
            try {
                // Cloned so later changes to KindMasks cannot alter the saved copy.
                _restoreFilters = restore == null ? (int[])KindMasks.Clone() : null;
                foreach (MapKindRules.Kind kind in MapKindRules.All)
                    WriteFilter(kind, restore == null ? MapKindRules.CompleteMask(kind) : restore[(int)kind]);
            } finally {
                // The finally block clears the guard and decodes the masks even if a write throws
                // part way.
                _bulkFilters = false;
                ReadFilters();
            }
        }

        /// <summary>
        /// Settings handles are null before Init and after teardown; readers then fall back to
        /// defaults: names on, the native pin size, and a hide zoom of 0.15.
        /// </summary>
        static Setting<bool> _on;
        static Setting<bool> _pinNames;
        static Setting<float> _pinSize;
        static Setting<float> _hideZoom;

        /// <summary>
        /// Registers the settings, patches and watcher, and queues the teardown. Each visible
        /// setting is wrapped in ShowOn("hud") and Group("Map") and both are reset to null
        /// afterwards, so the hidden filter settings made in between land outside that group.
        /// </summary>
        public static void Init(SettingsPage page)
        {
            page.ShowOn("hud");
            page.Group("Map");
            _on = page.Toggle("map_restyle", "Restyle full map", true, SettingPolicy.Personal, false);
            page.Group(null);
            page.ShowOn(null);
            // Turning the restyle toggle on or off runs Refresh, which applies or restores at
            // once.
            _on.Changed += Refresh;
            // One hidden text setting per kind, defaulting to "true"; any change re-decodes every
            // kind's mask.
            foreach (MapKindRules.Kind kind in MapKindRules.All) {
                string key = MapKindRules.SettingKey(kind);
                string label = "Show " + kind + " pins";
                Setting<string> filter = page.Text(key, label, "true", SettingPolicy.Personal, true);
                page.Hide(filter);
                FilterSettings[kind] = filter;
                filter.Changed += ReadFilters;
            }
            // Runs after the loop because ReadFilters indexes FilterSettings for every kind, and
            // the dictionary indexer throws on a missing key.
            ReadFilters();
            page.ShowOn("hud");
            page.Group("Map");
            _pinNames = page.Toggle("map_pin_names", "Map pin names", true, SettingPolicy.Personal, false);
            page.Group(null);
            page.ShowOn(null);
            // Pin names and pin size reach the live map only through ApplyPinLook, which does
            // nothing unless the current minimap is suppressed.
            _pinNames.Changed += ApplyPinLook;
            page.ShowOn("hud");
            page.Group("Map");
            _pinSize = page.Slider("map_pin_size", "Map pin size", 48f, 32f, 64f, 4f, SettingPolicy.Personal, false);
            page.Group(null);
            page.ShowOn(null);
            _pinSize.Changed += ApplyPinLook;
            page.ShowOn("hud");
            page.Group("Map");
            _hideZoom = page.Slider("map_pin_hide_zoom", "Hide pins beyond zoom", MapRules.DefaultHideZoom, 0.01f, 1f, 0.01f, SettingPolicy.Personal, false);
            page.Group(null);
            page.ShowOn(null);
            // The hide-zoom threshold is read by HiddenAtZoom during the pin pass, so a change
            // only needs the pins redrawn.
            _hideZoom.Changed += RefreshPins;
            // Applies every patch in the nested Patches class, then hands the same Harmony
            // instance to LedgerTrack under this name.
            Harmony harmony = new Harmony("miteren.cyribex.travel.fullmap");
            harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(harmony, "travel full map");
            // Watches the game for open/close.
            GameObject watcher = new GameObject("CyriBex.FullMapWatcher");
            // Kept alive across scene loads; LedgerTrack registers it with the teardown ledger.
            UnityEngine.Object.DontDestroyOnLoad(watcher);
            watcher.AddComponent<Watcher>();
            LedgerTrack.Object(watcher, "travel full map watcher");
            // A theme or language change drops the overlay; the Watcher builds a fresh one on its
            // next frame while the map is open.
            Theme.Changed += OnThemeChanged;
            Lang.Changed += OnMapLanguageChanged;
            // The travel-mode setting from MapPinTravel; its changes re-check the selection and
            // the Go button.
            _mapPinTravel = MapPinTravel.Register(page);
            _mapPinTravel.Changed += OnMapPinTravelChanged;
            // Teardown, in order: unhook events, put the native map back through Restore, then
            // null the settings so Enabled and the readers fall back, and clear marks and the
            // course.
            Ledger.Add("travel full map state", delegate {
                Theme.Changed -= OnThemeChanged;
                Lang.Changed -= OnMapLanguageChanged;
                _mapPinTravel.Changed -= OnMapPinTravelChanged;
                _mapPinTravel = null;
                Restore();
                _on = null; _pinNames = null; _pinSize = null; _hideZoom = null;
                FilterSettings.Clear(); _restoreFilters = null;
                MapMarks.Clear();
                _course = PinCardRules.Clear(_course);
                // After the course is cleared this pushes the now empty destination to the
                // compass.
                SyncTracked();
                _editing = false; _marked = null; _sessionMap = null;
            });
            PinTeleport.Init();
            // The native M can already be open when the mod reloads.
            Refresh();
        }

        public static void Refresh()
        {
            // Off: undo everything now. On: apply only when the large map is already open;
            // otherwise the Watcher or the SetMapMode postfix applies when it opens.
            if (!Enabled) { Restore(); return; }
            Minimap mm = Minimap.instance;
            if (mm != null && mm.m_mode == Minimap.MapMode.Large) Apply();
        }

        public static void Restore()
        {
            // Settles the course state with PinCardRules.Take, drops the small-map rim and dungeon
            // notes, and returns pin visibility to the native rules before the scene undos run;
            // then the filter snapshot is restored and the overlay destroyed.
            _course = PinCardRules.Take(_course);
            DisposeRim();
            DungeonForget();
            ResetPinVisibility();
            MapOpen.Restore();
            Scene.Restore();
            RestoreFilters();
            DropOverlay();
            // Clearing _active stops Tick and sends the UpdatePins postfix down its
            // tracked-marker-only path.
            _selectedPin = null;
            _active = false;
        }

        static void OnThemeChanged()
        {
            // The overlay was built with the old theme colours; with _overlay null the Watcher
            // rebuilds it through Apply on the next frame the map is open.
            DropOverlay();
        }

        static void OnMapLanguageChanged()
        {
            // Besides rebuilding the overlay, re-runs mark recovery over every pin on the next
            // Watcher frame.
            _recoverMarks = true;
            DropOverlay();
        }

        static void DropOverlay()
        {
            // Ends any naming session first, so an unnamed native pin is removed and the native
            // text input released before its popover goes.
            FinishPopoverSession();
            // The timer and wisp layers live under the map image, not under _overlay, so they are
            // destroyed separately.
            DropMapOverlays();
            ResetPinVisibility();
            // Deactivated before Destroy, which Unity carries out at the end of the frame, so the
            // old frame does not draw once more; clearing the layout cache makes a new frame copy
            // the map layout in full.
            if (_mapFrame != null) { _mapFrame.gameObject.SetActive(false); UnityEngine.Object.Destroy(_mapFrame.gameObject); _mapFrame = null; _frameLayoutValid = false; }
            if (_overlay != null) { try { UnityEngine.Object.Destroy(_overlay); } catch { } _overlay = null; }
            if (_badges != null) { try { UnityEngine.Object.Destroy(_badges); } catch { } _badges = null; }
            // Every UI reference goes to null so the builders and per-frame code see no overlay;
            // the -1 and int.MinValue caches force the next pass to write counts, cursor text and
            // scale.
            _panel = null; _search = null; _searchInput = null; _searchWasFocused = false; _list = null;
            _filterSummary = null; _jumpTracked = null; _jumpGrave = null; _jumpHome = null; _gravePin = _homePin = null; _clusterCard = null; _clusterList = null;
            _pinCard = null; _mapHints = null; _zoom = null; _legend = null; _goButton = null;
            _editButton = null; _trackButton = null; _undoButton = null; _editBlock = null; _editField = null; _editing = false; _popover = null; _popPin = null; _popField = null; _sharedRow = null;
            _hoveredCluster = null; _clusterAnchor = null; _clusterPinned = false; _hoverExitAt = 0f; _cursorX = _cursorZ = int.MinValue; _scaleMeters = -1f; _panelDrawn = false; _cardPin = null;
            _shownCluster = null; _listCount = -1;
            // Pooled rows, badges and cluster buffers point at destroyed objects, so all are
            // emptied; BuildOverlay and the pin pass refill them.
            Chips.Clear(); Rows.Clear(); ClusterRows.Clear(); PopSlots.Clear(); EditSlots.Clear();
            BadgePool.Clear(); BadgeHovers.Clear(); VisiblePins.Clear(); ClusterInput.Clear(); Clusters.Clear(); OrderedClusterMembers.Clear(); ClusterMemberDistances.Clear(); ListPins.Clear();
        }

        static void ApplyFiltersToMinimap(Minimap mm, bool refreshTint = true)
        {
            // Inactive while disabled or without a minimap, so the native filters stay untouched.
            if (!Enabled || mm == null) return;
            // The native flags are captured before they are overwritten.
            CaptureFilters(mm);
            // WriteTypes reports whether any flag changed; only then are the native pins redrawn
            // and, when asked, the native filter buttons retinted.
            if (MapKindRules.WriteTypes(mm.m_visibleIconTypes, KindMasks)) {
                mm.m_pinUpdateRequired = true;
                if (refreshTint) RefreshFilterIcons(mm);
            }
        }

        static void CaptureFilters(Minimap mm)
        {
            // A snapshot owned by a different minimap is given back to that minimap before this
            // one is captured.
            if (NativeFilters.Owner != (object)mm) RestoreFilters();
            NativeFilters.Capture(mm, mm.m_visibleIconTypes);
        }

        static void RestoreFilters()
        {
            // Restore returns the minimap it wrote to; a null or non-Minimap result means nothing
            // was restored.
            Minimap restoredMap = NativeFilters.Restore() as Minimap;
            if (restoredMap == null) return;
            restoredMap.m_pinUpdateRequired = true;
            RefreshFilterIcons(restoredMap);
        }

        static void RefreshFilterIcons(Minimap mm)
        {
            // Each native icon-filter button's parent image turns white for a visible type and
            // gray for a hidden one; entries without an image or parent, and type numbers outside
            // the flag array, are skipped.
            foreach (KeyValuePair<Minimap.PinType, Image> entry in mm.m_selectedIcons) {
                if (entry.Value == null || entry.Value.transform.parent == null) continue;
                Image buttonImage = entry.Value.transform.parent.GetComponent<Image>();
                int type = (int)entry.Key;
                if (buttonImage != null && type >= 0 && type < mm.m_visibleIconTypes.Length)
                    buttonImage.color = mm.m_visibleIconTypes[type] ? Color.white : Color.gray;
            }
        }

        public static void Apply()
        {
            if (!Enabled) return;
            Minimap mm = Minimap.instance;
            // Scene state owned by anything but this minimap, including none at all, goes through
            // Restore first, so a first open starts clean and a new minimap never inherits undos
            // meant for an old one.
            if (Scene.Owner != (object)mm) Restore();
            if (mm == null || mm.m_largeRoot == null) return;
            // Order: filters first, then the native hints hidden on every open, then Suppress once
            // per captured minimap, then the overlay if none exists.
            ApplyFiltersToMinimap(mm);
            HideHints(mm);
            if (Scene.Owner == null) Suppress(mm);
            if (_overlay == null) BuildOverlay(mm);
            _active = true;
            // Tick repeats this call every frame; it acts only while the layer is not captured
            // yet.
            UpdateMapHealth(true);
        }

        static void UpdateMapHealth(bool open)
        {
            // Closing hands the layer back through the captured undo.
            if (!open) { MapOpen.Restore(); return; }
            Hud hud = Hud.instance;
            // The layer is the parent of the health bar root; without a Hud or that root nothing
            // is hidden.
            Transform layer = hud == null || hud.m_healthBarRoot == null ? null : hud.m_healthBarRoot.parent;
            // Already hidden for this layer: nothing to do, which keeps the per-frame call cheap.
            if (layer == null || MapOpen.Owner == (object)layer) return;
            MapOpen.Capture(layer);
            CanvasGroup group = layer.GetComponent<CanvasGroup>();
            // A CanvasGroup is added only when the layer lacks one, and the undo removes only a
            // group it added, restoring the previous alpha either way.
            bool added = group == null;
            if (added) group = layer.gameObject.AddComponent<CanvasGroup>();
            float alpha = group.alpha;
            group.alpha = 0f;
            MapOpen.Undo.Add(delegate {
                if (group == null) return;
                group.alpha = alpha;
                if (added) UnityEngine.Object.Destroy(group);
            });
        }

        static void HideHints(Minimap mm)
        {
            if (mm.m_hints == null) return;
            foreach (GameObject hint in mm.m_hints) {
                // Only active hints are touched; bringing them back is the undo queued in
                // Suppress.
                if (hint != null && hint.activeSelf) hint.SetActive(false);
            }
        }
        static bool HintsWanted {
            // The platform preference KeyHints, default 1, decides through KeyHintMath whether
            // button hints are on; it gates both the native hints and this overlay's key row.
            get { return KeyHintMath.NativeButtonHintsOn(PlatformPrefs.GetInt("KeyHints", 1)); }
        }

        static void Suppress(Minimap mm)
        {
            // Makes this minimap the scene's owner; every undo below is added to its list and runs
            // on Scene.Restore.
            Scene.Capture(mm);
            Undo.Add(delegate {
                // Hints come back only while the map is still large and the preference wants them.
                if (mm == null || mm.m_hints == null || mm.m_mode != Minimap.MapMode.Large || !HintsWanted) return;
                foreach (GameObject hint in mm.m_hints)
                    if (hint != null) hint.SetActive(true);
            });

            // The native biome name is hidden only when it was showing, so the undo never turns on
            // something that was off.
            if (mm.m_biomeNameLarge != null && mm.m_biomeNameLarge.gameObject.activeSelf) {
                mm.m_biomeNameLarge.gameObject.SetActive(false);
                Undo.Add(delegate { if (mm.m_biomeNameLarge != null) mm.m_biomeNameLarge.gameObject.SetActive(true); });
            }

            // The large root's own backdrop image is switched off; its previous enabled state is
            // what the undo restores.
            Image backdrop = mm.m_largeRoot.GetComponent<Image>();
            if (backdrop != null) {
                bool was = backdrop.enabled;
                backdrop.enabled = false;
                Undo.Add(delegate { if (backdrop != null) backdrop.enabled = was; });
            }

            FitMap(mm);

            // The native stone tabs and legend, blanked and unclickable.
            Veil(mm, "PublicPanel");
            Veil(mm, "SharedPanel");
            // The two icon panels are kept so ShowPickers can bring them back while a gamepad is
            // active; the other panels stay hidden.
            CanvasGroup iconPanel = Veil(mm, "IconPanel");
            CanvasGroup iconPanel2 = Veil(mm, "IconPanel2");
            List<CanvasGroup> pickers = new List<CanvasGroup>();
            if (iconPanel != null) pickers.Add(iconPanel);
            if (iconPanel2 != null) pickers.Add(iconPanel2);
            _pickers = pickers.ToArray();
            _pickersShown = false;
            // An empty array rather than null, since ShowPickers loops over it directly.
            Undo.Add(delegate { _pickers = new CanvasGroup[0]; });
            // Last, because ApplyPinLook returns early unless Scene.Owner is this minimap, which
            // the capture above sets up.
            ApplyPinLook();
        }

        static void FitMap(Minimap mm)
        {
            if (mm.m_mapImageLarge == null) return;
            RectTransform map = mm.m_mapImageLarge.rectTransform;
            Fit(map);
            // Pin roots are fitted only when they are separate objects; a root that is the map
            // itself or a direct child of it already follows the map's rect.
            foreach (RectTransform root in new RectTransform[] {mm.m_pinRootLarge, mm.m_pinNameRootLarge}) {
                if (root == null || root == map || root.parent == map.transform) continue;
                Fit(root);
            }
            // Large map names render in their own root; crop it to the fitted map rect.
            RectTransform names = mm.m_pinNameRootLarge;
            // The mask is added only when the root has none, and the undo disables and destroys
            // only that mask.
            if (names != null && names.GetComponent<RectMask2D>() == null) {
                RectMask2D mask = names.gameObject.AddComponent<RectMask2D>();
                Undo.Add(delegate {
                    if (mask == null) return;
                    mask.enabled = false;
                    UnityEngine.Object.Destroy(mask);
                });
            }
        }

        static void Fit(RectTransform rt)
        {
            // All four values are saved before the change so the undo can put the rect back
            // exactly.
            Vector2 anchorMin = rt.anchorMin, anchorMax = rt.anchorMax, offsetMin = rt.offsetMin, offsetMax = rt.offsetMax;
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            // Left inset is MapLeft, 40 + 320 + 12 = 372 px, clearing the side panel; bottom,
            // right and top keep Margin, 40 px.
            rt.offsetMin = new Vector2(MapLeft, Margin);
            rt.offsetMax = new Vector2(-Margin, -Margin);
            Undo.Add(delegate {
                if (rt == null) return;
                rt.anchorMin = anchorMin; rt.anchorMax = anchorMax; rt.offsetMin = offsetMin; rt.offsetMax = offsetMax;
            });
        }

        static CanvasGroup Veil(Minimap mm, string name)
        {
            // Find looks the name up under the large root; a missing child yields null and nothing
            // is changed.
            Transform t = mm.m_largeRoot.transform.Find(name);
            if (t == null) return null;
            CanvasGroup g = t.GetComponent<CanvasGroup>();
            bool added = g == null;
            // A CanvasGroup is added when absent; alpha 0 and no raycasts hide the panel and let
            // clicks fall through to the map. The undo restores both values and removes an added
            // group.
            if (added) g = t.gameObject.AddComponent<CanvasGroup>();
            float alpha = g.alpha; bool blocksRaycasts = g.blocksRaycasts;
            g.alpha = 0f; g.blocksRaycasts = false;
            Undo.Add(delegate {
                if (g == null) return;
                g.alpha = alpha; g.blocksRaycasts = blocksRaycasts;
                if (added) UnityEngine.Object.Destroy(g);
            });
            return g;
        }

        static void ShowPickers(bool show)
        {
            // Acts only on a change of state; Tick calls this each frame with whether a gamepad is
            // active, so the native pickers show only for gamepad play.
            if (show == _pickersShown) return;
            _pickersShown = show;
            foreach (CanvasGroup g in _pickers) {
                if (g == null) continue;
                g.alpha = show ? 1f : 0f;
                g.blocksRaycasts = show;
            }
        }

        static void ApplyPinLook()
        {
            Minimap mm = Minimap.instance;
            // Outside a suppressed minimap the settings change nothing on the live map; the next
            // Suppress applies them.
            if (mm == null || Scene.Owner != (object)mm) return;

            // Names live under their own root, independent of the marker.
            if (mm.m_pinNameRootLarge != null) {
                // A null setting counts as names on. The whole name root is toggled, so markers
                // stay while names go.
                bool names = _pinNames == null || _pinNames.Value;
                if (mm.m_pinNameRootLarge.gameObject.activeSelf != names)
                    mm.m_pinNameRootLarge.gameObject.SetActive(names);
            }

            // -1 marks that the native size is not recorded. The first call records it and queues
            // an undo that reactivates the names root, puts the native size back and resets the
            // mark.
            if (_nativePinSize < 0f) {
                _nativePinSize = mm.m_pinSizeLarge;
                Undo.Add(delegate {
                    if (mm != null) {
                        if (mm.m_pinNameRootLarge != null) mm.m_pinNameRootLarge.gameObject.SetActive(true);
                        SetPinSize(mm, _nativePinSize);
                    }
                    _nativePinSize = -1f;
                });
            }
            // Without the size setting the native size is used, which leaves the map as it was.
            SetPinSize(mm, _pinSize != null ? _pinSize.Value : _nativePinSize);
        }

        // The native `m_pinSizeLarge` consumes the value from the next created marker. A later
        // change must rebuild visible pins at the new size, restoring the native map when off.
        static void SetPinSize(Minimap mm, float size)
        {
            // Skips writes within float tolerance so repeated calls do not destroy markers.
            if (Mathf.Approximately(mm.m_pinSizeLarge, size)) return;
            mm.m_pinSizeLarge = size;
            // Outside large mode, or without a pin list, storing the size is all; otherwise every
            // marker is destroyed and a pin update requested.
            if (mm.m_mode != Minimap.MapMode.Large || mm.m_pins == null) return;
            foreach (Minimap.PinData pin in mm.m_pins)
                if (pin != null) mm.DestroyPinMarker(pin);
            mm.m_pinUpdateRequired = true;
        }

        static void BuildOverlay(Minimap mm)
        {
            // The overlay fills the large root, so its children are placed against the whole map
            // screen.
            _overlay = new GameObject("CyriBex.MapOverlay", typeof(RectTransform));
            _overlay.transform.SetParent(mm.m_largeRoot.transform, false);
            Stretch((RectTransform)_overlay.transform, 0, 0, 0, 0);

            // The frame rect, inset through MapFrameRules.CloseRect, is what the Watcher tests
            // clicks against when deciding whether a click closes the map.
            _frame = Child("Frame", _overlay.transform);
            float left, bottom, right, top;
            MapFrameRules.CloseRect(Margin, out left, out bottom, out right, out top);
            Stretch(_frame, left, bottom, right, top);

            if (mm.m_mapImageLarge != null) {
                // Badges, the wisp trail and marker timers are parented to the map image itself so
                // they pan and scale with it; without a map image none of them exist.
                _badges = new GameObject("CyriBex.ClusterBadges", typeof(RectTransform));
                _badges.transform.SetParent(mm.m_mapImageLarge.transform, false);
                Stretch((RectTransform)_badges.transform, 0, 0, 0, 0);
                BuildWispOverlay(mm.m_mapImageLarge.rectTransform);
                BuildMarkerTimers(mm.m_mapImageLarge.rectTransform);
            }

            // The chrome comes first because it creates the legend the cursor and scale chips go
            // into; the cluster and pin cards start hidden.
            BuildMapChrome(mm);
            BuildSidePanel(mm);
            BuildClusterCard();
            BuildPinCard();
            // Dirty plus zeroed timestamps make the next Tick redraw the panel and timers at once.
            _dirty = true;
            _refreshAt = _timerAt = 0f;    // first pass runs this frame, not after RefreshEvery
        }

        // ----- small helpers -----
        internal static RectTransform Child(string name, Transform parent) { return Parts.Rect(name, parent); }

        // Insets from each edge of the parent.
        internal static void Stretch(RectTransform rt, float left, float bottom, float right, float top)
        {
            // Example: Stretch(rt, 10, 20, 30, 40) gives offsetMin (10, 20) and offsetMax (-30,
            // -40): 10 px from the left, 20 from the bottom, 30 from the right and 40 from the
            // top.
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(left, bottom);
            rt.offsetMax = new Vector2(-right, -top);
        }

        static void Corner(RectTransform rt, Vector2 corner, Vector2 position)
        {
            // Anchor and pivot share the corner, so position is the offset of that corner from the
            // parent's same corner: (1, 1) with (-56, -56) puts the top-right corner 56 px in from
            // the parent's top-right.
            rt.anchorMax = rt.pivot = corner;
            rt.anchorMin = corner;
            rt.anchoredPosition = position;
        }

        static HorizontalLayoutGroup RowLayout(GameObject go, float gap, TextAnchor align = TextAnchor.MiddleLeft)
        { return Parts.Row(go, gap, align); }

        internal static VerticalLayoutGroup ColumnLayout(GameObject go, float gap)
        {
            // Children get their width stretched and keep their own preferred height.
            VerticalLayoutGroup v = go.AddComponent<VerticalLayoutGroup>();
            v.spacing = gap;
            v.childControlWidth = v.childControlHeight = true;
            v.childForceExpandWidth = true;
            v.childForceExpandHeight = false;
            return v;
        }

        internal static LayoutElement Size(GameObject go, float width, float height)
        { return Parts.Size(go, width, height); }

        internal static TextMeshProUGUI Label(Transform parent, string name, string value, float size, Color color)
        {
            // Labels never take raycasts, so they do not steal clicks from the row or button under
            // them.
            TextMeshProUGUI t = Kit.Label(parent, name, value);
            t.fontSize = size;
            t.color = color;
            t.raycastTarget = false;
            t.alignment = TextAlignmentOptions.MidlineLeft;   // single line, vertically centred
            return t;
        }

        internal static Image Glyph(Transform parent, string glyph, float size, Color color)
        {
            // A size-by-size image of the named map marker sprite that takes no raycasts.
            RectTransform r = Child("Glyph", parent);
            Image i = r.gameObject.AddComponent<Image>();
            i.sprite = Glyphs.GetMapMarker(glyph);
            i.color = color;
            i.raycastTarget = false;
            Size(r.gameObject, size, size);
            return i;
        }

        // A glass box of constant height that fits its row of contents.
        internal static RectTransform GlassChip(string name, Transform parent)
        {
            // Fixed 30 px height from the layout element, width from its contents through the
            // preferred-size fitter, with 10 px padding either side.
            RectTransform chip = Child(name, parent);
            HudParts.PanelBox(chip, Theme.Radius).raycastTarget = false;

            RowLayout(chip.gameObject, 8f, TextAnchor.MiddleLeft).padding = new RectOffset(10, 10, 0, 0);
            Size(chip.gameObject, 0f, 30f);
            ContentSizeFitter fit = chip.gameObject.AddComponent<ContentSizeFitter>();
            fit.horizontalFit = fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            return chip;
        }

        // ----- map chrome -----
        static void BuildMapChrome(Minimap mm)
        {
            Transform root = _overlay.transform;

            if (mm.m_mapImageLarge != null) {
                RectTransform map = mm.m_mapImageLarge.rectTransform;
                // The frame is a sibling of the map image, moved first so it draws behind the map;
                // none of its graphics take raycasts, so clicks reach the map.
                _mapFrame = Child("CyriBex.MapFrame", map.parent);
                HudParts.Box(_mapFrame, Theme.PanelSolid, Theme.Border, Theme.RadiusWindow, 1f);
                foreach (Graphic g in _mapFrame.GetComponentsInChildren<Graphic>(true))
                    g.raycastTarget = false;
                _mapFrame.SetAsFirstSibling();
                _frameLayoutValid = false;
                // Copies the map's layout at once; Tick keeps it in step afterwards.
                UpdateMapFrame(mm);
            }

            // BuildMapLegend returns its bottom row, where the cursor readout and the scale sit
            // side by side.
            RectTransform legend = BuildMapLegend(mm, root);

            RectTransform cursorChip = GlassChip("CursorChip", legend);
            _cursorBiome = Label(cursorChip, "Biome", "", 13, Theme.Text);
            _cursorPos = Label(cursorChip, "Position", "", 13, Theme.TextDim);

            RectTransform zoom = Child("Zoom", root);
            _zoom = zoom;
            // Zoom buttons sit 56 px in from the top-right corner of the overlay.
            Corner(zoom, new Vector2(1, 1), new Vector2(-56, -56));
            ColumnLayout(zoom.gameObject, 6f);
            ContentSizeFitter zFit = zoom.gameObject.AddComponent<ContentSizeFitter>();
            zFit.verticalFit = zFit.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            // Plus multiplies LargeZoom by 1/1.4 and minus by 1.4, each clamped to the native
            // limits. Example: from 0.5, plus gives about 0.357 and minus 0.7.
            ZoomButton(zoom, "plus", 1f / 1.4f);
            ZoomButton(zoom, "minus", 1.4f);

            // Scale, at the same edge as biomes: ~90px of map in the current zoom.
            RectTransform scaleChip = GlassChip("Scale", legend);
            _scaleText = Label(scaleChip, "Text", "", 13, Theme.Text);
            Component line = Child("Line", scaleChip);
            Image bar = line.gameObject.AddComponent<Image>();
            bar.color = Theme.TextDim;
            bar.raycastTarget = false;
            // The line starts ScaleMax wide; UpdateChrome sets its real width every frame.
            _scaleLine = Size(line.gameObject, ScaleMax, 2f);

            // Each entry is a key label and its localised action; the last key comes from the
            // player's binding.
            List<string[]> hints = new List<string[]>();
            hints.Add(new string[] { "2×LMB", Lang.T("travel.pin", "Pin") });
            hints.Add(new string[] { "Ctrl LMB", Lang.T("travel.cross_off", "Cross off") });
            hints.Add(new string[] { "RMB", Lang.T("travel.remove", "Remove") });
            hints.Add(new string[] { "MMB", Lang.T("travel.ping", "Ping") });
            hints.Add(new string[] { MapKey(), Lang.T("travel.close", "Close") });
            _mapHints = Kit.KeyHints(root, hints, true);
            // Bottom-right, 56 px in; raycasts are off so the hints never block map clicks, and
            // PlacePinCard keeps the pin card clear of them.
            Corner(_mapHints, new Vector2(1, 0), new Vector2(-56f, 56f));
            ContentSizeFitter hintFit = _mapHints.gameObject.AddComponent<ContentSizeFitter>();
            hintFit.verticalFit = hintFit.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            foreach (Graphic g in _mapHints.GetComponentsInChildren<Graphic>(true)) g.raycastTarget = false;
            // Shown per the KeyHints preference; RefreshClock re-checks it while the map is open.
            _mapHints.gameObject.SetActive(HintsWanted);
        }

        // The native map toggle is rebindable.
        static string MapKey()
        {
            // The bound key string from the localisation instance; a missing instance, an empty
            // result or any exception falls back to "M".
            try {
                string bound = Localization.instance != null ? Localization.instance.GetBoundKeyString("Map", false) : null;
                if (!string.IsNullOrEmpty(bound)) return bound;
            } catch { }
            return "M";
        }

        static void ZoomButton(Transform parent, string glyph, float factor)
        {
            // The zoom is read and written on Minimap.instance at click time, not on the minimap
            // present when the button was built.
            KitButton b = Kit.Button(parent, null, delegate {
                Minimap mm = Minimap.instance;
                if (mm != null) mm.LargeZoom = Mathf.Clamp(mm.LargeZoom * factor, mm.m_minZoom, mm.m_maxZoom);
            }, false);
            b.Glyph = glyph;
            b.HoverName = glyph == "plus" ? Lang.T("travel.zoom_in", "Zoom in") : Lang.T("travel.zoom_out", "Zoom out");
            b.Square = true;
        }

        // Searchable list plus reusable pin actions.
        static KitPanel _panel;
        /// <summary>
        /// Clock text in the panel header, rewritten by RefreshClock from the game's day and day
        /// fraction.
        /// </summary>
        static TextMeshProUGUI _clock;
        static KitSearch _search;
        /// <summary>
        /// The search's input field, read by Typing and by the Escape handling in Tick.
        /// </summary>
        static TMP_InputField _searchInput;
        static KitButton _jumpHome, _jumpGrave, _jumpTracked;
        /// <summary>
        /// Pins the Home and Grave buttons jump to, resolved again on every panel redraw; null
        /// disables the button.
        /// </summary>
        static Minimap.PinData _homePin, _gravePin;
        static KitButton _filterSummary;
        static RectTransform _chipHost;
        /// <summary>
        /// Signature of the lines the list was last built from; null forces a full rebuild.
        /// </summary>
        static string _listKey;
        /// <summary>
        /// Kept across overlay rebuilds, so the chosen tab survives a theme or language change.
        /// </summary>
        static MapKindRules.Tab _tab = MapKindRules.Tab.Pins;

        static void BuildSidePanel(Minimap mm)
        {
            // The panel's own size fitter is turned off so the anchors below, not its contents,
            // decide its height.
            _panel = Kit.Panel(_overlay.transform, Lang.T("travel.map", "Map"), PanelWidth);
            ContentSizeFitter mapPanelFit = _panel.GetComponent<ContentSizeFitter>();
            if (mapPanelFit != null) mapPanelFit.enabled = false;

            RectTransform panel = (RectTransform)_panel.transform;
            // Anchored to the left edge over the full height: it spans x 40 to 360 and leaves 40
            // px top and bottom.
            panel.anchorMin = new Vector2(0, 0);
            panel.anchorMax = new Vector2(0, 1);
            panel.pivot = new Vector2(0, 0.5f);
            panel.offsetMin = new Vector2(Margin, Margin);
            panel.offsetMax = new Vector2(Margin + PanelWidth, -Margin);
            _clock = Label(_panel.HeadEnd, "Clock", "", 13, Theme.TextDim);

            RectTransform body = _panel.Content;
            // The query is stored and the panel marked dirty; the next Tick rebuilds the list with
            // it.
            _search = Kit.Search(body, MapRules.SearchPlaceholder(0), delegate(string q) { _query = q ?? ""; _dirty = true; });
            // The count shown by the search comes from HitCount, built with the same rules as the
            // list.
            _search.HitCount = delegate(string q) { return HitCount(q); };
            // Restores the previous query after a rebuild.
            _search.Query = _query;
            _searchInput = _search.GetComponentInChildren<TMP_InputField>(true);
            // The button index is cast straight to MapKindRules.Tab, so the labels follow the
            // enum's order.
            Kit.Segmented(body, new string[] {Lang.T("travel.pins", "Pins"), Lang.T("travel.places", "Places"), Lang.T("travel.players", "Players")}, (int)_tab,
                delegate(int i){ SetTab((MapKindRules.Tab)i); }, true);

            RectTransform filterHeading = Child("Filter heading", body);
            RowLayout(filterHeading.gameObject, 6f, TextAnchor.MiddleLeft).childForceExpandWidth = false;
            Kit.Section(filterHeading, Lang.T("travel.show", "Show"), null, false)
                .GetComponent<LayoutElement>().flexibleWidth = 1f;
            // The label is the current filter summary; clicking turns all kinds on or brings back
            // the saved set.
            _filterSummary = Kit.Button(filterHeading, MapKindRules.Summary(KindMasks), ToggleAllFilters, false);
            _filterSummary.Compact = true; _filterSummary.Ghost = true;
            _filterSummary.HoverName = Lang.T("travel.tip_filter_all", "Show all kinds or restore your previous filters.");
            _chipHost = Child("Kinds", body);
            // A fixed-column grid; cell width from MapPanelRules.FilterCell with the 6 px gap, 44
            // px tall.
            GridLayoutGroup kinds = _chipHost.gameObject.AddComponent<GridLayoutGroup>();
            kinds.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            kinds.constraintCount = MapPanelRules.FilterColumns;
            kinds.spacing = new Vector2(MapPanelRules.FilterGap, MapPanelRules.FilterGap);
            kinds.cellSize = new Vector2(MapPanelRules.FilterCell(MapPanelRules.FilterGap), MapPanelRules.FilterCellHeight);
            kinds.childAlignment = TextAnchor.MiddleLeft;
            NoMinWidth(_chipHost.gameObject);
            foreach (MapKindRules.Kind k in MapKindRules.All) {
                MapKindRules.Kind kind = k;
                // Each chip flips only its own kind through SetFilter, which also cancels the bulk
                // toggle's saved set.
                KitChip chip = Kit.Chip(_chipHost, "", delegate { SetFilter(kind, !GetFilter(kind)); });
                Kit.HoverName(chip, MapKindRules.Label(kind));
                // The chip's text label is hidden; a glyph over a count replaces it, and
                // RefreshPanel fills the count and colours.
                chip.transform.Find("Label").gameObject.SetActive(false);
                RectTransform contents = Child("Kind contents", chip.transform);
                VerticalLayoutGroup chipLayout = ColumnLayout(contents.gameObject, 1f);
                chipLayout.childForceExpandWidth = false;
                chipLayout.childAlignment = TextAnchor.MiddleCenter;
                Image icon = Glyph(contents, MapKindRules.Glyph(kind), ChipGlyph, Theme.TextDim);
                TMP_Text count = Label(contents, "Count", "", Gutter, Theme.TextDim);
                count.alignment = TextAlignmentOptions.Center;
                Chips.Add(new ChipUI { Filter = kind, Chip = chip, Glyph = icon, Count = count });
            }

            Kit.Section(body, Lang.T("travel.jump_to", "Jump to"), null, false);
            RectTransform jumps = Child("Jumps", body);
            RowLayout(jumps.gameObject, MapPanelRules.JumpGap).childForceExpandWidth = false;
            NoMinWidth(jumps.gameObject);
            // Me clears the map offset; Home and Grave jump to pins resolved in RefreshJumps;
            // Tracked jumps to the course destination.
            Jump(jumps, Lang.T("travel.me", "Me"), MapPanelRules.JumpMeWidth, delegate { CentreOnPlayer(); });
            _jumpHome = Jump(jumps, Lang.T("travel.home", "Home"), MapPanelRules.JumpHomeWidth, delegate { JumpToPin(_homePin); });
            _jumpGrave = Jump(jumps, Lang.T("travel.grave", "Grave"), MapPanelRules.JumpGraveWidth, delegate { JumpToPin(_gravePin); });
            _jumpTracked = Jump(jumps, Lang.T("travel.tracked", "Tracked"), MapPanelRules.JumpTrackedWidth, delegate { JumpToPin(_course.Destination as Minimap.PinData); });

            // The list takes the flexible height left between the sections above and the options
            // below.
            _list = Kit.List(body, 96f);
            _list.Bare = true;
            LayoutElement listFit = _list.GetComponent<LayoutElement>();
            if (listFit != null) listFit.flexibleHeight = 1f;
            Component line = Child("Rule", body);
            Image rule = line.gameObject.AddComponent<Image>();
            rule.color = Theme.Line;
            rule.raycastTarget = false;
            Size(line.gameObject, 0f, 1f);

            BuildOptions(mm, body);
        }

        static void SetTab(MapKindRules.Tab tab)
        {
            // Clearing _listKey forces a full list rebuild even if the new tab yields the same
            // line signature.
            _tab = tab;
            _listKey = null;
            _dirty = true;
        }

        static KitButton Jump(Transform parent, string label, float width, Action onClick)
        {
            KitButton b = Kit.Button(parent, label, onClick, false);
            // Small fixed-width single-line buttons; each caller passes the width for its label.
            b.Size = ButtonSize.Small; b.FixedWidth = width; b.LabelRole = TextRole.HudSecondary;
            b.UseSingleLineLabel();
            b.HoverName = label;
            return b;
        }

        static void CentreOnPlayer()
        {
            Minimap mm = Minimap.instance;
            // A zero offset centres the map on the player, since CentreOn stores offsets relative
            // to the player's position.
            if (mm != null) mm.m_mapOffset = Vector3.zero;
        }

        static Minimap.PinData JumpPin(int markIndex)
        {
            // Any index outside Marks, or a mark pointing outside ListPins, gives null;
            // RefreshPanel rebuilds both lists together, so a mark's Index is a ListPins position.
            if (markIndex < 0 || markIndex >= Marks.Count) return null;
            int source = Marks[markIndex].Index;
            return source >= 0 && source < ListPins.Count ? ListPins[source] : null;
        }

        static void RefreshJumps()
        {
            // Home and grave come from the player profile; with no game or profile both buttons
            // end up disabled.
            PlayerProfile prof = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            bool haveGrave = prof != null && prof.HaveDeathPoint();
            Vector3 grave = haveGrave ? prof.GetDeathPoint() : Vector3.zero;
            bool haveHome = prof != null && prof.HaveCustomSpawnPoint();
            Vector3 home = haveHome ? prof.GetCustomSpawnPoint() : Vector3.zero;
            // MapKindRules.Home and Grave return a mark index for the spawn or death point, which
            // JumpPin turns into a pin or null.
            _homePin = JumpPin(MapKindRules.Home(Marks, haveHome, home.x, home.z, 2f));
            _gravePin = JumpPin(MapKindRules.Grave(Marks, haveGrave, grave.x, grave.z, 2f));
            SetJumpTarget(_jumpHome, _homePin != null, Lang.T("travel.no_home_pin", "No home pin on the map"));
            SetJumpTarget(_jumpGrave, _gravePin != null, Lang.T("travel.no_grave_pin", "No grave pin on the map"));
            // Tracked is available whenever the course has a destination.
            SetJumpTarget(_jumpTracked, _course.Destination != null, Lang.T("travel.no_tracked_pin", "No pin is tracked"));
        }

        static void SetJumpTarget(KitButton button, bool available, string reason)
        {
            // A disabled button shows the reason as its tip; an enabled one shows its own label.
            button.Interactable = available;
            if (available) button.HoverName = button.Label;
            else button.ShowDisabledTip(reason);
        }

        static void JumpToPin(Minimap.PinData pin)
        {
            // Centring allows a pin hidden by the kind filter, but selection is kept only when the
            // pin is visible, so a filtered-out pin is centred without opening a card.
            if (pin == null) return;
            CentreOn(pin, true);
            SelectPin(VisiblePin(Minimap.instance, pin) ? pin : null);
        }

        static int HitCount(string query)
        {
            // Same arguments as the list, including the limit of 20; the result is the sum of the
            // Count of each header line.
            List<MapKindRules.Line> lines = MapKindRules.Lines(Marks, KindMasks, query, _tab, MapKindRules.PerKindCap);
            int n = 0;
            for (int i = 0; i < lines.Count; i++)
                if (lines[i].Header) n += lines[i].Count;
            return n;
        }

        // ----- options -----
        static void BuildOptions(Minimap mm, Transform body)
        {
            RectTransform options = Child("Options", body);
            ColumnLayout(options.gameObject, 2f);

            // Mirrors the native public-position toggle: our switch writes the native one, and
            // PositionToggleSync copies the native state back every frame.
            Toggle pub = mm.m_publicPosition;
            if (pub != null) {
                KitToggle t = Kit.Toggle(options, Lang.T("travel.visible_to_other_players", "Visible to other players"), pub.isOn, delegate(bool v) {
                    if (pub != null) pub.isOn = v;
                });
                Kit.HoverName(t, Lang.T("travel.tip_public_position", "Shows your position on other players' maps."));
                PositionToggleSync sync = t.gameObject.AddComponent<PositionToggleSync>();
                sync.Original = pub; sync.Switch = t;
            }
            // The shared-map toggle is found inside the native SharedPanel; its own text is reused
            // as the label when present.
            Transform shared = mm.m_largeRoot.transform.Find("SharedPanel");
            Toggle sharedToggle = shared != null ? shared.GetComponentInChildren<Toggle>(true) : null;
            if (sharedToggle != null) {
                TextMeshProUGUI sharedLabel = sharedToggle.GetComponentInChildren<TextMeshProUGUI>(true);
                KitToggle t = Kit.Toggle(options, sharedLabel != null && !string.IsNullOrEmpty(sharedLabel.text) ? sharedLabel.text : Lang.T("travel.shared_map", "Shared map"), sharedToggle.isOn, delegate(bool v) {
                    if (sharedToggle != null) sharedToggle.isOn = v;
                });
                Kit.HoverName(t, Lang.T("travel.tip_shared_map", "Shows pins received from a cartography table."));
                PositionToggleSync sync = t.gameObject.AddComponent<PositionToggleSync>();
                sync.Original = sharedToggle; sync.Switch = t;
                // The row is shown only while the native panel is active; RefreshClock keeps it in
                // step.
                _sharedRow = t.gameObject; _sharedPanel = shared.gameObject;
                _sharedRow.SetActive(_sharedPanel.activeSelf);
            }

            // Pin names and size write their settings rather than the map, so the Changed handlers
            // apply them and the values are stored.
            KitToggle names = Kit.Toggle(options, Lang.T("travel.pin_names", "Pin names"), _pinNames == null || _pinNames.Value, delegate(bool v) {
                if (_pinNames != null) SettingsWindow.Write(_pinNames, v ? "true" : "false");
            });
            // Disabled when the setting is missing or not editable.
            names.Interactable = _pinNames != null && _pinNames.Editable;
            Kit.HoverName(names, SettingTips.Shown("travel.map_pin_names"));

            Kit.Section(options, Lang.T("travel.pin_size", "Pin size"), null, false);
            KitSlider size = Kit.Slider(options, 32f, 64f, _pinSize != null ? _pinSize.Value : 48f, 4f, delegate(float v) {
                // Stored in invariant culture so the value parses the same under any locale.
                if (_pinSize != null) SettingsWindow.Write(_pinSize, v.ToString(CultureInfo.InvariantCulture));
            });
            size.Locked = _pinSize == null || !_pinSize.Editable;
            Kit.HoverName(size, SettingTips.Shown("travel.map_pin_size"));
        }

        // ----- cluster card -----
        const float ClusterWidth = 220f;
        const float CardWidth = 260f;

        static void BuildClusterCard()
        {
            // A tooltip panel; its centre anchors and top-left pivot let PlaceCard's anchored
            // position set its top-left corner relative to the overlay centre.
            _clusterCard = Kit.Panel(_overlay.transform, null, ClusterWidth);
            _clusterCard.Tooltip = true;
            ((RectTransform)_clusterCard.transform).anchorMin = ((RectTransform)_clusterCard.transform).anchorMax = new Vector2(0.5f, 0.5f);
            ((RectTransform)_clusterCard.transform).pivot = new Vector2(0, 1);
            // Keeps the card open while the pointer is over it; leaving starts the close delay
            // unless it is pinned.
            _clusterCard.gameObject.AddComponent<ClusterCardHover>();
            _clusterTitle = Kit.Section(_clusterCard.Content, MapRules.ClusterTitle(0), null, false);
            _clusterList = Kit.List(_clusterCard.Content, 32f);
            _clusterList.Bare = true;
            // Hidden until a cluster is hovered or clicked.
            _clusterCard.gameObject.SetActive(false);
        }

        // ----- selected-pin card -----
        static void BuildPinCard()
        {
            _pinCard = Kit.Panel(_overlay.transform, null, CardWidth);
            RectTransform card = (RectTransform)_pinCard.transform;
            // Same anchoring as the cluster card, so PlaceCard serves both.
            card.anchorMin = card.anchorMax = new Vector2(0.5f, 0.5f);
            card.pivot = new Vector2(0, 1);

            RectTransform head = Child("Head", _pinCard.Content);
            RowLayout(head.gameObject, 8f);
            // The glyph name and marker start as "pin" and null, matching what SetCardGlyph
            // compares against.
            _pinCardGlyph = Glyph(head, "pin", RowGlyph, Theme.TextDim);
            _pinCardGlyphName = "pin";
            _pinCardMarker = null;
            _pinCardName = Label(head, "Name", "", Theme.FontSize, Theme.Heading);
            Kit.WrapText(_pinCardName);
            _pinCardCoords = Label(_pinCard.Content, "Coords", "", 13, Theme.TextDim);

            RectTransform buttons = Child("Buttons", _pinCard.Content);
            RowLayout(buttons.gameObject, 8f).childForceExpandWidth = true;
            // Remove and Ping share one row; UpdatePinCard hides the row while editing or when
            // only an undo is offered.
            _removeButton = Kit.Button(buttons, Lang.T("travel.remove", "Remove"), RemoveSelected, false);
            _removeButton.Size = ButtonSize.Small; _removeButton.Fit = false;
            KitButton ping = Kit.Button(buttons, Lang.T("travel.ping", "Ping"), PingSelected, true);
            ping.Size = ButtonSize.Small; ping.Fit = false;

            // Hidden until RefreshGoButton finds a selected pin and a travel mode other than Off.
            _goButton = Kit.Button(_pinCard.Content, Lang.T("travel.go_here", "Go here"), GoSelected, false);
            _goButton.Size = ButtonSize.Small; _goButton.Fit = false;
            _goButton.gameObject.SetActive(false);
            _editButton = Kit.Button(_pinCard.Content, Lang.T("travel.edit", "Edit"), BeginEdit, false);
            _editButton.Size = ButtonSize.Small; _editButton.Fit = false;
            _trackButton = Kit.Button(_pinCard.Content, Lang.T("travel.track", "Track"), TrackSelected, true);
            _trackButton.Size = ButtonSize.Small; _trackButton.Fit = false;
            _undoButton = Kit.Button(_pinCard.Content, Lang.T("travel.undo", "Undo"), UndoRemoval, false);
            _undoButton.Size = ButtonSize.Small; _undoButton.Fit = false;

            // The edit block holds a name field, one slot per placeable type and Cancel and Save;
            // BeginEdit fills it and UpdatePinCard shows it.
            _editBlock = Child("Edit", _pinCard.Content).gameObject;
            ColumnLayout(_editBlock, 8f);
            RectTransform nameField = Child("Name", _editBlock.transform);
            Size(nameField.gameObject, 0f, 30f);
            _editField = Kit.TextField(nameField, "", null);
            _editField.Fill = true;

            RectTransform icons = Child("Icons", _editBlock.transform);
            RowLayout(icons.gameObject, 6f);
            EditSlots.Clear();
            Minimap mm = Minimap.instance;
            // Slot i stands for MapRules.PlaceableTypes[i]; BeginEdit and ChooseEditType rely on
            // that order to mark the chosen one.
            foreach (int t in MapRules.PlaceableTypes) {
                int type = t;
                KitSlot slot = Kit.Slot(icons, SlotSize.Small);
                // Without a minimap now the icon stays empty; BeginEdit fills it in later.
                slot.Icon = mm != null ? mm.GetSprite((Minimap.PinType)type) : null;
                slot.OnClick = delegate { ChooseEditType(type); };
                EditSlots.Add(slot);
            }

            RectTransform editButtons = Child("EditButtons", _editBlock.transform);
            RowLayout(editButtons.gameObject, 8f).childForceExpandWidth = true;
            KitButton cancel = Kit.Button(editButtons, Lang.T("travel.cancel", "Cancel"), CancelEdit, false);
            cancel.Size = ButtonSize.Small; cancel.Fit = false;
            KitButton save = Kit.Button(editButtons, Lang.T("travel.save", "Save"), SaveEdit, true);
            save.Size = ButtonSize.Small; save.Fit = false;

            _editBlock.SetActive(false);
            _pinCard.gameObject.SetActive(false);
        }

        static GameObject _sharedRow;         // our row for the native Shared map toggle
        /// <summary>
        /// The native SharedPanel, whose active state decides whether our shared-map row shows.
        /// </summary>
        static GameObject _sharedPanel;
        /// <summary>
        /// Whether the native icon pickers are currently revealed; ShowPickers writes only on a
        /// change.
        /// </summary>
        static bool _pickersShown;

        // ----- cursor readout -----
        static TextMeshProUGUI _cursorBiome, _cursorPos, _scaleText;
        /// <summary>
        /// Layout element of the scale bar; its preferred and minimum widths are set together in
        /// UpdateChrome.
        /// </summary>
        static LayoutElement _scaleLine;
        /// <summary>
        /// _clusterAnchor is the first member of the opened cluster; clusters are rebuilt on every
        /// pin pass, so that pin is how UpdateClustersAndBadges finds the same group again.
        /// _highlightPin is the cluster member hovered in the card.
        /// </summary>
        static Minimap.PinData _clusterAnchor, _highlightPin;
        /// <summary>
        /// The cluster card row under the pointer; UpdateClusterCard re-highlights its pin after
        /// rebinding.
        /// </summary>
        static RowUI _highlightRow;
        const float BadgeSize = 40f;
        /// <summary>
        /// A card opened by a click stays until closed; one opened by hover closes after the exit
        /// delay.
        /// </summary>
        static bool _clusterPinned;
        static KitPanel _clusterCard;
        static KitSection _clusterTitle;
        static KitList _clusterList;
        static PinClusters.Cluster _hoveredCluster;
        /// <summary>
        /// World position of the badge the card belongs to; the card is placed from it.
        /// </summary>
        static Vector3 _hoverAt;
        /// <summary>
        /// Time at which an unpinned card closes; 0 means no close is pending.
        /// </summary>
        static float _hoverExitAt;

        /// <summary>
        /// What the cluster card last drew; UpdateClusterCard skips rebinding while all of these
        /// still match and nothing is dirty.
        /// </summary>
        static PinClusters.Cluster _shownCluster;
        static Minimap.PinData _shownSelected;
        static int _shownCount, _shownState;
        static Vector3 _shownPlayer, _shownAt;
        static KitList _list;                 // the soft-cap list under the search field
        /// <summary>
        /// Next times the panel and the timers may refresh; 0 makes the next Tick run them.
        /// </summary>
        static float _refreshAt, _timerAt;
        /// <summary>
        /// Forces the next Tick to redraw the panel even when the signature is unchanged.
        /// </summary>
        static bool _dirty;
        const float RefreshEvery = 0.25f;
        /// <summary>
        /// Rows counted for the cluster list's height; longer lists keep that height.
        /// </summary>
        const int ClusterRowsShown = 6;
        /// <summary>
        /// Hash of the pin state from PanelSignature at the last refresh; an equal hash means only
        /// the clock needs updating.
        /// </summary>
        static long _panelSignature;
        /// <summary>
        /// False until the panel is drawn once for this overlay.
        /// </summary>
        static bool _panelDrawn;

        static KitPanel _pinCard, _popover;
        static RectTransform _mapHints;
        /// <summary>
        /// Last place the pin card was put, in overlay space; the undo-only card reuses it once
        /// shown.
        /// </summary>
        static Vector3 _pinCardAt;
        static Image _pinCardGlyph;
        static string _pinCardGlyphName;
        static Sprite _pinCardMarker;
        static TextMeshProUGUI _pinCardName, _pinCardCoords;
        static KitButton _removeButton, _goButton, _editButton, _trackButton, _undoButton;
        static GameObject _editBlock;
        static KitTextField _editField;
        static int _editType;
        static Minimap.PinData _editPin;
        static bool _editing;
        /// <summary>
        /// Set only around removals that should offer undo; the RemovePin(PinData) prefix records
        /// the pin and clears it.
        /// </summary>
        static bool _captureRemoval;
        /// <summary>
        /// Tracked destination and the undo entry for the last removal, handled only through
        /// PinCardRules.
        /// </summary>
        static PinCardRules.Course _course;
        /// <summary>
        /// Content the card last drew; UpdatePinCard rewrites the texts only when one of these
        /// differs, and null forces a rewrite.
        /// </summary>
        static Minimap.PinData _cardPin;
        static string _cardName;
        static PlatformUserID _cardAuthor;
        static int _cardType;
        static Vector3 _cardPos;
        static Vector3 _cardPlayer;
        static readonly List<ChipUI> Chips = new List<ChipUI>();
        static readonly List<RowUI> Rows = new List<RowUI>();
        static readonly List<Minimap.PinData> ListPins = new List<Minimap.PinData>();   // Entries index to this
        /// <summary>
        /// Entries[i].Index is a ListPins position.
        /// </summary>
        static readonly List<MapRules.PinEntry> Entries = new List<MapRules.PinEntry>();
        /// <summary>
        /// One mark per entry with role, position and tracked flag; the list lines, counts and jump
        /// targets come from these.
        /// </summary>
        static readonly List<MapKindRules.Mark> Marks = new List<MapKindRules.Mark>();
        static string _query = "";
        static int _listCount = -1;                   // last Recount; suppresses a feedback rebuild
        // Pin name to pin, and the names of pins hidden by overlap.
        static readonly Dictionary<GameObject, Minimap.PinData> PinsByName = new Dictionary<GameObject, Minimap.PinData>();
        /// <summary>
        /// Parallel to PinNames: PinNameObjects[name.Index] is the object a culled name hides.
        /// </summary>
        static readonly List<GameObject> PinNameObjects = new List<GameObject>();
        static readonly List<MapRules.PinName> PinNames = new List<MapRules.PinName>();
        static readonly HashSet<GameObject> OverlappingPinNames = new HashSet<GameObject>();
        /// <summary>
        /// Screen rectangles of the visible chrome, which pin names and timers must not overlap.
        /// </summary>
        static readonly List<MapRules.PinName> ChromeBounds = new List<MapRules.PinName>(6);
        /// <summary>
        /// Corner buffer reused by ScreenBounds so each call avoids an allocation.
        /// </summary>
        static readonly Vector3[] ScreenCorners = new Vector3[4];
        /// <summary>
        /// The minimap NoteSession saw last; a change away from a non-null one counts as a new
        /// world.
        /// </summary>
        static Minimap _sessionMap;
        /// <summary>
        /// The pin currently enlarged as tracked, so its scale can be reset when tracking moves.
        /// </summary>
        static Minimap.PinData _marked;
        /// <summary>
        /// Pins folded into a cluster badge; their markers are hidden through MapRules.HidePin
        /// unless highlighted.
        /// </summary>
        static readonly HashSet<Minimap.PinData> FoldedPins = new HashSet<Minimap.PinData>();
        static Minimap.PinData _popPin;
        /// <summary>
        /// The minimap that opened the popover, used for cleanup even if Minimap.instance has
        /// changed.
        /// </summary>
        static Minimap _popMap;
        static KitTextField _popField;
        static int _popType;
        /// <summary>
        /// Set after the first lookup attempt, whether or not the dungeon type was found, so
        /// reflection runs once.
        /// </summary>
        static bool _dungeonBound;
        /// <summary>
        /// Delegates bound by name from another assembly; each stays null when its method is
        /// absent.
        /// </summary>
        static Func<float, float, ValueTuple<long, uint, string>> _dungeonNote;
        static Action _dungeonSend, _dungeonForget;
        /// <summary>
        /// Native icon picker groups kept for gamepad players.
        /// </summary>
        static CanvasGroup[] _pickers = new CanvasGroup[0];
        static bool _searchWasFocused;                // ZInput only exposes the current frame at LateUpdate
        /// <summary>
        /// Badge buttons and their hover components, pooled by index; BadgeHovers[i] belongs to
        /// BadgePool[i].
        /// </summary>
        static readonly List<KitButton> BadgePool = new List<KitButton>();
        static readonly List<ClusterBadgeHover> BadgeHovers = new List<ClusterBadgeHover>();
        /// <summary>
        /// VisiblePins and ClusterInput are parallel: cluster member indices point into both.
        /// </summary>
        static readonly List<Minimap.PinData> VisiblePins = new List<Minimap.PinData>();
        static readonly List<PinClusters.Pin> ClusterInput = new List<PinClusters.Pin>();
        static readonly PinClusters.Workspace Clusters = new PinClusters.Workspace();
        /// <summary>
        /// Reused buffers for the sorted cluster members and their distances.
        /// </summary>
        static readonly List<int> OrderedClusterMembers = new List<int>();
        static readonly List<float> ClusterMemberDistances = new List<float>();
        /// <summary>
        /// Pooled rows of the cluster card, reused by position.
        /// </summary>
        static readonly List<RowUI> ClusterRows = new List<RowUI>();
        static readonly List<KitSlot> EditSlots = new List<KitSlot>();
        static readonly List<KitSlot> PopSlots = new List<KitSlot>();
        /// <summary>
        /// Native pin size recorded before the first change; -1 means none recorded.
        /// </summary>
        static float _nativePinSize = -1f;

        // ----- layout -----
        internal const float PanelWidth = 320f;
        /// <summary>
        /// Gutter doubles as the small font size for counts, swatch labels and timers.
        /// </summary>
        const float Gutter = 12f;
        /// <summary>
        /// 40 + 320 + 12 = 372 px from the left edge, where the map and the cards' left bound
        /// begin.
        /// </summary>
        const float MapLeft = Margin + PanelWidth + Gutter;   // clear of the panel
        /// <summary>
        /// Extra gap from the map edge used when placing the legend and bounding the cards.
        /// </summary>
        const float Inset = 16f;
        const float ChipGap = 6f;
        const float ChipGlyph = 20f;
        const float RowGlyph = 16f;

        // Scale bar roughly 90px of map in the current zoom.
        const float ScaleMax = 90f;
        /// <summary>
        /// Gap between a card and its anchor point, also used as the rim glyph's size.
        /// </summary>
        const float CardGap = 18f;

        // ----- selection -----
        static Minimap.PinData _selectedPin;
        static Setting<bool> _mapPinTravel;
        public static void PingSelected()
        {
            // Pinging, like the other card actions, first settles the course state through
            // PinCardRules.Take.
            _course = PinCardRules.Take(_course);
            if (_selectedPin != null && Chat.instance != null)
                Chat.instance.SendPing(_selectedPin.m_pos);
        }

        static void GoSelected()
        {
            Minimap mm = Minimap.instance;
            // Refuses unless the large map is open and the pin is still in the native list and
            // would be shown on the card.
            if (mm == null || mm.m_mode != Minimap.MapMode.Large || _selectedPin == null ||
                mm.m_pins == null || !mm.m_pins.Contains(_selectedPin) || !CardPinVisible(mm, _selectedPin)) return;
            _course = PinCardRules.Take(_course);
            // GoHere gets the position and whether the type is a listed one; on success the map
            // drops to small mode.
            if (MapPinTravel.GoHere(_mapPinTravel, _selectedPin.m_pos, MapRules.IsListed((int)_selectedPin.m_type)))
                mm.SetMapMode(Minimap.MapMode.Small);
        }

        static void OnMapPinTravelChanged()
        {
            Minimap mm = Minimap.instance;
            if (mm == null || mm.m_mode != Minimap.MapMode.Large) return;
            // A selected pin that does not pass the filters, and so was only selectable in Player
            // travel mode, is deselected once the mode is anything else.
            if (_selectedPin != null && !VisiblePin(mm, _selectedPin) && MapPinTravel.Mode(_mapPinTravel) != MapPinTravelMode.Player)
                SelectPin(null);
            RefreshGoButton();
        }

        static void RefreshGoButton()
        {
            if (_goButton == null) return;
            // Go shows for a selected pin only outside editing and naming, and while travel is not
            // Off.
            bool shown = _selectedPin != null && !_editing && _popover == null &&
                MapPinTravel.Mode(_mapPinTravel) != MapPinTravelMode.None;
            SetVisible(_goButton.gameObject, shown);
        }

        public static void RemoveSelected()
        {
            Minimap mm = Minimap.instance;
            // Only listed types outside the Players kind can be removed.
            if (_selectedPin == null || mm == null || !CanRemove(_selectedPin)) return;
            // The flag lets the RemovePin(PinData) prefix record the pin for undo; it is cleared
            // again afterwards in case that prefix did not run.
            _captureRemoval = true;
            mm.RemovePin(_selectedPin);
            _captureRemoval = false;
            _selectedPin = null; _editing = false; _dirty = true;
            // Refreshes the card so it switches to the undo offer.
            UpdatePinCard(mm);
        }

        static void TrackSelected()
        {
            // Only types PinCardRules.CanTrack accepts.
            if (_selectedPin == null || !PinCardRules.CanTrack((int)_selectedPin.m_type)) return;
            _course = PinCardRules.Take(_course);
            // On the tracked pin the card labels this button Stop tracking; the same Track call is
            // what RememberRemoval and ReleaseIfTracked use to let a destination go.
            _course = PinCardRules.Track(_course, _selectedPin);
            SyncTracked();
            Minimap mm = Minimap.instance;
            // A pin pass makes MarkTracked scale and tint the new destination.
            if (mm != null) mm.m_pinUpdateRequired = true;
        }
        static void SyncTracked()
        {
            // The compass receives the destination, or null when nothing is tracked; _dirty
            // redraws rows so the accent moves.
            CompassPins.SetTracked(_course.Destination as Minimap.PinData);
            _dirty = true;
        }

        static void BeginEdit()
        {
            // The pin can close under us: then there is nothing to edit.
            Minimap.PinData pin = _selectedPin;
            Minimap mm = Minimap.instance;
            // Only pins CanEditPin allows; see there for the rule on authored names.
            if (pin == null || mm == null || !CanEditPin(pin)) return;
            _course = PinCardRules.Take(_course);
            _editing = true;
            // _editPin ties the edit to this pin; UpdatePinCard ends editing if the selection
            // moves.
            _editPin = pin;
            _editType = (int)pin.m_type;
            // Updating the card first makes the edit block visible before the field is filled and
            // focused.
            UpdatePinCard(mm);
            if (_editField != null) {
                _editField.Value = pin.m_name ?? "";
                // The native name input's limit, when positive, caps our field too.
                if (mm.m_nameInput != null && mm.m_nameInput.characterLimit > 0)
                    _editField.MaxLength = mm.m_nameInput.characterLimit;
                _editField.Focus();
            }
            // Slots missing an icon from BuildPinCard get one now, and the slot matching the pin's
            // type is marked.
            for (int i = 0; i < EditSlots.Count && i < MapRules.PlaceableTypes.Length; i++) {
                if (EditSlots[i] == null) continue;
                if (EditSlots[i].Icon == null) EditSlots[i].Icon = mm.GetSprite((Minimap.PinType)MapRules.PlaceableTypes[i]);
                EditSlots[i].Chosen = MapRules.PlaceableTypes[i] == _editType;
            }
        }

        static void ChooseEditType(int type)
        {
            // Only the pending type changes; the pin itself changes on Save.
            _editType = type;
            for (int i = 0; i < EditSlots.Count && i < MapRules.PlaceableTypes.Length; i++)
                if (EditSlots[i] != null) EditSlots[i].Chosen = MapRules.PlaceableTypes[i] == type;
            // Choosing keeps the name in hand rather than dropping it back to the map.
            if (_editField != null) _editField.Focus();
        }

        static void CancelEdit()
        {
            // UpdatePinCard hides the edit block on its next call, which Tick makes every frame.
            _editing = false;
        }

        static void SaveEdit()
        {
            Minimap mm = Minimap.instance;
            Minimap.PinData pin = _selectedPin;
            // Editing ends first, so every early return below also leaves edit mode.
            _editing = false;
            // The selected pin may have been removed meanwhile; then nothing is saved.
            if (mm == null || pin == null || mm.m_pins == null || !mm.m_pins.Contains(pin)) return;
            // 0 when there is no native input.
            int characterLimit = mm.m_nameInput != null ? mm.m_nameInput.characterLimit : 0;
            string author = pin.m_author.IsValid ? pin.m_author.ToString() : "";
            // PinCardRules.Apply decides the final name, type and checked state; a result that is
            // not Ok saves nothing.
            PinCardRules.Edit edit = PinCardRules.Apply(CanEditPin(pin),
                _editField != null ? _editField.Value : "", _editType, characterLimit, pin.m_checked, pin.m_ownerID, author);
            if (!edit.Ok) return;
            pin.m_name = edit.Name;
            pin.m_type = (Minimap.PinType)edit.Type;
            pin.m_icon = mm.GetSprite(pin.m_type);
            pin.m_checked = edit.Checked;
            // Sprite and name objects are updated, the mark role recovered for the new type, and
            // _cardPin cleared so the card redraws.
            RewritePinText(mm, pin);
            MapMarks.Recover(pin);
            RefreshPins();
            _cardPin = null; _dirty = true;
        }

        static void UndoRemoval()
        {
            Minimap mm = Minimap.instance;
            // Expires the undo by age first, passing whether the large map is open; a stale entry
            // leaves nothing to restore.
            _course = PinCardRules.ExpireUndo(_course, Time.unscaledTime, mm != null && mm.m_mode == Minimap.MapMode.Large);
            if (_course.Undo == null) return;
            PinCardRules.Removed entry = _course.Undo.Value;
            // The entry is taken out of the course before the pin is added again.
            _course = PinCardRules.Take(_course);
            if (mm == null) return;
            // Same content, new pin.
            PlatformUserID author = String.IsNullOrEmpty(entry.Author) ? PlatformUserID.None : new PlatformUserID(entry.Author);
            // An empty stored author becomes PlatformUserID.None. The restored pin is selected,
            // which opens its card.
            Minimap.PinData restored = mm.AddPin(new Vector3(entry.X, entry.Y, entry.Z), (Minimap.PinType)entry.Type,
                entry.Name ?? "", entry.Save, entry.Checked, entry.Owner, author);
            _dirty = true;
            SelectPin(restored);
        }

        static void RememberRemoval(Minimap.PinData pin)
        {
            if (pin == null) return;
            // Everything needed to add the pin again is copied and stamped with the current
            // unscaled time for expiry.
            _course = PinCardRules.Remember(_course, new PinCardRules.Removed {
                Name = pin.m_name ?? "", Type = (int)pin.m_type,
                X = pin.m_pos.x, Y = pin.m_pos.y, Z = pin.m_pos.z, Checked = pin.m_checked,
                Save = pin.m_save, Owner = pin.m_ownerID,
                Author = pin.m_author.IsValid ? pin.m_author.ToString() : "" }, Time.unscaledTime);
            // Removing the tracked pin releases tracking, and any transport marker attached to it
            // is detached.
            if (_course.Destination == pin) _course = PinCardRules.Track(_course, pin);
            SyncTracked();
            TransportMarkers.Detach(pin);
            _editing = false; _dirty = true;
        }

        internal static void ReleaseIfTracked(Minimap.PinData pin)
        {
            // Called from other files; SyncTracked runs whether or not the pin was tracked.
            if (pin != null && _course.Destination == pin) _course = PinCardRules.Track(_course, pin);
            SyncTracked();
        }
        internal static void RewritePinText(Minimap mm, Minimap.PinData pin)
        {
            if (mm == null || pin == null) return;
            // The icon sprite is brought in line with m_icon.
            if (pin.m_iconElement != null && pin.m_icon != null) pin.m_iconElement.sprite = pin.m_icon;
            // Empty name: the name object is destroyed and the name data dropped. No data: new
            // name data is made. Otherwise the old name object is destroyed. The pin update
            // requested last makes the native pin pass run again.
            if (string.IsNullOrEmpty(pin.m_name)) {
                if (pin.m_NamePinData != null && pin.m_NamePinData.PinNameGameObject != null)
                    UnityEngine.Object.Destroy(pin.m_NamePinData.PinNameGameObject);
                pin.m_NamePinData = null;
            } else if (pin.m_NamePinData == null) {
                pin.m_NamePinData = new Minimap.PinNameData(pin);
            } else if (pin.m_NamePinData.PinNameGameObject != null) {
                UnityEngine.Object.Destroy(pin.m_NamePinData.PinNameGameObject);
            }
            mm.m_pinUpdateRequired = true;
        }

        static bool CanRemove(Minimap.PinData pin)
        {
            return MapRules.IsListed((int)pin.m_type) && MapKindRules.Of((int)pin.m_type, RoleOf(pin)) != MapKindRules.Kind.Players;
        }

        public static void SelectPin(Minimap.PinData pin)
        {
            // Any selection change settles the course state first.
            _course = PinCardRules.Take(_course);
            Minimap mm = Minimap.instance;
            // A pin the filters do not show is kept only when its native marker is shown, its type
            // is not listed by MapKindRules, and travel mode is Player; a null pin stays null.
            if (!VisiblePin(mm, pin)) {
                if (!NativePinShown(pin) || MapKindRules.Listed((int)pin.m_type) || MapPinTravel.Mode(_mapPinTravel) != MapPinTravelMode.Player) pin = null;
            }
            _selectedPin = pin;
            _dirty = true;
            // The pin pass re-runs so protection and highlight follow the new selection.
            if (mm != null) { mm.m_pinUpdateRequired = true; UpdatePinCard(mm); }
        }

        static void CentreOn(Minimap.PinData pin, bool allowHidden = false)
        {
            Minimap mm = Minimap.instance;
            Player player = Player.m_localPlayer;
            // Without a player there is no reference point. allowHidden lets kind-filtered pins
            // through, which the jump buttons need.
            if (mm == null || player == null || !(allowHidden ? AvailablePin(mm, pin) : VisiblePin(mm, pin))) return;
            // Offset is relative to the player. Example: player at (100, 0, 50), pin at (300, 0,
            // -50): offset (200, 0, -100).
            mm.m_mapOffset = pin.m_pos - player.transform.position;
        }

        // ----- click handling -----
        public static void OnMapClick(Vector3 worldPos)
        {
            Minimap mm = Minimap.instance;
            if (mm == null) return;
            // Any click on the map closes the cluster card first.
            CloseClusterCard();
            // The pick radius grows with zoom. Example: m_removeRadius 10 and LargeZoom 0.5 give a
            // radius of 10; at LargeZoom 1 it is 20.
            float range = mm.m_removeRadius * (mm.LargeZoom * 2f);
            Minimap.PinData pin = mm.GetClosestPin(worldPos, range, true);
            // In Player travel mode, unsaved pins with a shown marker also compete and the nearest
            // in flat distance wins; with no native hit they must come closer than the radius.
            if (MapPinTravel.Mode(_mapPinTravel) == MapPinTravelMode.Player && mm.m_pins != null) {
                float distance = pin == null ? range : FlatDistance(worldPos, pin.m_pos);
                foreach (Minimap.PinData candidate in mm.m_pins) {
                    if (candidate == null || candidate.m_save || !NativePinShown(candidate)) continue;
                    float candidateDistance = FlatDistance(worldPos, candidate.m_pos);
                    if (candidateDistance < distance) { pin = candidate; distance = candidateDistance; }
                }
            }
            // A miss selects null, which closes the card unless an undo is offered.
            SelectPin(pin);
        }

        static void UpdatePinCard(Minimap mm)
        {
            // Undo expiry is checked on every call, which Tick makes each frame.
            _course = PinCardRules.ExpireUndo(_course, Time.unscaledTime, mm.m_mode == Minimap.MapMode.Large);
            if (_pinCard == null) return;

            if (_selectedPin != null) {
                // A selection gone from the native list or no longer card-visible is dropped and
                // editing ends.
                if (mm.m_pins == null || !mm.m_pins.Contains(_selectedPin) || !CardPinVisible(mm, _selectedPin)) {
                    _selectedPin = null; _editing = false;
                }
            }
            // Editing belongs to _editPin; a changed selection ends it.
            if (_selectedPin != _editPin) { _editing = false; _editPin = _selectedPin; }

            bool recoverable = _course.Undo != null;
            // The card shows for a selected pin or a pending undo, and never while the naming
            // popover is open.
            bool visible = (_selectedPin != null || recoverable) && _popover == null;
            bool shown = _pinCard.gameObject.activeSelf;
            SetChromeVisible(_pinCard, visible);
            if (!visible) { _cardPin = null; return; }

            // In edit mode only the edit block shows; the name row, coordinates and action buttons
            // hide.
            bool editing = _editing && _selectedPin != null;
            SetVisible(_editBlock, editing);
            SetVisible(_pinCardName != null ? _pinCardName.transform.parent.gameObject : null, !editing);
            SetVisible(_pinCardCoords != null ? _pinCardCoords.gameObject : null, _selectedPin != null && !editing);
            bool resolvedPin = _selectedPin != null && !editing;
            if (_removeButton != null) SetVisible(_removeButton.transform.parent.gameObject, resolvedPin);
            if (!resolvedPin) { _cardPin = null; if (_goButton != null) SetVisible(_goButton.gameObject, false); }
            if (_editButton != null && !resolvedPin) SetVisible(_editButton.gameObject, false);
            if (_trackButton != null && !resolvedPin) SetVisible(_trackButton.gameObject, false);
            // Undo shows whenever an undo is pending and the card is not in edit mode.
            if (_undoButton != null) SetVisible(_undoButton.gameObject, recoverable && !editing);

            // Undo-only card: the removed pin's name and kind glyph are shown; it is placed at the
            // pointer the first time it appears and keeps that place afterwards.
            if (!editing && _selectedPin == null) {
                PinCardRules.Removed restored = _course.Undo.Value;
                string restoredName = DisplayPinName(restored.Name, TravelNames.Author(restored.Author));
                // An empty name falls back to the localised "Pin".
                if (String.IsNullOrEmpty(restoredName)) restoredName = Lang.T("travel.pin", "Pin");
                SetText(_pinCardName, MapRules.DisplayName(restoredName, restored.Type));
                SetCardGlyph(MapKindRules.Glyph(MapKindRules.Of(restored.Type, MapKindRules.Role.None)), null);
                if (!shown) { Vector2 pointer; RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform)_overlay.transform, ZInput.pointerPosition, null, out pointer); _pinCardAt = pointer; }
                PlacePinCard(_pinCardAt);
                return;
            }
            // While editing, the card follows the pin; a pin without a UI element aims at the
            // overlay's top-right corner, and PlacePinCard keeps the card inside the map.
            if (editing) { RectTransform overlayRoot = (RectTransform)_overlay.transform; PlacePinCard(_selectedPin.m_uiElement != null ? overlayRoot.InverseTransformPoint(_selectedPin.m_uiElement.position) : new Vector3(overlayRoot.rect.xMax, overlayRoot.rect.yMax, 0f)); return; }
            // The Go button is recomputed when the card switches to another pin.
            if (_selectedPin != _cardPin) RefreshGoButton();

            bool canEdit = CanEditPin(_selectedPin);
            if (_editButton.gameObject.activeSelf != canEdit) _editButton.gameObject.SetActive(canEdit);

            bool canTrack = PinCardRules.CanTrack((int)_selectedPin.m_type);
            if (_trackButton.gameObject.activeSelf != canTrack) _trackButton.gameObject.SetActive(canTrack);
            string trackLabel = _course.Destination == _selectedPin ? Lang.T("travel.stop_tracking", "Stop tracking") : Lang.T("travel.track", "Track");
            if (_trackButton.Label != trackLabel) _trackButton.Label = trackLabel;

            int selectedType = (int)_selectedPin.m_type;
            Vector3 player = PlayerPosition();
            // The name is compared by reference, so an equal but new string also rewrites; the
            // player's position is included because the distance text depends on it.
            if (_selectedPin != _cardPin || (object)_selectedPin.m_name != (object)_cardName || _selectedPin.m_author != _cardAuthor ||
                selectedType != _cardType || _selectedPin.m_pos != _cardPos || player != _cardPlayer) {
                _cardPin = _selectedPin; _cardName = _selectedPin.m_name; _cardAuthor = _selectedPin.m_author; _cardType = selectedType; _cardPos = _selectedPin.m_pos; _cardPlayer = player;
                SetText(_pinCardName, MapRules.DisplayName(DisplayPinName(_selectedPin.m_name, _selectedPin.m_author), selectedType));
                SetText(_pinCardCoords, MapRules.FormatPinCoords(_selectedPin.m_pos.x, _selectedPin.m_pos.z) + "   " + MapRules.FormatDistance(FlatDistance(player, _selectedPin.m_pos)));
                // Transport markers and unlisted types show their own sprite; other pins use the
                // kind glyph.
                Sprite marker = TransportMarkers.IsMarker(_selectedPin) || !MapRules.IsListed(selectedType) ? _selectedPin.m_icon : null;
                SetCardGlyph(MapKindRules.Glyph(MapKindRules.Of(selectedType, _selectedPin != null ? RoleOf(_selectedPin) : MapKindRules.Role.None)), marker);
            }
            bool canRemove = CanRemove(_selectedPin);
            if (_removeButton.Interactable != canRemove) _removeButton.Interactable = canRemove;

            RectTransform root = (RectTransform)_overlay.transform;
            PlacePinCard(_selectedPin.m_uiElement != null ? root.InverseTransformPoint(_selectedPin.m_uiElement.position) : new Vector3(root.rect.xMax, root.rect.yMax, 0f));
        }

        static void SetCardGlyph(string name, Sprite marker)
        {
            // Nothing changes when both the glyph name and the marker match what is shown.
            if (_pinCardGlyph == null || (_pinCardGlyphName == name && _pinCardMarker == marker)) return;
            _pinCardGlyphName = name;
            _pinCardMarker = marker;
            _pinCardGlyph.sprite = marker != null ? marker : Glyphs.GetMapMarker(name);
            // Native marker sprites keep their aspect; glyphs fill the square.
            _pinCardGlyph.preserveAspect = marker != null;
        }

        // Lands beside the pin, and always fully inside the map, clear of the panel.
        static void PlacePinCard(Vector3 at)
        {
            _pinCardAt = at;
            // The visible key hints' preferred height goes to PlaceCard so the card stays clear of
            // them.
            float hintsHeight = _mapHints != null && _mapHints.gameObject.activeSelf
                ? LayoutUtility.GetPreferredHeight(_mapHints) : 0f;
            PlaceCard((RectTransform)_pinCard.transform, at, hintsHeight);
        }

        static void PlaceCard(RectTransform card, Vector3 at, float hintsHeight = 0f)
        {
            // Bounds in overlay space: left past the panel, the rest inside the margin, each with
            // a 16 px inset. Example, a 1920 by 1080 overlay centred on its pivot: left -960 + 372
            // + 16 = -572, bottom -540 + 56 = -484, right 904, top 484.
            Rect overlay = ((RectTransform)_overlay.transform).rect;
            float left = overlay.xMin + MapLeft + Inset;
            float bottom = overlay.yMin + Margin + Inset;
            float right = overlay.xMax - Margin - Inset;
            float top = overlay.yMax - Margin - Inset;
            float x, y;
            // MapRules.PlaceCard works out the anchored position from the card size and the 18 px
            // gap; it is written only when it differs.
            MapRules.PlaceCard(at.x, at.y, card.rect.width, card.rect.height, CardGap, left, bottom, right, top, out x, out y, hintsHeight);
            Vector2 anchored = new Vector2(x, y);
            if (card.anchoredPosition != anchored) card.anchoredPosition = anchored;
        }

        // ----- naming popover -----
        static void OpenPopover(Minimap mm)
        {
            // Any earlier popover closes first; on gamepad or touch the native name input is left
            // in charge.
            ClosePopover();
            if (ZInput.IsGamepadActive() || ZInput.IsTouchActive()) return;
            Minimap.PinData pin = mm.m_namePin;
            if (pin == null || _overlay == null) return;
            // The native input is hidden, but the pin being named stays the native m_namePin,
            // which TickPopover watches.
            if (mm.m_nameInput != null) mm.m_nameInput.gameObject.SetActive(false);
            _popPin = pin; _popMap = mm;
            _popType = (int)pin.m_type;
            // The selection clears so the pin card gives way to the popover.
            _selectedPin = null;
            mm.m_pinUpdateRequired = true;
            _popover = Kit.Panel(_overlay.transform, null, CardWidth);
            RectTransform rt = (RectTransform)_popover.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0, 1);

            RectTransform nameField = Child("Name", _popover.Content);
            Size(nameField.gameObject, 0f, 30f);
            _popField = Kit.TextField(nameField, "", null);
            _popField.Fill = true;
            // Same character limit as the native input, when it has one.
            if (mm.m_nameInput != null && mm.m_nameInput.characterLimit > 0)
                _popField.MaxLength = mm.m_nameInput.characterLimit;

            RectTransform icons = Child("Icons", _popover.Content);
            RowLayout(icons.gameObject, 6f);
            PopSlots.Clear();
            // Slot order matches PlaceableTypes; the pin's current type starts chosen.
            foreach (int t in MapRules.PlaceableTypes) {
                int type = t;
                KitSlot slot = Kit.Slot(icons, SlotSize.Small);
                slot.Icon = mm.GetSprite((Minimap.PinType)type);
                slot.Chosen = type == _popType;
                slot.OnClick = delegate { ChoosePopType(type); };
                PopSlots.Add(slot);
            }

            RectTransform row = Child("Buttons", _popover.Content);
            RowLayout(row.gameObject, 8f).childForceExpandWidth = true;
            KitButton cancel = Kit.Button(row, Lang.T("travel.cancel", "Cancel"), delegate { CancelPopover(); }, false);
            cancel.Size = ButtonSize.Small; cancel.Fit = false;
            KitButton ok = Kit.Button(row, Lang.T("travel.add_pin", "Add pin"), delegate { ConfirmPopover(); }, true);
            ok.Size = ButtonSize.Small; ok.Fit = false;

            // Layout is rebuilt at once so PlaceCard sees the popover's real height.
            LayoutRebuilder.ForceRebuildLayoutImmediate(rt);
            Vector2 pointer;
            RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform)_overlay.transform, ZInput.pointerPosition, null, out pointer);
            PlaceCard(rt, pointer);
            _popField.Focus();
            // The pin card hides itself because a popover now exists.
            UpdatePinCard(mm);
        }

        static void ChoosePopType(int type)
        {
            Minimap mm = Minimap.instance;
            // Only while a popover pin exists.
            if (mm == null || _popPin == null) return;
            _popType = type;
            for (int i = 0; i < PopSlots.Count && i < MapRules.PlaceableTypes.Length; i++)
                if (PopSlots[i] != null) PopSlots[i].Chosen = MapRules.PlaceableTypes[i] == type;
            // SelectIcon re-points its own highlight and saves the choice as the default icon.
            mm.SelectIcon((Minimap.PinType)type);
            // The pending pin takes the type at once so its marker shows the choice while naming.
            _popPin.m_type = (Minimap.PinType)type;
            _popPin.m_icon = mm.GetSprite(_popPin.m_type);
            if (_popPin.m_iconElement != null) _popPin.m_iconElement.sprite = _popPin.m_icon;
            mm.m_pinUpdateRequired = true;
            if (_popField != null) _popField.Focus();
        }

        static void ConfirmPopover()
        {
            Minimap mm = Minimap.instance;
            // The text goes through the native entry only while the native side is still naming
            // this pin; OnPinTextEntered then completes it.
            if (mm != null && _popPin != null && mm.m_namePin == _popPin && mm.m_nameInput != null) {
                mm.m_nameInput.text = _popField != null ? _popField.Value : "";
                mm.OnPinTextEntered(mm.m_nameInput.text);
            }
            ClosePopover();
        }

        static void CancelPopover()
        {
            // Remove the unnamed pin and hide the native input.
            Minimap mm = _popMap;
            // Uses the map that opened the popover. HidePinTextInput is passed true here and false
            // in FinishPopoverSession.
            if (mm != null && _popPin != null) {
                if (mm.m_pins != null && mm.m_pins.Contains(_popPin)) mm.RemovePin(_popPin);
                if (mm.m_namePin == _popPin) mm.HidePinTextInput(true);
            }
            ClosePopover();
        }

        static void FinishPopoverSession()
        {
            Minimap mm = _popMap;
            // Ends a naming session when the overlay goes: the unnamed pin is removed, the native
            // input hidden, and its focus and delay fields reset.
            if (mm != null && _popPin != null && mm.m_namePin == _popPin) {
                if (mm.m_pins != null && mm.m_pins.Contains(_popPin)) mm.RemovePin(_popPin);
                mm.HidePinTextInput(false);
                mm.m_wasFocused = false;
                mm.m_delayTextInput = -1f;
            }
            ClosePopover();
        }

        static void ClosePopover()
        {
            // Destroying the popover and clearing its fields always runs; the pin pass re-runs
            // only if a pin was being named.
            if (_popover != null) UnityEngine.Object.Destroy(_popover.gameObject);
            _popover = null;
            if (_popPin != null && Minimap.instance != null) Minimap.instance.m_pinUpdateRequired = true;
            _popPin = null; _popMap = null; _popField = null; PopSlots.Clear();
            _dirty = true;
        }

        static void TickPopover(Minimap mm)
        {
            if (_popover == null) return;
            // The native pin is gone: we go too.
            if (mm.m_namePin != _popPin) {
                // If the native side no longer names our pin, Escape goes through CancelPopover,
                // which removes the pending pin if still listed; otherwise ours just closes.
                if (ZInput.GetKeyDown(KeyCode.Escape)) CancelPopover(); else ClosePopover();
                return;
            }
            // Enter or keypad Enter confirms.
            if (ZInput.GetKeyDown(KeyCode.Return) || ZInput.GetKeyDown(KeyCode.KeypadEnter))
                ConfirmPopover();
        }

        // ----- data -----
        static bool AvailablePin(Minimap mm, Minimap.PinData pin)
        {
            // Type, owner and the shared-map fade decide availability; the kind filter is not
            // applied here.
            return mm != null && pin != null && MapRules.AvailablePin((int)pin.m_type, pin.m_ownerID, mm.m_sharedMapDataFade);
        }

        static bool VisiblePin(Minimap mm, Minimap.PinData pin)
        {
            // Availability plus the kind filter.
            return mm != null && pin != null && MapRules.AvailablePin((int)pin.m_type, pin.m_ownerID, mm.m_sharedMapDataFade) && KindShown(pin);
        }

        static bool KindShown(Minimap.PinData pin)
        {
            // The role from MapMarks is passed with the type, so the kind checked depends on both.
            return MapKindRules.Visible(KindMasks, (int)pin.m_type, RoleOf(pin));
        }

        static MapKindRules.Role RoleOf(Minimap.PinData pin)
        {
            return MapMarks.Of(pin);
        }

        static bool FilterMarker(bool pointVisible, Minimap.PinData pin)
        {
            // Called by the patched UpdatePins with the native IsPointVisible result; with the
            // feature off the native result passes through unchanged.
            return pointVisible && (!Enabled || KindShown(pin));
        }

        static bool NativePinShown(Minimap.PinData pin)
        {
            // True only when the pin has a UI element that is active in the hierarchy.
            return pin != null && pin.m_uiElement != null && pin.m_uiElement.gameObject.activeInHierarchy;
        }
        static bool CardPinVisible(Minimap mm, Minimap.PinData pin)
        {
            // Unlisted types only need a shown native marker to keep their card.
            return VisiblePin(mm, pin) || (NativePinShown(pin) && !MapRules.IsListed((int)pin.m_type));
        }

        // ----- refresh -----
        static bool ProtectedPin(Minimap mm, Minimap.PinData pin)
        {
            // Selected, being named (ours or native) and tracked pins; they are never hidden by
            // zoom and are flagged as protected to clustering, HidePin and name culling.
            return pin == _selectedPin || pin == _popPin || pin == mm.m_namePin || pin == _course.Destination;
        }

        static bool HiddenAtZoom(Minimap mm, Minimap.PinData pin)
        {
            // Protected pins and transport markers never hide at zoom.
            if (ProtectedPin(mm, pin) || TransportMarkers.IsMarker(pin)) return false;
            // Large, animated or world-sized pins are flagged to the rule; the threshold defaults
            // to 0.15 without the setting.
            return MapRules.HidePinAtZoom((int)pin.m_type, pin.m_checked, pin.m_doubleSize || pin.m_animate || pin.m_worldSize > 0f,
                mm.m_mode == Minimap.MapMode.Large, mm.LargeZoom, _hideZoom != null ? _hideZoom.Value : MapRules.DefaultHideZoom);
        }
        public static void RefreshPins()
        {
            Minimap mm = Minimap.instance;
            // Requests a native pin pass, whose postfix applies visibility, and a panel redraw.
            if (mm != null) mm.m_pinUpdateRequired = true;
            _dirty = true;
        }

        static void ResetPinVisibility()
        {
            // Clears folding, name caches and the highlight, then reapplies each pin with restyled
            // false, so only the native checks and the kind filter remain and listed markers
            // return to scale 1.
            FoldedPins.Clear(); PinsByName.Clear(); PinNameObjects.Clear(); PinNames.Clear(); OverlappingPinNames.Clear();
            _highlightPin = null; _highlightRow = null;
            Minimap mm = Minimap.instance;
            if (mm == null || mm.m_pins == null) return;
            foreach (Minimap.PinData pin in mm.m_pins) ApplyPinVisibility(mm, pin, false);
            mm.m_pinUpdateRequired = true;
        }

        // Set only on change: the setters dirty the UI, and this sits in the per-frame path.
        static void SetVisible(GameObject go, bool visible)
        {
            if (go != null && go.activeSelf != visible) go.SetActive(visible);
        }

        static void UpdatePinVisibility(Minimap mm)
        {
            // Name objects are mapped to their pins here so AfterPinNameActivation can find the
            // pin when the native coroutine re-activates a name.
            PinsByName.Clear();
            foreach (Minimap.PinData p in mm.m_pins) {
                ApplyPinVisibility(mm, p, true);
                GameObject nameObject = p.m_NamePinData != null ? p.m_NamePinData.PinNameGameObject : null;
                if (nameObject != null) PinsByName[nameObject] = p;
            }
            HideOverlappingPinNames(mm);
        }

        static void HideOverlappingPinNames(Minimap mm)
        {
            // Buffers start empty each pass; with names off or outside large mode no name is
            // culled.
            PinNameObjects.Clear(); PinNames.Clear(); OverlappingPinNames.Clear();
            ReadChromeBounds();
            if (mm.m_mode != Minimap.MapMode.Large || (_pinNames != null && !_pinNames.Value)) return;
            Player player = Player.m_localPlayer;
            Vector3 origin = player != null ? player.transform.position : Vector3.zero;
            foreach (Minimap.PinData p in mm.m_pins) {
                Minimap.PinNameData data = p.m_NamePinData;
                GameObject nameObject = data != null ? data.PinNameGameObject : null;
                TMP_Text text = data != null ? data.PinNameText : null;
                // Only active names with an enabled text component are measured.
                if (nameObject == null || !nameObject.activeInHierarchy || text == null || !text.enabled) continue;
                RectTransform rect = text.rectTransform;
                Rect local = rect.rect;
                // Half extents come from the text's preferred width and the larger of rect and
                // preferred height; an empty name is skipped.
                float halfWidth = text.preferredWidth * 0.5f, halfHeight = Mathf.Max(local.height, text.preferredHeight) * 0.5f;
                if (halfWidth <= 0f || halfHeight <= 0f) continue;
                Canvas renderCanvas = text.canvas;
                // Overlay canvases convert with a null camera; other render modes use the canvas's
                // world camera.
                Camera camera = renderCanvas != null && renderCanvas.renderMode != RenderMode.ScreenSpaceOverlay ? renderCanvas.worldCamera : null;
                // Protected and highlighted names are flagged, own pins (owner 0) marked, and the
                // squared flat distance from the player recorded for MapRules.CullPinNames.
                MapRules.PinName name = new MapRules.PinName {
                    Index = PinNameObjects.Count,
                    Left = float.PositiveInfinity, Bottom = float.PositiveInfinity, Right = float.NegativeInfinity, Top = float.NegativeInfinity,
                    Protected = ProtectedPin(mm, p) || p == _highlightPin, Own = p.m_ownerID == 0L,
                    DistanceSquared = (p.m_pos.x - origin.x) * (p.m_pos.x - origin.x) + (p.m_pos.z - origin.z) * (p.m_pos.z - origin.z) };
                // Bit 0 of corner picks the x side and bit 1 the y side: 0 is (-,-), 1 (+,-), 2
                // (-,+), 3 (+,+). The min and max over the four screen points give an axis-aligned
                // screen box.
                for (int corner = 0; corner < 4; corner++) {
                    Vector3 point = new Vector3(local.center.x + ((corner & 1) == 0 ? -halfWidth : halfWidth), local.center.y + ((corner & 2) == 0 ? -halfHeight : halfHeight), 0f);
                    Vector2 screen = RectTransformUtility.WorldToScreenPoint(camera, rect.TransformPoint(point));
                    name.Left = Mathf.Min(name.Left, screen.x); name.Bottom = Mathf.Min(name.Bottom, screen.y);
                    name.Right = Mathf.Max(name.Right, screen.x); name.Top = Mathf.Max(name.Top, screen.y);
                }
                PinNameObjects.Add(nameObject); PinNames.Add(name);
            }
            // CullPinNames marks names to hide, given the chrome rectangles; hidden ones are
            // recorded so AfterPinNameActivation can keep them hidden.
            MapRules.CullPinNames(PinNames, ChromeBounds);
            foreach (MapRules.PinName name in PinNames)
                if (name.Hidden) {
                    GameObject nameObject = PinNameObjects[name.Index];
                    OverlappingPinNames.Add(nameObject); SetVisible(nameObject, false);
                }
        }

        static void ReadChromeBounds()
        {
            // Only chrome active in the hierarchy counts: legend, zoom, hints and the three cards.
            ChromeBounds.Clear();
            AddChromeBounds(_legend); AddChromeBounds(_zoom); AddChromeBounds(_mapHints);
            AddChromeBounds(_clusterCard == null ? null : (RectTransform)_clusterCard.transform);
            AddChromeBounds(_pinCard == null ? null : (RectTransform)_pinCard.transform);
            AddChromeBounds(_popover == null ? null : (RectTransform)_popover.transform);
        }
        static void AddChromeBounds(RectTransform rect)
        {
            if (rect == null || !rect.gameObject.activeInHierarchy) return;
            ChromeBounds.Add(ScreenBounds(rect));
        }
        static void SetChromeVisible(KitPanel panel, bool visible)
        {
            // Only on a change: the pin pass re-runs and marker timers hide, with _timerAt zeroed
            // so they are placed again around the new chrome on the next Tick.
            if (panel == null || panel.gameObject.activeSelf == visible) return;
            panel.gameObject.SetActive(visible);
            Minimap mm = Minimap.instance;
            if (mm != null) mm.m_pinUpdateRequired = true;
            ClearMarkerTimers();
            _timerAt = 0f;
        }
        static MapRules.PinName ScreenBounds(RectTransform rect)
        {
            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so 0 and 2 are
            // opposite corners; a null camera is the overlay conversion.
            rect.GetWorldCorners(ScreenCorners);
            Vector2 lower = RectTransformUtility.WorldToScreenPoint(null, ScreenCorners[0]);
            Vector2 upper = RectTransformUtility.WorldToScreenPoint(null, ScreenCorners[2]);
            return new MapRules.PinName { Left = lower.x, Bottom = lower.y, Right = upper.x, Top = upper.y };
        }

        static void ApplyPinVisibility(Minimap mm, Minimap.PinData pin, bool restyled)
        {
            // Only listed pins with a marker are handled; others keep their native visibility.
            if (pin == null || pin.m_uiElement == null || !MapKindRules.Listed((int)pin.m_type)) return;
            bool large = mm.m_mode == Minimap.MapMode.Large;
            int type = (int)pin.m_type;
            // The native checks: the type's visible flag, the shared-map fade and whether the
            // point lies within the current map image.
            bool nativeVisible = type >= 0 && type < mm.m_visibleIconTypes.Length && mm.m_visibleIconTypes[type]
                && MapRules.SharedPinVisible(pin.m_ownerID, mm.m_sharedMapDataFade)
                && mm.IsPointVisible(pin.m_pos, large ? mm.m_mapImageLarge : mm.m_mapImageSmall);
            // Zoom, folding, highlight and protection apply only when restyled.
            bool zoomHidden = restyled && HiddenAtZoom(mm, pin);
            bool declutterHidden = restyled && FoldedPins.Contains(pin);
            bool highlighted = restyled && pin == _highlightPin;
            bool protectedPin = restyled && ProtectedPin(mm, pin);
            bool visible = nativeVisible && KindShown(pin) && !MapRules.HidePin(zoomHidden, declutterHidden && !highlighted, protectedPin);
            SetVisible(pin.m_uiElement.gameObject, visible);
            // Only the marker scales while highlighted.
            Vector3 scale = highlighted && visible ? Vector3.one * 1.5f : Vector3.one;
            if (pin.m_uiElement.localScale != scale) pin.m_uiElement.localScale = scale;
            GameObject name = pin.m_NamePinData != null ? pin.m_NamePinData.PinNameGameObject : null;
            // A name needs a shown large-map marker and a non-empty name, plus zoom below
            // m_showNamesZoom or, when restyled, being the tracked destination, as far as
            // MapRules.PinNameVisible allows.
            bool nameShown = visible && large && !string.IsNullOrEmpty(pin.m_name) &&
                MapRules.PinNameVisible(mm.LargeZoom < mm.m_showNamesZoom || restyled && pin == _course.Destination, zoomHidden, declutterHidden, protectedPin, highlighted);
            SetVisible(name, nameShown);
            // A highlighted marker moves to the top of its siblings so it draws over its
            // neighbours.
            if (highlighted && visible) pin.m_uiElement.SetAsLastSibling();
        }

        static void AfterPinNameActivation(Minimap mm, GameObject name)
        {
            if (!Enabled || mm == null || name == null || mm.m_mode != Minimap.MapMode.Large) return;
            // Only names recorded in the last UpdatePinVisibility are handled.
            Minimap.PinData pin; if (!PinsByName.TryGetValue(name, out pin)) return;
            ApplyPinVisibility(mm, pin, true);
            // A name culled for overlap is hidden again after the native activation.
            if (OverlappingPinNames.Contains(name)) SetVisible(name, false);
        }

        static bool CanEditPin(Minimap.PinData pin)
        {
            // Types PinCardRules.CanEdit allows; an authored pin also needs its filtered display
            // name to equal its plain localised name, so text the filter would change cannot be
            // edited.
            return PinCardRules.CanEdit((int)pin.m_type, pin.m_save) && (!pin.m_author.IsValid || DisplayPinName(pin.m_name, pin.m_author) == LocalizePinName(pin.m_name));
        }
        static string DisplayPinName(string name, PlatformUserID author)
        {
            // Pins without a valid author show the localised name as is; authored names pass
            // through the game's UGC filter for map pin names.
            string local = LocalizePinName(name);
            if (!author.IsValid) return local;
            return CensorShittyWords.FilterUGC(local, UGCType.MapPinName, author, 0L, null);
        }

        // Built-in names are stored native keys; a custom pin may store player-authored text literally.
        static string LocalizePinName(string name) { return String.IsNullOrEmpty(name) ? "" : Localization.instance != null ? Localization.instance.Localize(name) : name; }

        static Vector3 PlayerPosition()
        {
            Player player = Player.m_localPlayer;
            // Zero when there is no local player, so distances are then measured from the world
            // origin.
            return player != null ? player.transform.position : Vector3.zero;
        }

        // Marks are an x/z thing; height is noise in a flat list.
        static float FlatDistance(Vector3 a, Vector3 b)
        {
            // Example: (0, 5, 0) and (3, 100, 4) are 5 apart; height does not count.
            return Vector2.Distance(new Vector2(a.x, a.z), new Vector2(b.x, b.z));
        }

        static void SetText(TMP_Text t, string value)
        {
            // Writing only on change avoids a re-layout each frame.
            if (t != null && t.text != value) t.text = value;
        }

        static void RefreshPanel(Minimap mm)
        {
            if (_panel == null || mm.m_pins == null) return;

            Vector3 player = PlayerPosition();
            // Every available pin becomes an entry whatever the kind filter; the filter applies
            // later when lines are built.
            ListPins.Clear(); Entries.Clear();
            foreach (Minimap.PinData pin in mm.m_pins) {
                if (!AvailablePin(mm, pin)) continue;
                Entries.Add(new MapRules.PinEntry {
                    Index = ListPins.Count, Type = (int)pin.m_type,
                    Name = DisplayPinName(pin.m_name, pin.m_author),
                    Distance = FlatDistance(player, pin.m_pos), CrossedOff = pin.m_checked });
                ListPins.Add(pin);
            }

            Marks.Clear();
            // Marks add each pin's role, x/z and whether it is the course destination.
            for (int i = 0; i < Entries.Count; i++) {
                MapRules.PinEntry entry = Entries[i]; Minimap.PinData p = ListPins[entry.Index];
                Marks.Add(new MapKindRules.Mark { Index = entry.Index, Type = entry.Type, Tag = RoleOf(p),
                    Name = entry.Name, Distance = entry.Distance, CrossedOff = entry.CrossedOff,
                    X = p.m_pos.x, Z = p.m_pos.z, Tracked = p == _course.Destination });
            }
            int[] counts = MapKindRules.Counts(Marks);
            // Jump buttons are resolved from the fresh marks.
            RefreshJumps();

            // Chips show every kind's count even when filtered off, in fainter colours.
            foreach (ChipUI chip in Chips) {
                bool on = GetFilter(chip.Filter);
                SetText(chip.Count, ChipMath.Count(counts[(int)chip.Filter]));
                chip.Chip.On = on;
                chip.Glyph.color = on ? Theme.Text : Theme.Faint;
                chip.Count.color = on ? Theme.TextDim : Theme.Faint;
            }
            if (_filterSummary != null) _filterSummary.Label = MapKindRules.Summary(KindMasks);
            // The search placeholder states the total across all kinds.
            string placeholder = MapRules.SearchPlaceholder(MapRules.Total(counts));
            if (_search.Placeholder != placeholder) _search.Placeholder = placeholder;

            // Lines for the current tab and query, with 20 passed as the limit.
            List<MapKindRules.Line> lines = MapKindRules.Lines(Marks, KindMasks, _query, _tab, MapKindRules.PerKindCap);
            // On the Players tab with no players counted, a single faint message replaces the list.
            bool noPlayers = _tab == MapKindRules.Tab.Players && counts[(int)MapKindRules.Kind.Players] == 0;
            string key = noPlayers ? "Players empty" : ListKey(lines);
            // A new line signature rebuilds the rows from scratch; an unchanged one only rebinds
            // existing rows, in order, to the possibly changed marks.
            if (key != _listKey) {
                _listKey = key;
                _list.Clear();
                Rows.Clear();
                if (noPlayers) _list.AddRow(Lang.T("travel.no_players", "No other players on the map")).Faint = true;
                for (int i = 0; i < lines.Count; i++) {
                    MapKindRules.Line line = lines[i];
                    if (line.Header) _list.AddGroup(MapKindRules.Label(line.Kind), line.Count, true);
                    else if (line.Overflow) _list.AddRow(Lang.T("travel.and_more", "and {0} more", line.Count.ToString(CultureInfo.InvariantCulture))).Hairline = true;
                    else {
                        RowUI ui = NewRow(_list);
                        // Pins and places reserve an icon column too; rows must share one.
                        ui.Row.PlaceSlotBeforeMeta();
                        // The slot stays hidden until SetRowTimer has a countdown for it.
                        ui.Row.Slot.gameObject.SetActive(false);
                        Rows.Add(ui);
                        BindMark(ui, Marks[line.Index]);
                    }
                }
            } else {
                int rowIndex = 0;
                for (int i = 0; i < lines.Count; i++) {
                    if (lines[i].Header || lines[i].Overflow) continue;
                    if (rowIndex < Rows.Count) BindMark(Rows[rowIndex], Marks[lines[i].Index]);
                    rowIndex++;
                }
            }
            // Only a change in the number of rows recounts the search, so Recount cannot set off a
            // rebuild loop.
            int shown = Rows.Count;
            if (shown != _listCount) { _listCount = shown; _search.Recount(); }
            RefreshClock();
        }

        static void RefreshClock()
        {
            // Runs on every throttled pass, even when the list is not redrawn: hints, game clock
            // and the shared-map row.
            if (_mapHints != null && _mapHints.gameObject.activeSelf != HintsWanted)
                _mapHints.gameObject.SetActive(HintsWanted);
            if (_clock != null && EnvMan.instance != null)
                SetText(_clock, MapRules.FormatDayTime(EnvMan.instance.GetDay(), EnvMan.instance.GetDayFraction()));
            if (_sharedRow != null && _sharedPanel != null && _sharedRow.activeSelf != _sharedPanel.activeSelf)
                _sharedRow.SetActive(_sharedPanel.activeSelf);
        }

        static long PanelSignature(Minimap mm)
        {
            Vector3 player = PlayerPosition();
            // Folds each value in with an xor and a multiply by a fixed constant. Identity hashes
            // through RuntimeHelpers are used for the pins, the selection and the name strings, so
            // a new name string changes the hash even with the same text.
            long h = 1469598103934665603L;
            h = (h ^ player.x.GetHashCode()) * 1099511628211L;
            h = (h ^ player.z.GetHashCode()) * 1099511628211L;
            h = (h ^ mm.m_sharedMapDataFade.GetHashCode()) * 1099511628211L;
            // Selection is part of the signature because rows show it.
            h = (h ^ (_selectedPin == null ? 0 : RuntimeHelpers.GetHashCode(_selectedPin))) * 1099511628211L;
            if (mm.m_pins == null) return h;
            h = (h ^ mm.m_pins.Count) * 1099511628211L;
            for (int i = 0; i < mm.m_pins.Count; i++) {
                Minimap.PinData p = mm.m_pins[i];
                if (p == null) continue;
                h = (h ^ RuntimeHelpers.GetHashCode(p)) * 1099511628211L;
                h = (h ^ (p.m_name == null ? 0 : RuntimeHelpers.GetHashCode(p.m_name))) * 1099511628211L;
                h = (h ^ (int)p.m_type) * 1099511628211L;
                // Checked maps to 1 or 2 so either state mixes in a non-zero value.
                h = (h ^ (p.m_checked ? 1 : 2)) * 1099511628211L;
                h = (h ^ p.m_ownerID.GetHashCode()) * 1099511628211L;
                h = (h ^ p.m_author.GetHashCode()) * 1099511628211L;
                h = (h ^ p.m_pos.x.GetHashCode()) * 1099511628211L;
                h = (h ^ p.m_pos.z.GetHashCode()) * 1099511628211L;
            }
            return h;
        }

        static RowUI NewRow(KitList list)
        {
            // Each row is built once and rebound; its click reads ui.Pin at click time.
            RowUI ui = new RowUI { Row = list.AddRow("") };
            ui.Row.UseSingleLineLabel();
            ui.Glyph = Glyph(ui.Row.Lead, "pin", RowGlyph, Theme.TextDim);
            // Clicking centres on the pin (visible pins only) and selects it.
            ui.Row.OnClick = delegate {
                if (ui.Pin == null) return;
                CentreOn(ui.Pin);
                SelectPin(ui.Pin);
            };
            return ui;
        }

        static void BindRow(RowUI ui, Minimap.PinData pin, MapRules.PinEntry entry)
        {
            // Every property is written only when it differs from what the row shows.
            ui.Pin = pin;
            if (!ui.Row.gameObject.activeSelf) ui.Row.gameObject.SetActive(true);
            string label = MapRules.RowLabel(entry.Name, entry.Type, entry.CrossedOff);
            if (ui.Row.Label != label) ui.Row.Label = label;
            string meta = MapRules.FormatDistance(entry.Distance);
            if (ui.Row.Meta != meta) ui.Row.Meta = meta;
            if (ui.Row.Faint != entry.CrossedOff) ui.Row.Faint = entry.CrossedOff;
            bool tracked = pin != null && pin == _course.Destination;
            // The tracked pin is drawn selected as well, and its label and glyph take the accent
            // colour.
            bool selected = pin == _selectedPin || tracked;
            if (ui.Row.Selected != selected) ui.Row.Selected = selected;
            // GlyphName caches the current sprite name, so the sprite lookup runs only on a
            // change.
            string glyphName = MapKindRules.Glyph(MapKindRules.Of(entry.Type, pin != null ? RoleOf(pin) : MapKindRules.Role.None));
            if (ui.GlyphName != glyphName) {
                ui.GlyphName = glyphName;
                ui.Glyph.sprite = Glyphs.GetMapMarker(glyphName);
            }
            ui.Row.AccentLabel = tracked;
            ui.Glyph.color = tracked ? Theme.Accent : entry.CrossedOff ? Theme.Faint : Theme.TextDim;
        }

        static void BindMark(RowUI ui, MapKindRules.Mark mark)
        {
            // A mark outside ListPins leaves the row as it is.
            if (mark.Index < 0 || mark.Index >= ListPins.Count) return;
            Minimap.PinData pin = ListPins[mark.Index];
            // A pin without a note leaves the default tuple, whose null text hides the timer.
            ValueTuple<long, uint, string> note; TimerLines.TryGetValue(pin, out note);
            SetRowTimer(ui, note.Item3);
            BindRow(ui, pin, new MapRules.PinEntry {
                Index = mark.Index, Type = mark.Type, Name = mark.Name, Distance = mark.Distance, CrossedOff = mark.CrossedOff
            });
        }

        static void SetRowTimer(RowUI row, string time)
        {
            // The timer chip is made lazily inside the row's slot the first time the row has text;
            // the slot shows only while there is text.
            if (row.Timer == null && !string.IsNullOrEmpty(time)) {
                RectTransform timer = TimerChip("Row countdown", row.Row.Slot);
                Size(timer.gameObject, 0f, 18f);
                row.Timer = Label(timer, "Countdown", "", Gutter, Theme.TextDim);
            }
            SetText(row.Timer, time ?? "");
            SetVisible(row.Row.Slot.gameObject, !string.IsNullOrEmpty(time));
        }

        static string ListKey(List<MapKindRules.Line> lines)
        {
            // One token per line: H, O or P, then kind, index and count. Example: a header for
            // kind 2 at index 0 with 5 items writes H2:0:5|. Equal keys mean the same row layout.
            StringBuilder key = new StringBuilder();
            for (int i = 0; i < lines.Count; i++) {
                MapKindRules.Line line = lines[i];
                key.Append(line.Header ? 'H' : line.Overflow ? 'O' : 'P').Append((int)line.Kind).Append(':').Append(line.Index).Append(':').Append(line.Count).Append('|');
            }
            return key.ToString();
        }

        /// <summary>
        /// Buffer for the wisp points, each a world position and an alpha.
        /// </summary>
        static readonly List<ValueTuple<Vector3, float>> WispPoints = new List<ValueTuple<Vector3, float>>();
        static void RefreshTimers(Minimap mm)
        {
            // Rebuilt every 0.25 s from the pins listed on the last panel refresh, skipping
            // unavailable and filtered ones.
            TimerLines.Clear();
            foreach (Minimap.PinData p in ListPins) {
                if (!AvailablePin(mm, p)) continue;
                MapKindRules.Role role = RoleOf(p);
                if (!MapKindRules.Visible(KindMasks, (int)p.m_type, role)) continue;
                // Timed pins get a seconds text with a zero entrance key; others ask the dungeon
                // notes for key and text.
                ValueTuple<long, uint, string> note = role == MapKindRules.Role.Timed
                    ? new ValueTuple<long, uint, string>(0L, 0u, MapKindRules.Seconds(SecondsLeft(p, role)))
                    : DungeonNote(p, role);
                // Only pins with text get an entry.
                if (note.Item3 != null) TimerLines[p] = note;
            }
            DungeonSend();
            RefreshWispTrail(mm);
            RefreshMarkerTimers();
            // Rows on screen get their countdowns refreshed.
            foreach (RowUI ui in Rows) {
                ValueTuple<long, uint, string> note; TimerLines.TryGetValue(ui.Pin, out note);
                SetRowTimer(ui, note.Item3);
            }
        }
        static float SecondsLeft(Minimap.PinData pin, MapKindRules.Role role)
        {
            // Only timed pins; -1 means unknown.
            if (role != MapKindRules.Role.Timed || pin == null) return -1f;
            // Binding by name is tried once; if the type or method is missing every call returns
            // -1.
            if (!_secondsBound) {
                _secondsBound = true;
                Type timedMarks = Type.GetType("CyriBex.Equipment.TimedMarks, cyribex.equipment");
                MethodInfo secondsLeft = timedMarks != null ? timedMarks.GetMethod("SecondsLeft") : null;
                if (secondsLeft != null) _seconds = (Func<object, float>)Delegate.CreateDelegate(typeof(Func<object, float>), secondsLeft);
            }
            return _seconds != null ? _seconds(pin) : -1f;
        }
        static bool _secondsBound;
        static Func<object, float> _seconds;

        // DungeonMapNotes lives in cyribex.dungeons; it is looked up by name instead of
        // referencing the type directly.
        static void BindDungeon()
        {
            // Runs once whatever the outcome; missing methods leave their delegate null and the
            // callers skip them.
            if (_dungeonBound) return;
            _dungeonBound = true;
            Type notes = Type.GetType("CyriBex.Dungeons.DungeonMapNotes, cyribex.dungeons");
            if (notes == null) return;
            MethodInfo note = notes.GetMethod("Note"), send = notes.GetMethod("Send"), forget = notes.GetMethod("Forget");
            if (note != null) _dungeonNote = (Func<float, float, ValueTuple<long, uint, string>>)Delegate.CreateDelegate(typeof(Func<float, float, ValueTuple<long, uint, string>>), note);
            if (send != null) _dungeonSend = (Action)Delegate.CreateDelegate(typeof(Action), send);
            if (forget != null) _dungeonForget = (Action)Delegate.CreateDelegate(typeof(Action), forget);
        }
        static ValueTuple<long, uint, string> DungeonNote(Minimap.PinData pin, MapKindRules.Role role)
        {
            // Only pins of the Dungeons kind, or saved pins, ask for a note; the rest get the
            // default tuple with null text.
            if (pin == null || MapKindRules.Of((int)pin.m_type, role) != MapKindRules.Kind.Dungeons && !pin.m_save) {
                return default(ValueTuple<long, uint, string>);
            }
            BindDungeon();
            // The note is looked up by x and z only.
            return _dungeonNote != null ? _dungeonNote(pin.m_pos.x, pin.m_pos.z) : default(ValueTuple<long, uint, string>);
        }
        static void DungeonSend()
        {
            // Also binds, so Send works before any note was asked for.
            BindDungeon();
            if (_dungeonSend != null) _dungeonSend();
        }
        static void DungeonForget()
        {
            // Clears our countdowns and hides the timer layer; the external forget runs only if it
            // was bound.
            TimerLines.Clear(); ClearMarkerTimers();
            if (_dungeonForget != null) _dungeonForget();
        }
        /// <summary>
        /// Countdown per pin: Item1 and Item2 identify an entrance, Item3 is the text; rebuilt in
        /// RefreshTimers.
        /// </summary>
        static readonly Dictionary<Minimap.PinData, ValueTuple<long, uint, string>> TimerLines =
            new Dictionary<Minimap.PinData, ValueTuple<long, uint, string>>();

        /// <summary>
        /// Sets a zero minimum width, adding a LayoutElement when missing, so a grid or row can
        /// shrink below its children's widths.
        /// </summary>
        static void NoMinWidth(GameObject go)
        {
            (go.GetComponent<LayoutElement>() ?? go.AddComponent<LayoutElement>()).minWidth = 0f;
        }

        // ----- cursor panel -----
        static int _cursorX = int.MinValue, _cursorZ = int.MinValue;
        static float _scaleMeters = -1f;     // last drawn scale; -1 forces the first write

        static void UpdateChrome(Minimap mm)
        {
            if (mm.m_mapImageLarge == null) return;
            RawImage large = mm.m_mapImageLarge;
            // Pointer inside the map: the cursor. Anywhere else: you. Both are world coordinates,
            // because that is what pins store - X and Z, height noise.
            bool hover = RectTransformUtility.RectangleContainsScreenPoint(large.rectTransform, ZInput.pointerPosition);
            Vector3 at = hover ? ScreenToWorld(mm, ZInput.pointerPosition) : PlayerPosition();
            // The native biome text is read even though the native label is hidden.
            string biome = mm.m_biomeNameLarge != null ? mm.m_biomeNameLarge.text : "";
            SetText(_cursorBiome, biome ?? "");
            // The biome label hides while there is no biome text.
            if (_cursorBiome != null && _cursorBiome.gameObject.activeSelf == string.IsNullOrEmpty(biome))
                _cursorBiome.gameObject.SetActive(!string.IsNullOrEmpty(biome));
            // Rounded to whole units; the text is rewritten only when the rounded position moves.
            int x = (int)Math.Round(at.x), z = (int)Math.Round(at.z);
            if (x != _cursorX || z != _cursorZ) {
                _cursorX = x; _cursorZ = z;
                SetText(_cursorPos, MapRules.FormatCursor(at.x, at.z));
            }

            float rectWidth = large.rectTransform.rect.width;
            if (rectWidth > 0f && _scaleText != null) {
                // The viewer's side in metres: the full paint box times how much of it is shown.
                float side = large.uvRect.width * mm.m_textureSize * mm.m_pixelSize / rectWidth;
                float nice = MapRules.ScaleMeters(side, ScaleMax);
                // The text changes only when the chosen distance does.
                if (nice != _scaleMeters) {
                    _scaleMeters = nice;
                    SetText(_scaleText, MapRules.FormatScale(nice));
                }
                // Dividing by the rect's width above made side the world units per UI pixel, so
                // the bar is the chosen distance over that. Example: uv width 0.1, texture 2048,
                // pixel size 12, rect 1000 px: side 2.4576; if ScaleMeters picks 200, the bar is
                // 200 / 2.4576, about 81 px.
                float width = side > 0f ? nice / side : 0f;
                if (!Mathf.Approximately(_scaleLine.preferredWidth, width)) _scaleLine.minWidth = _scaleLine.preferredWidth = width;
            }
        }

        // Screen point -> normalised -> uv -> map metres.
        static Vector3 ScreenToWorld(Minimap mm, Vector3 mousePos)
        {
            // Example: uv window from 0.4 with width 0.2, texture 2048, pixel size 12, pointer at
            // the rect's centre: normalised 0.5, u 0.5, world x (0.5 × 2048 - 1024) × 12 = 0; at
            // the right edge u 0.6 gives 2457.6.
            Vector2 mousePosition = mousePos;
            RectTransform rectTransform = mm.m_mapImageLarge.transform as RectTransform;
            Vector2 localPoint;
            // A point that cannot be mapped into the rect's plane returns the origin.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform, mousePosition, null, out localPoint))
                return Vector3.zero;
            Vector2 normalised = Rect.PointToNormalized(rectTransform.rect, localPoint);
            Rect uvRect = mm.m_mapImageLarge.uvRect;
            float u = uvRect.xMin + normalised.x * uvRect.width;
            float v = uvRect.yMin + normalised.y * uvRect.height;
            int textureSize = mm.m_textureSize;
            int half = textureSize / 2;
            float worldX = (u * textureSize - half) * mm.m_pixelSize;
            float worldZ = (v * textureSize - half) * mm.m_pixelSize;
            return new Vector3(worldX, 0f, worldZ);
        }

        // ----- pin badges -----
        static void UpdateClustersAndBadges(Minimap mm)
        {
            if (mm.m_pins == null || _badges == null) return;

            VisiblePins.Clear(); ClusterInput.Clear();
            foreach (Minimap.PinData pin in mm.m_pins) {
                // Only pins that pass the filters, have a marker and are not hidden by zoom are
                // clustered, in pin-root local coordinates.
                if (!VisiblePin(mm, pin) || pin.m_uiElement == null || HiddenAtZoom(mm, pin)) continue;
                Vector2 p = pin.m_uiElement.anchoredPosition;
                VisiblePins.Add(pin);
                // Icon identity uses the sprite's instance id, or int.MinValue without one.
                ClusterInput.Add(new PinClusters.Pin(p.x, p.y, (int)pin.m_type, pin.m_worldSize, ProtectedPin(mm, pin), pin.m_icon != null ? pin.m_icon.GetInstanceID() : int.MinValue));
            }
            // MapPins.Build groups them from the zoom and pin size, reusing Clusters; member
            // indices point into VisiblePins and ClusterInput alike.
            List<PinClusters.Cluster> clusters = MapPins.Build(ClusterInput, mm.LargeZoom, mm.m_pinSizeLarge, mm.m_minZoom, Clusters);

            // Folding and the hovered cluster are worked out afresh on each pass.
            FoldedPins.Clear(); _hoveredCluster = null;
            for (int i = 0; i < clusters.Count; i++) {
                PinClusters.Cluster c = clusters[i];
                // Every member is folded; the badge icon is the sprite of the last member whose
                // icon id equals the cluster's, and the cluster holding _clusterAnchor becomes the
                // hovered one again.
                Sprite icon = null; foreach (int member in c.Members) { Minimap.PinData pin = VisiblePins[member]; FoldedPins.Add(pin); if (ClusterInput[member].Icon == c.Icon) icon = pin.m_icon; if (pin == _clusterAnchor) _hoveredCluster = c; }
                // Badges come from a pool grown one at a time, so index i always has a badge.
                if (i == BadgePool.Count) { KitButton created = CreateBadge(_badges.transform); BadgePool.Add(created); BadgeHovers.Add(created.GetComponent<ClusterBadgeHover>()); }
                KitButton b = BadgePool[i]; ClusterBadgeHover hover = BadgeHovers[i]; hover.Cluster = c; b.On = _clusterPinned && _hoveredCluster == c;
                hover.Icon.sprite = icon; hover.Icon.enabled = icon != null;
                SetText(hover.CountText, c.Count.ToString());
                // Count tag width steps with the digits: 22 px under 10, 30 under 100, 40
                // otherwise.
                hover.CountTag.sizeDelta = new Vector2(c.Count < 10 ? 22f : c.Count < 100 ? 30f : 40f, ChipGlyph);
                RectTransform first = VisiblePins[c.Members[0]].m_uiElement;
                // The badge sits at the cluster centre: the first member's world position plus the
                // local offset from its anchored position to the centre, turned into world space
                // by its parent.
                b.transform.position = first.position + first.parent.TransformVector(new Vector3(c.X - first.anchoredPosition.x, c.Y - first.anchoredPosition.y, 0f));
                SetVisible(b.gameObject, true);
                if (_hoveredCluster == c) _hoverAt = b.transform.position;
            }
            // Pool entries beyond this pass's clusters hide.
            for (int i = clusters.Count; i < BadgePool.Count; i++) SetVisible(BadgePool[i].gameObject, false);
            // No cluster holds the anchor any more, so the card closes.
            if (_hoveredCluster == null) { CloseClusterCard(); return; }
            // A highlight on a pin that is no longer folded is dropped.
            if (_highlightPin != null && !FoldedPins.Contains(_highlightPin)) SetHighlight(null);
        }

        static KitButton CreateBadge(Transform parent)
        {
            KitButton b = Kit.Button(parent, null, null, false);
            b.gameObject.name = "CyriBex.ClusterBadge";
            // The button's row layout is off so the icon and count tag keep their fixed places.
            b.GetComponent<HorizontalLayoutGroup>().enabled = false;
            RectTransform rt = (RectTransform)b.transform; rt.sizeDelta = new Vector2(BadgeSize, BadgeSize); rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
            Image icon = Child("Icon", rt).gameObject.AddComponent<Image>();
            Stretch(icon.rectTransform, 8f, 8f, 8f, 8f);
            icon.preserveAspect = true; icon.raycastTarget = false;
            // Count tag centred on the badge's bottom-right corner, 2 px in.
            RectTransform tag = Child("CountTag", rt); tag.anchorMin = tag.anchorMax = new Vector2(1f, 0f); tag.pivot = new Vector2(0.5f, 0.5f);
            tag.anchoredPosition = new Vector2(-2f, 2f); tag.sizeDelta = new Vector2(22f, ChipGlyph);
            RoundedBox shape = RoundedBox.Attach(tag.gameObject); shape.BorderOverride = 1f; shape.Fill.color = Theme.PanelSolid; shape.Fill.raycastTarget = false; shape.Border.color = Theme.Border; shape.Refresh();
            TextMeshProUGUI count = Kit.Label(tag, "Count", ""); Theme.StyleText(count, TextRole.SmallLabel);
            count.alignment = TextAlignmentOptions.Center; Stretch(count.rectTransform, 0f, 0f, 0f, 0f);
            ClusterBadgeHover hover = b.gameObject.AddComponent<ClusterBadgeHover>();
            hover.CountText = count; hover.CountTag = tag; hover.Icon = icon;
            // Clicking opens the card pinned at the badge's position.
            b.OnClick = delegate { OpenClusterCard(hover.Cluster, rt.position, true); };
            return b;
        }

        static void OpenClusterCard(PinClusters.Cluster cluster, Vector3 at, bool pinned)
        {
            // A null cluster or one with fewer than 2 members opens nothing.
            if (cluster == null || cluster.Count < 2) return;
            // The first member becomes the anchor used to find this cluster again after
            // re-clustering.
            _hoveredCluster = cluster; _clusterAnchor = VisiblePins[cluster.Members[0]]; _clusterPinned = pinned; _hoverAt = at; _hoverExitAt = 0f;
            UpdateClusterCard(); MarkPinnedBadge();
        }

        static void MarkPinnedBadge()
        {
            // Only the badge of a pinned card is drawn on.
            for (int i = 0; i < BadgePool.Count && i < BadgeHovers.Count; i++)
                if (BadgePool[i] != null && BadgeHovers[i] != null) BadgePool[i].On = _clusterPinned && _hoveredCluster == BadgeHovers[i].Cluster;
        }

        static void SetHighlight(Minimap.PinData pin)
        {
            // Only a change triggers the pin pass that rescales markers.
            if (_highlightPin == pin) return;
            _highlightPin = pin;
            RefreshPins();
        }

        static void CloseClusterCard()
        {
            // Clears hover, anchor, pin and highlight state and hides the card; SetChromeVisible
            // also schedules the timers to be placed again.
            _hoveredCluster = null; _clusterAnchor = null; _clusterPinned = false; _hoverExitAt = 0f; _highlightRow = null; SetHighlight(null); SetChromeVisible(_clusterCard, false); MarkPinnedBadge();
        }

        static void SelectClusterMember(Minimap.PinData pin)
        {
            Minimap mm = Minimap.instance;
            if (mm == null || !VisiblePin(mm, pin)) return;
            // LargeZoom is set to m_minZoom, the end the plus button moves toward, before the pin
            // is selected.
            CloseClusterCard(); CentreOn(pin); mm.LargeZoom = mm.m_minZoom; SelectPin(pin);
        }

        static List<int> OrderedMembers(PinClusters.Cluster cluster)
        {
            // Shared buffers cleared on each call, so the list returned is valid only until the
            // next call.
            List<int> members = OrderedClusterMembers; List<float> distances = ClusterMemberDistances; members.Clear(); distances.Clear();
            if (cluster == null || cluster.Members == null) return members;
            Vector3 player = PlayerPosition();
            // Indices outside VisiblePins are skipped.
            foreach (int index in cluster.Members) if (index >= 0 && index < VisiblePins.Count) { members.Add(index); distances.Add(FlatDistance(player, VisiblePins[index].m_pos)); }
            MapRules.OrderMembersInPlace(members, distances);       // in place: this runs every refresh
            return members;
        }

        static void UpdateClusterCard()
        {
            if (_clusterCard == null) return;
            List<int> members = OrderedMembers(_hoveredCluster);
            // Shown only when MapRules.IsCrowded accepts the member count and no popover is open.
            bool available = MapRules.IsCrowded(members.Count) && _popover == null;
            SetChromeVisible(_clusterCard, available);
            if (!available) { _shownCluster = null; return; }

            Vector3 player = PlayerPosition();
            // Hash of every member's identity, name string, author, type and checked flag, folded
            // as state × 31 plus the values, starting from 17.
            int state = 17;
            for (int i = 0; i < members.Count; i++) { Minimap.PinData pin = VisiblePins[members[i]]; int name = pin.m_name == null ? 0 : RuntimeHelpers.GetHashCode(pin.m_name); state = state * 31 + name + pin.m_author.GetHashCode() + RuntimeHelpers.GetHashCode(pin) + (int)pin.m_type + (pin.m_checked ? 1 : 0); }
            // Nothing is rebound while the cluster, count, content hash, selection, player
            // position and anchor point are unchanged and the panel is not dirty.
            if (!_dirty && _hoveredCluster == _shownCluster && members.Count == _shownCount && state == _shownState && _selectedPin == _shownSelected && player == _shownPlayer && _hoverAt == _shownAt) return;
            _shownState = state; _shownCluster = _hoveredCluster; _shownCount = members.Count; _shownSelected = _selectedPin; _shownPlayer = player; _shownAt = _hoverAt;
            _clusterTitle.Label = MapRules.ClusterTitle(members.Count);
            for (int i = 0; i < members.Count; i++) {
                // Rows are created on demand and kept; each hover component points back at its
                // row.
                if (i >= ClusterRows.Count) {
                    RowUI row = new RowUI { Row = _clusterList.AddRow("") };
                    row.Row.UseSingleLineLabel();
                    row.Glyph = Glyph(row.Row.Lead, "pin", RowGlyph, Theme.TextDim);
                    row.Row.OnClick = delegate { if (row.Pin != null) SelectClusterMember(row.Pin); };
                    row.Row.gameObject.AddComponent<ClusterRowHover>().Row = row;
                    ClusterRows.Add(row);
                }
                Minimap.PinData pin = VisiblePins[members[i]];
                BindRow(ClusterRows[i], pin, new MapRules.PinEntry { Index = i, Type = (int)pin.m_type, Name = DisplayPinName(pin.m_name, pin.m_author), Distance = FlatDistance(player, pin.m_pos), CrossedOff = pin.m_checked });
                // The hovered row's pin is highlighted again after binding.
                if (_highlightRow == ClusterRows[i]) SetHighlight(pin);
            }
            // Rows past the current members hide.
            for (int i = members.Count; i < ClusterRows.Count; i++) if (ClusterRows[i].Row.gameObject.activeSelf) ClusterRows[i].Row.gameObject.SetActive(false);

            int active = Math.Min(members.Count, ClusterRowsShown);
            // Height fits up to 6 rows of 32 px with 2 px gaps: 3 rows give 100, 6 or more give
            // 202.
            float listHeight = active * 32f + (active - 1) * 2f;
            LayoutElement listFit = _clusterList.GetComponent<LayoutElement>();
            if (listFit != null && !Mathf.Approximately(listFit.preferredHeight, listHeight)) listFit.minHeight = listFit.preferredHeight = listHeight;
            RectTransform card = (RectTransform)_clusterCard.transform;
            // Layout rebuilds at once so PlaceCard sees the new height.
            LayoutRebuilder.ForceRebuildLayoutImmediate(card);
            PlaceCard(card, ((RectTransform)_overlay.transform).InverseTransformPoint(_hoverAt));
        }

        static void UpdateMapFrame(Minimap mm)
        {
            if (_mapFrame == null || mm.m_mapImageLarge == null) return;
            RectTransform map = mm.m_mapImageLarge.rectTransform;
            float left, bottom, right, top;
            // The frame copies the map's anchors, pivot, rotation and scale, with the map's
            // offsets grown by MapFrameRules.Expand.
            MapFrameRules.Expand(map.offsetMin.x, map.offsetMin.y, map.offsetMax.x, map.offsetMax.y, out left, out bottom, out right, out top);
            Vector2 offsetMin = new Vector2(left, bottom), offsetMax = new Vector2(right, top);
            Vector3 scale = map.localScale;
            if (!_frameLayoutValid || _frameAnchorMin != map.anchorMin || _frameAnchorMax != map.anchorMax || _framePivot != map.pivot ||
                _frameRotation != map.localRotation || _frameScale != scale || _frameOffsetMin != offsetMin || _frameOffsetMax != offsetMax) {
                _mapFrame.anchorMin = _frameAnchorMin = map.anchorMin;
                _mapFrame.anchorMax = _frameAnchorMax = map.anchorMax;
                _mapFrame.pivot = _framePivot = map.pivot;
                _mapFrame.localRotation = _frameRotation = map.localRotation;
                _mapFrame.localScale = _frameScale = scale;
                _mapFrame.offsetMin = _frameOffsetMin = offsetMin;
                _mapFrame.offsetMax = _frameOffsetMax = offsetMax;
                _frameLayoutValid = true;
            }
            // Visible only in large mode with the map image active.
            bool visible = mm.m_mode == Minimap.MapMode.Large && map.gameObject.activeInHierarchy;
            if (_mapFrame.gameObject.activeSelf != visible) _mapFrame.gameObject.SetActive(visible);
        }

        // ----- behaviour -----
        static void Tick(Minimap mm)
        {
            // Runs each frame from the Watcher while our overlay is active in large mode.
            if (_overlay == null || !_active || mm.m_mode != Minimap.MapMode.Large) return;
            UpdateMapFrame(mm);
            UpdateMapHealth(true);
            // The side panel hides while the portal picker is shown.
            if (_panel != null && _panel.gameObject.activeSelf == PortalPicker.Shown) _panel.gameObject.SetActive(!PortalPicker.Shown);
            ShowPickers(ZInput.IsGamepadActive());

            // Escape cancels an edit; Enter saves it.
            if (_editing && ZInput.GetKeyDown(KeyCode.Escape)) CancelEdit();
            else if (_editing && (ZInput.GetKeyDown(KeyCode.Return) || ZInput.GetKeyDown(KeyCode.KeypadEnter))) SaveEdit();
            TickPopover(mm);
            // Chrome and timer layout follow the view each frame.
            UpdateChrome(mm);
            MoveMarkerTimers(mm.m_mapImageLarge);
            // An unpinned cluster card closes once its exit delay has passed; the pin card is
            // updated every frame.
            if (!_clusterPinned && _hoverExitAt > 0f && Time.unscaledTime >= _hoverExitAt) CloseClusterCard(); UpdatePinCard(mm);
            float now = Time.unscaledTime;
            // At most every 0.25 s, or at once when dirty, the signature decides between a full
            // panel redraw and just the clock.
            if (_dirty || now >= _refreshAt) {
                long signature = PanelSignature(mm);
                bool redraw = _dirty || !_panelDrawn || signature != _panelSignature;
                _dirty = false;
                _refreshAt = now + RefreshEvery;
                _panelSignature = signature; _panelDrawn = true;
                if (redraw) RefreshPanel(mm); else RefreshClock();
            }
            // Timers refresh on their own 0.25 s schedule.
            if (now >= _timerAt) { _timerAt = now + RefreshEvery; RefreshTimers(mm); }
            // Escape leaves the search field first; remember its focus for the next frame.
            bool searching = _searchInput != null && _searchInput.isFocused;
            // Escape in a focused search field clears the selection and counts as leaving the
            // field.
            if (searching && ZInput.GetKeyDown(KeyCode.Escape) && EventSystem.current != null) {
                EventSystem.current.SetSelectedGameObject(null);
                searching = false;
            }
            // Remembered for Typing on the next frame.
            _searchWasFocused = searching;
        }

        // Typing owns the keyboard.
        static bool Typing { get { return MapRules.Typing(_active,
            _overlay != null && _overlay.activeInHierarchy,
            _popover != null || _editing, _searchInput != null && _searchInput.isFocused, _searchWasFocused); } }

        // Wheel over our UI is a list wheel, not a map zoom.
        static bool PointerOverPanels()
        {
            // Our panels and the portal picker count as UI under the pointer.
            return Over(_panel) || Over(_clusterCard) || Over(_pinCard) || Over(_popover) || PortalPicker.PointerOver;
        }
        static float MapScrollWheel()
        {
            // Over the portal picker the map gets no wheel at all; otherwise MapRules.ScrollWheel
            // decides.
            Minimap mm = Minimap.instance;
            if (PortalPicker.PointerOver) return 0f;
            return MapRules.ScrollWheel(ZInput.GetMouseScrollWheel(), Enabled, _active,
                mm != null && mm.m_mode == Minimap.MapMode.Large, PointerOverPanels());
        }
        static bool Over(KitPanel panel)
        {
            return panel != null && panel.gameObject.activeInHierarchy &&
                RectTransformUtility.RectangleContainsScreenPoint((RectTransform)panel.transform, ZInput.pointerPosition);
        }

        static void NoteSession(Minimap mm)
        {
            // Same minimap: nothing to do.
            if (_sessionMap == mm) return;
            // A change away from a non-null minimap, including to null, clears per-world state
            // (rim, dungeon notes, marks, teleport data and the course) and queues a mark
            // recovery.
            bool changedWorld = _sessionMap != null;
            _sessionMap = mm;
            if (changedWorld) {
                DisposeRim();
                DungeonForget();
                MapMarks.Clear();
                _recoverMarks = true;
                PinTeleport.Clear();
                _course = PinCardRules.Clear(_course);
                SyncTracked();
                _editing = false; _marked = null;
            }
            // TransportMarkers is told about every new minimap, the first included.
            TransportMarkers.OnWorld(mm);
        }
        static void MarkTracked(Minimap mm)
        {
            Minimap.PinData tracked = _course.Destination as Minimap.PinData;
            // A tracked pin gone from the native list is dropped from the course.
            if (tracked != null && (mm == null || mm.m_pins == null || !mm.m_pins.Contains(tracked))) { _course = PinCardRules.DropMissing(_course, false); tracked = null; SyncTracked(); }
            // The previous tracked pin returns to scale 1 unless it is now highlighted.
            if (_marked != null && _marked != tracked && _marked.m_uiElement != null && _marked != _highlightPin) _marked.m_uiElement.localScale = Vector3.one;
            _marked = tracked;
            // No tracked pin, no marker, or a pin the kind filter hides while enabled: nothing
            // more is drawn.
            if (tracked == null || tracked.m_uiElement == null || (Enabled && !KindShown(tracked))) return;
            if (tracked.m_iconElement != null) tracked.m_iconElement.color = Theme.Accent;
            // The tracked marker takes the accent tint and a 1.35 scale.
            Vector3 big = Vector3.one * 1.35f;
            if (tracked.m_uiElement.localScale != big) tracked.m_uiElement.localScale = big;
            // When the restyled view is not running its name is forced visible, since
            // ApplyPinVisibility only runs restyled from the large-map pass.
            if (!Enabled || !_active || mm.m_mode != Minimap.MapMode.Large) {
                if (tracked.m_NamePinData != null) SetVisible(tracked.m_NamePinData.PinNameGameObject, true);
            }
            // Moved to the top so it draws over neighbouring markers.
            tracked.m_uiElement.SetAsLastSibling();
        }

        // The tracked pin on the rim of the small map.
        static RectTransform _rim;
        static Image _rimGlyph;
        static void MarkRim(Minimap mm)
        {
            Minimap.PinData tracked = _course.Destination as Minimap.PinData;
            RawImage image = mm != null ? mm.m_mapImageSmall : null;
            RectTransform rect = image != null ? image.rectTransform : null;
            float x = 0f, y = 0f;
            // The rim glyph shows when enabled, the destination passes the filter, it maps into
            // the small map, and MapRimRules.Place, given a 9 px value, returns true with a
            // position.
            if (Enabled && tracked != null && KindShown(tracked) && rect != null &&
                MinimapPoint(mm, image, tracked.m_pos, out x, out y) &&
                MapRimRules.Place(x, y, rect.rect.width, rect.rect.height, rect.pivot.x, rect.pivot.y, 9f, out x, out y)) {
                // Created lazily as a child of the small map image, or moved under a new image.
                if (_rim == null) {
                    _rim = Child("TrackedRim", rect);
                    _rimGlyph = _rim.gameObject.AddComponent<Image>();
                    _rimGlyph.raycastTarget = false;
                    _rim.sizeDelta = new Vector2(CardGap, CardGap);
                    _rimGlyph.color = Theme.Accent;
                } else if (_rim.parent != rect) _rim.SetParent(rect, false);
                if (!_rim.gameObject.activeSelf) _rim.gameObject.SetActive(true);
                Vector3 position = new Vector3(x, y, 0f);
                if (_rim.localPosition != position) _rim.localPosition = position;
                // Uses the pin's sprite, else the plain pin glyph.
                Sprite glyph = tracked.m_icon != null ? tracked.m_icon : Glyphs.GetMapMarker("pin");
                if (_rimGlyph.sprite != glyph) _rimGlyph.sprite = glyph;
                if (_rimGlyph.color != Theme.Accent) _rimGlyph.color = Theme.Accent;
            } else if (_rim != null) _rim.gameObject.SetActive(false);
        }

        static void DisposeRim()
        {
            if (_rim != null) { _rim.gameObject.SetActive(false); UnityEngine.Object.Destroy(_rim.gameObject); }
            _rim = null; _rimGlyph = null;
        }

        // A world position as a local point in the small map image, through its UV window.
        static bool MinimapPoint(Minimap mm, RawImage image, Vector3 world, out float x, out float y)
        {
            x = y = 0f;
            // Returns false for an unset texture or pixel size; the negated comparisons also
            // reject NaN.
            if (mm.m_textureSize <= 0 || !(mm.m_pixelSize > 0f)) return false;
            float mapX, mapY; mm.WorldToMapPoint(world, out mapX, out mapY);
            Rect window = image.uvRect; Rect rect = image.rectTransform.rect;
            if (!(window.width > 0f) || !(window.height > 0f)) return false;
            // Example: map point 0.55, window from 0.5 with width 0.1, rect 200 px wide: (0.55 -
            // 0.5) / 0.1 × 200 = 100.
            x = (mapX - window.xMin) / window.width * rect.width; y = (mapY - window.yMin) / window.height * rect.height;
            return true;
        }

        // ----- legend and scale -----
        static RectTransform BuildMapLegend(Minimap mm, Transform parent)
        {
            RectTransform legend = _legend = Child("Legend and map scale", parent);
            // Bottom-left of the map: MapLeft + 16 = 388 px from the left, 56 px from the bottom,
            // growing upwards from that corner.
            Corner(legend, Vector2.zero, new Vector2(MapLeft + Inset, Margin + Inset));
            VerticalLayoutGroup stack = ColumnLayout(legend.gameObject, 4f);
            stack.childForceExpandWidth = false; stack.childAlignment = TextAnchor.LowerLeft;
            ContentSizeFitter fit = legend.gameObject.AddComponent<ContentSizeFitter>();
            fit.horizontalFit = fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // Two chips of biome swatches, the second ending with the wisp trail colour.
            RectTransform biomes = GlassChip("Biome colors", legend);
            AddBiomeSwatch(mm, biomes, Heightmap.Biome.Meadows);
            AddBiomeSwatch(mm, biomes, Heightmap.Biome.BlackForest);
            AddBiomeSwatch(mm, biomes, Heightmap.Biome.Swamp);
            AddBiomeSwatch(mm, biomes, Heightmap.Biome.Mountain);
            AddBiomeSwatch(mm, biomes, Heightmap.Biome.Plains);

            RectTransform terrain = GlassChip("Biome colors and wisp trail", legend);
            AddBiomeSwatch(mm, terrain, Heightmap.Biome.Mistlands);
            AddBiomeSwatch(mm, terrain, Heightmap.Biome.AshLands);
            AddBiomeSwatch(mm, terrain, Heightmap.Biome.DeepNorth);
            AddBiomeSwatch(mm, terrain, Heightmap.Biome.Ocean);
            AddSwatch(terrain, WispColor, Lang.T("travel.wisp_trail", "Wisp trail"), true);

            // The row returned to BuildMapChrome for the cursor and scale chips.
            RectTransform cursor = Child("Cursor and scale", legend);
            RowLayout(cursor.gameObject, 4f, TextAnchor.MiddleLeft).childForceExpandWidth = false;
            return cursor;
        }

        // The native biome names, localised; the ocean gets a fixed colour.
        static void AddBiomeSwatch(Minimap mm, Transform row, Heightmap.Biome biome)
        {
            // Builds the native biome key and localises it; without localisation the enum name is
            // used.
            string id = "$biome_" + Heightmap.BiomeToString(biome);
            string name = Localization.instance != null ? Localization.instance.Localize(id) : biome.ToString();
            // Other biomes take their colour from the minimap's own pixel colour.
            Color c = biome == Heightmap.Biome.Ocean ? new Color(0.35f, 0.42f, 0.5f) : mm.GetPixelColor(biome);
            AddSwatch(row, c, name);
        }

        static void AddSwatch(Transform row, Color color, string name, bool dot = false)
        {
            // A 9 px coloured shape and a label; dot picks the smaller corner radius.
            RectTransform sw = Child("Swatch", row);
            RowLayout(sw.gameObject, 4f, TextAnchor.MiddleLeft).childForceExpandWidth = false;
            Image shape = Child("Color", sw).gameObject.AddComponent<Image>();
            shape.sprite = Shapes.Fill(dot ? Theme.RadiusSmall : Theme.Radius);
            shape.color = color;
            shape.raycastTarget = false;
            Size(shape.gameObject, 9f, 9f);
            Label(sw, "Label", name, Gutter, Theme.Text);
        }

        // ----- wisp trail -----
        static RectTransform _wispViewport, _wispLayer;
        /// <summary>
        /// Mote colour; each mote's alpha comes from its point.
        /// </summary>
        static readonly Color WispColor = new Color(0.75f, 0.88f, 1f);
        static readonly List<Image> WispDots = new List<Image>();
        static bool _wispBound;
        /// <summary>
        /// Copy delegate from another assembly, bound on first use.
        /// </summary>
        static Action<List<ValueTuple<Vector3, float>>> _copyWispPoints;

        // A clipped, map-local layer draws the trail, so dots past the map never leak out.
        static void BuildWispOverlay(RectTransform map)
        {
            // The viewport fills the map image and sits behind its other children; the layer
            // inside is pinned at its bottom-left corner so PlaceWispLayer can size and shift it.
            _wispViewport = Child("Wisp trail viewport", map);
            _wispViewport.SetAsFirstSibling();
            Stretch(_wispViewport, 0f, 0f, 0f, 0f);
            _wispViewport.gameObject.AddComponent<RectMask2D>();
            _wispLayer = Child("Wisp trail", _wispViewport);
            Corner(_wispLayer, Vector2.zero, Vector2.zero);
        }

        static void PlaceWispLayer(RawImage map)
        {
            // Skipped with no points or an empty uv window.
            if (_wispLayer == null || map == null || WispPoints.Count == 0) return;
            Rect window = map.uvRect; if (!(window.width > 0f) || !(window.height > 0f)) return;
            Rect bounds = map.rectTransform.rect;
            // The layer is the whole map texture in UI pixels, shifted so the visible uv window
            // lines up with the image. Example: a 1000 px wide image showing uv width 0.1 from
            // 0.45 gives a 10000 px layer offset by -4500.
            Vector2 size = new Vector2(bounds.width / window.width, bounds.height / window.height);
            Vector2 offset = new Vector2(-window.xMin * size.x, -window.yMin * size.y);
            if (_wispLayer.sizeDelta != size) _wispLayer.sizeDelta = size;
            if (_wispLayer.anchoredPosition != offset) _wispLayer.anchoredPosition = offset;
        }

        static void RefreshWispTrail(Minimap mm)
        {
            if (_wispLayer == null) return;
            if (!_wispBound) {
                // Binding is tried once.
                _wispBound = true;
                Type way = Type.GetType("CyriBex.Equipment.WispWay, cyribex.equipment");
                MethodInfo copy = way != null ? way.GetMethod("CopyMapPoints") : null;
                if (copy != null) _copyWispPoints = (Action<List<ValueTuple<Vector3, float>>>)Delegate.CreateDelegate(typeof(Action<List<ValueTuple<Vector3, float>>>), copy);
            }
            WispPoints.Clear();
            // Points are copied fresh each refresh; without the other assembly there are none and
            // every mote hides.
            if (_copyWispPoints != null) _copyWispPoints(WispPoints);
            PlaceWispLayer(mm.m_mapImageLarge);
            for (int i = 0; i < WispPoints.Count; i++) {
                if (i == WispDots.Count) {
                    RectTransform rt = Child("Wisp mote", _wispLayer);
                    rt.sizeDelta = new Vector2(5f, 5f);
                    Image img = rt.gameObject.AddComponent<Image>();
                    img.raycastTarget = false;
                    img.sprite = Shapes.Fill(Theme.RadiusSmall);
                    WispDots.Add(img);
                }
                // The map point is used directly as the mote's anchor, so it is read as a fraction
                // of the layer.
                ValueTuple<Vector3, float> point = WispPoints[i]; float x, y; mm.WorldToMapPoint(point.Item1, out x, out y);
                Image dot = WispDots[i]; Vector2 anchor = new Vector2(x, y);
                if (dot.rectTransform.anchorMin != anchor) dot.rectTransform.anchorMin = dot.rectTransform.anchorMax = anchor;
                Color color = WispColor; color.a = point.Item2; dot.color = color;
                SetVisible(dot.gameObject, true);
            }
            for (int i = WispPoints.Count; i < WispDots.Count; i++) SetVisible(WispDots[i].gameObject, false);
        }

        // Countdown labels beside markers.
        static readonly List<TextMeshProUGUI> MarkerTimers = new List<TextMeshProUGUI>();
        /// <summary>
        /// Screen boxes of the timers placed so far, plus badge count tags.
        /// </summary>
        static readonly List<MapRules.PinName> TimerBounds = new List<MapRules.PinName>();
        /// <summary>
        /// Entrance keys already given a timer this pass, so one entrance is labelled once.
        /// </summary>
        static readonly HashSet<ValueTuple<long, uint>> ShownEntrances =
            new HashSet<ValueTuple<long, uint>>();
        /// <summary>
        /// Timers used in this pass; the rest of the pool hides.
        /// </summary>
        static int _markerTimersUsed;
        static RectTransform _timerLayer;
        /// <summary>
        /// Last uv window and rect; a difference means the view moved.
        /// </summary>
        static Rect _timerUv, _timerRect;
        /// <summary>
        /// When the view last moved; placement waits 0.1 s after it.
        /// </summary>
        static float _timerViewChangedAt;
        static void BuildMarkerTimers(RectTransform map)
        {
            // Masked layer over the map image, so timers never draw past it.
            _timerLayer = Child("Marker countdowns", map);
            Stretch(_timerLayer, 0f, 0f, 0f, 0f);
            _timerLayer.gameObject.AddComponent<RectMask2D>();
            _timerUv = _timerRect = new Rect();
        }

        // The labels hide while the view moves; placement runs again after the view has settled.
        static void MoveMarkerTimers(RawImage map)
        {
            if (_timerLayer == null || map == null) return;
            Rect view = map.uvRect, bounds = map.rectTransform.rect;
            // Unchanged view: nothing to do. Otherwise the timers hide and the time is noted.
            if (view == _timerUv && bounds == _timerRect) return;
            _timerUv = view; _timerRect = bounds; _timerViewChangedAt = Time.unscaledTime;
            SetVisible(_timerLayer.gameObject, false);
        }
        static void RefreshMarkerTimers()
        {
            // Waits until the view has been still for 0.1 s.
            if (_timerLayer == null || Time.unscaledTime - _timerViewChangedAt < 0.1f) return;
            MapRules.PinName viewport = ScreenBounds(_timerLayer);
            _markerTimersUsed = 0;
            ShownEntrances.Clear(); TimerBounds.Clear();
            // Chrome bounds and badge count tags are obstacles for every timer.
            ReadChromeBounds();
            for (int i = 0; i < BadgeHovers.Count; i++) { ClusterBadgeHover hover = BadgeHovers[i]; if (hover.gameObject.activeSelf) TimerBounds.Add(ScreenBounds(hover.CountTag)); }
            // Cluster badges first: their members' notes are merged through SharedEntrance into
            // one timer under the badge, 10 px below it.
            for (int i = 0; i < BadgeHovers.Count; i++) {
                ClusterBadgeHover hover = BadgeHovers[i];
                if (!hover.gameObject.activeSelf) continue;
                MapTimerRules.SharedEntrance shared = new MapTimerRules.SharedEntrance();
                foreach (int member in hover.Cluster.Members) {
                    ValueTuple<long, uint, string> note;
                    if (TimerLines.TryGetValue(VisiblePins[member], out note)) shared.Add(note);
                }
                if (shared.Note.Item3 != null) DrawMarkerTimer((RectTransform)hover.transform, shared.Note, viewport, 10f);
            }
            // Then every pin with a note and a shown marker, 2 px below its marker.
            foreach (KeyValuePair<Minimap.PinData, ValueTuple<long, uint, string>> item in TimerLines) {
                if (NativePinShown(item.Key)) DrawMarkerTimer(item.Key.m_uiElement, item.Value, viewport, 2f);
            }
            for (int i = _markerTimersUsed; i < MarkerTimers.Count; i++) SetVisible(MarkerTimers[i].transform.parent.gameObject, false);
            // The layer shows only if some timer was placed.
            SetVisible(_timerLayer.gameObject, _markerTimersUsed != 0);
        }

        // Tries the timer below and then above the icon until one avoids the viewport's edges,
        // the markers before it, and the chrome.
        static void DrawMarkerTimer(RectTransform marker, ValueTuple<long, uint, string> note, MapRules.PinName viewport, float bottomGap)
        {
            ValueTuple<long, uint> entrance = new ValueTuple<long, uint>(note.Item1, note.Item2);
            // An entrance already labelled this pass is skipped.
            if (ShownEntrances.Contains(entrance)) return;
            // The pool grows one timer at a time.
            if (_markerTimersUsed == MarkerTimers.Count) {
                RectTransform rt = Child("CyriBex.PinTimer", _timerLayer);
                HudParts.PanelBox(rt, Theme.RadiusSmall).raycastTarget = false;
                TextMeshProUGUI text = Label(rt, "Countdown", "", Gutter, Theme.Text);
                text.alignment = TextAlignmentOptions.Center;
                Stretch(text.rectTransform, 4f, 0f, 4f, 0f);
                MarkerTimers.Add(text);
            }
            TextMeshProUGUI timer = MarkerTimers[_markerTimersUsed];
            RectTransform backing = (RectTransform)timer.transform.parent;
            // The backing is resized only when the text changes: preferred width plus 10 px, 18 px
            // tall.
            if (timer.text != note.Item3) {
                timer.text = note.Item3;
                backing.sizeDelta = new Vector2(Mathf.Ceil(timer.GetPreferredValues(note.Item3).x) + 10f, 18f);
            }
            // Attempt 0 puts the timer below the marker, shifted down 9 px, half its height;
            // attempt 1 above, shifted up 9 px. A position must fit the viewport and miss names,
            // chrome and earlier timers.
            for (int attempt = 0; attempt < 2; attempt++) {
                Vector3 world = marker.TransformPoint(new Vector3(marker.rect.center.x, attempt == 0 ? marker.rect.yMin - bottomGap : marker.rect.yMax + 2f, 0f));
                Vector3 position = _timerLayer.InverseTransformPoint(world); position.y += attempt == 0 ? -9f : 9f;
                backing.localPosition = position;
                MapRules.PinName placed = ScreenBounds(backing);
                if (MapTimerRules.Fits(placed, viewport, PinNames, ChromeBounds, TimerBounds)) {
                    // Accepted boxes become obstacles for later timers.
                    TimerBounds.Add(placed);
                    // Only a keyed local entrance is eligible for shared countdown aggregation.
                    if (entrance.Item1 != 0L || entrance.Item2 != 0u) ShownEntrances.Add(entrance);
                    // When neither attempt fits, the slot is not counted and the next timer reuses
                    // it; RefreshMarkerTimers hides unused slots at the end.
                    _markerTimersUsed++;
                    SetVisible(backing.gameObject, true);
                    return;
                }
            }
        }

        static RectTransform TimerChip(string name, Transform parent)
        {
            // Small panel box with a row layout and 5 px side padding.
            RectTransform timer = Child(name, parent);
            HudParts.PanelBox(timer, Theme.RadiusSmall).raycastTarget = false;
            RowLayout(timer.gameObject, 0f, TextAnchor.MiddleLeft).padding = new RectOffset(5, 5, 0, 0);
            return timer;
        }

        static void ClearMarkerTimers()
        {
            // Hides the whole layer; RefreshMarkerTimers shows it again once timers are placed.
            if (_timerLayer != null) SetVisible(_timerLayer.gameObject, false);
        }

        static void DropMapOverlays()
        {
            // Both layers are children of the map image and outlive _overlay, so they are removed
            // here; the wisp viewport is deactivated first because Destroy takes effect at frame
            // end.
            ClearMarkerTimers();
            if (_timerLayer != null) UnityEngine.Object.Destroy(_timerLayer.gameObject);
            _timerLayer = null; MarkerTimers.Clear();
            if (_wispViewport != null) { _wispViewport.gameObject.SetActive(false); UnityEngine.Object.Destroy(_wispViewport.gameObject); }
            _wispLayer = null; _wispViewport = null; WispDots.Clear(); WispPoints.Clear();
        }

        /// <summary>
        /// Harmony patches on the native minimap and zone system; PatchAll in Init applies all of
        /// them.
        /// </summary>
        static class Patches
        {
            /// <summary>
            /// First-priority prefix: the filter flags are in place before the native pin pass
            /// reads them.
            /// </summary>
            [HarmonyPatch(typeof(Minimap), "UpdatePins")]
            [HarmonyPrefix, HarmonyPriority(Priority.First)]
            static void BeforeUpdatePins(Minimap __instance)
            {
                ApplyFiltersToMinimap(__instance);
            }
            // Adds the kind filter to the native IsPointVisible check in the marker loop.
            [HarmonyPatch(typeof(Minimap), "UpdatePins")]
            [HarmonyTranspiler]
            static IEnumerable<CodeInstruction> FilterNativeMarkers(IEnumerable<CodeInstruction> instructions)
            {
                // Finds the call to IsPointVisible, checks that a local load of the pin and then a
                // load of m_pos come before it, and inserts after the call a second load of that
                // local and a call to FilterMarker, which takes the bool result and the pin and
                // returns the filtered bool. Any other shape logs a warning once and leaves the
                // method unchanged.
                List<CodeInstruction> code = new List<CodeInstruction>(instructions);
                MethodInfo point = typeof(Minimap).GetMethod("IsPointVisible", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                FieldInfo position = typeof(Minimap.PinData).GetField("m_pos");
                int use = code.FindIndex(i => object.Equals(i.operand, point));
                // The first use must also be the last call, so only a method with a single such
                // call is changed.
                if (point == null || position == null || use < 3 || code.FindLastIndex(i => i.Calls(point)) != use || !code[use - 2].LoadsField(position) || !code[use - 3].IsLdloc()) {
                    MwLog.WarnOnce("travel map marker filter", "Travel could not attach the kind filter to the native marker loop.");
                    return code;
                }
                CodeInstruction ldPin = code[use - 3];
                code.Insert(use + 1, new CodeInstruction(ldPin.opcode, ldPin.operand));
                code.Insert(use + 2, new CodeInstruction(OpCodes.Call,
                    typeof(FullMap).GetMethod("FilterMarker", BindingFlags.NonPublic | BindingFlags.Static)));
                return code;
            }
            [HarmonyPatch(typeof(ZoneSystem), "RPC_LocationIcons")]
            [HarmonyPostfix]
            static void OnLocationIcons()
            {
                // After location icons arrive, MapMarks is told and every pin's mark is recovered
                // on the next Watcher frame.
                MapMarks.LocationIconsChanged();
                _recoverMarks = true;
            }

            [HarmonyPatch(typeof(Minimap), "UpdatePins")]
            [HarmonyPostfix, HarmonyPriority(Priority.Last)]
            static void AfterUpdatePins(Minimap __instance)
            {
                // With the restyle off, inactive or not large, only the tracked marker and rim are
                // drawn.
                if (!Enabled || !_active || __instance.m_mode != Minimap.MapMode.Large) { MarkTracked(__instance); MarkRim(__instance); return; }
                // Order: clusters fold pins, the card reads the clusters, visibility reads the
                // folded set, and the tracked marker comes last so its scale overrides the one
                // visibility set.
                UpdateClustersAndBadges(__instance);
                UpdateClusterCard();
                UpdatePinVisibility(__instance);
                MarkTracked(__instance);
                PlaceWispLayer(__instance.m_mapImageLarge);
                // The small-map rim is hidden while the large map shows.
                if (_rim != null) _rim.gameObject.SetActive(false);
            }

            // Removal by position goes through the pin overload, which records the undo.
            [HarmonyPatch(typeof(Minimap), "RemovePin", new Type[] { typeof(Vector3), typeof(float) })]
            [HarmonyPrefix]
            static void BeforeRemoveAt() { _captureRemoval = true; }

            /// <summary>
            /// The flag set by the position prefix is cleared here as well if the pin overload did
            /// not consume it.
            /// </summary>
            [HarmonyPatch(typeof(Minimap), "RemovePin", new Type[] { typeof(Vector3), typeof(float) })]
            [HarmonyPostfix]
            static void AfterRemoveAt() { _captureRemoval = false; }


            [HarmonyPatch(typeof(Minimap), "RemovePin", new Type[] { typeof(Minimap.PinData) })]
            [HarmonyPrefix]
            static void BeforeRemovePin(Minimap.PinData pin)
            {
                // Only removals flagged by RemoveSelected or the position overload are recorded;
                // the flag is cleared first so a nested removal is not.
                if (!_captureRemoval || pin == null) return;
                _captureRemoval = false;
                RememberRemoval(pin);
            }

            [HarmonyPatch(typeof(Minimap), "DelayActivation")]
            [HarmonyPostfix]
            static void AfterDelayActivation(Minimap __instance, GameObject go, ref IEnumerator __result)
            {
                // The native coroutine is wrapped so our visibility is reapplied once it ends.
                __result = KeepPinNameVisibility(__result, __instance, go);
            }

            [HarmonyPatch(typeof(Minimap), "AddPin")]
            [HarmonyPrefix]
            static void BeforeAddPin(Minimap __instance, Minimap.PinType type, bool save, out int __state)
            {
                // -1 means no slot base for the postfix.
                __state = -1;
                if (__instance == null) return;
                // Session tracking runs even while disabled.
                NoteSession(__instance);
                if (!Enabled) return;
                // Adding an editable pin settles the course state.
                if (PinCardRules.CanEdit((int)type, save)) _course = PinCardRules.Take(_course);
                CaptureFilters(__instance);
                // Listed types have the native flags prepared and the slot base returned as state.
                if (MapKindRules.Listed((int)type)) __state = MapRules.PrepareAddPin(__instance.m_visibleIconTypes, (int)type);
            }

            // __state is the slot base from the prefix. Recover before the Enabled gate, so a pin
            // added while the feature is off is still classified.
            [HarmonyPatch(typeof(Minimap), "AddPin")]
            [HarmonyPostfix]
            static void AfterAddPin(Minimap __instance, Minimap.PinData __result, int __state)
            {
                // Recovery runs even while disabled; then the filters are written back, retinting
                // only when TintChanged says so.
                MapMarks.Recover(__result);
                if (!Enabled || __instance == null) return;
                bool tintChanged = MapKindRules.TintChanged(__instance.m_visibleIconTypes, KindMasks, __state);
                ApplyFiltersToMinimap(__instance, tintChanged);
                _dirty = true;
            }

            // The native icon filter toggle drives our filter for the same kind.
            [HarmonyPatch(typeof(Minimap), "ToggleIconFilter")]
            [HarmonyPostfix]
            static void AfterToggleIconFilter(Minimap __instance, Minimap.PinType type)
            {
                if (!Enabled || __instance == null) return;
                // The kind is taken with no role; only listed types within the flag array copy the
                // native flag into our filter, then the masks are pushed back.
                MapKindRules.Kind kind = MapKindRules.Of((int)type, MapKindRules.Role.None);
                if (MapKindRules.Listed((int)type) && (int)type >= 0 && (int)type < __instance.m_visibleIconTypes.Length)
                    SetFilter(kind, __instance.m_visibleIconTypes[(int)type]);
                ApplyFiltersToMinimap(__instance);
                _dirty = true;
            }

            [HarmonyPatch(typeof(Minimap), "SetMapMode")]
            [HarmonyPostfix]
            static void OnSetMapMode(Minimap __instance, Minimap.MapMode mode)
            {
                // Leaving large mode always undoes the HUD hiding, dungeon notes, frame, transient
                // course state, cluster card, visibility changes and badges, enabled or not.
                if (mode != Minimap.MapMode.Large) {
                    UpdateMapHealth(false);
                    DungeonForget();
                }
                if (mode != Minimap.MapMode.Large && _mapFrame != null) _mapFrame.gameObject.SetActive(false);
                if (mode != Minimap.MapMode.Large) { _course = PinCardRules.Take(_course); CloseClusterCard(); ResetPinVisibility(); foreach (KitButton badge in BadgePool) SetVisible(badge.gameObject, false); }
                if (!Enabled || __instance == null) return;

                // Entering large mode applies and shows the overlay; leaving closes any popover
                // and hides the overlay, keeping it for the next open.
                if (mode == Minimap.MapMode.Large) {
                    Apply();
                    if (_overlay != null) _overlay.SetActive(true);
                    RefreshGoButton();
                    _dirty = true;
                } else {
                    // Close the popover when the map leaves large mode.
                    if (_popover != null) ClosePopover();
                    _searchWasFocused = false;
                    if (_overlay != null) _overlay.SetActive(false);
                }
            }

            // A left click only marks a pin where the rules allow it; otherwise the native input is hidden.
            [HarmonyPatch(typeof(Minimap), "OnMapLeftClick")]
            [HarmonyPrefix]
            static bool OnMapLeftClick(Minimap __instance, bool __runOriginal = true)
            {
                // An earlier prefix already skipped the native method; keep it skipped.
                if (!__runOriginal) return false;
                // MapRules.ClickMarksPin decides whether the native click runs; otherwise the text
                // input is hidden, the pins redrawn and the native method skipped.
                if (__instance == null || MapRules.ClickMarksPin(Enabled, CtrlHeld, ZInput.IsTouchActive())) return true;
                __instance.HidePinTextInput(false);
                __instance.m_pinUpdateRequired = true;
                return false;
            }
            static bool CtrlHeld { get {
                // Either control key counts.
                return ZInput.GetKey(KeyCode.LeftControl, false) ||
                       ZInput.GetKey(KeyCode.RightControl, false);
            } }

            // Our single click.
            [HarmonyPatch(typeof(Minimap), "OnMapLeftUp")]
            [HarmonyPostfix]
            static void OnMapLeftUp(Minimap __instance)
            {
                if (!Enabled || __instance == null || __instance.m_mode != Minimap.MapMode.Large) return;
                // While naming, our popover owns this click; crossing off stays native on ctrl.
                if (_popover != null || CtrlHeld) return;
                // The pointer is converted to a world position and handled as a selection click.
                OnMapClick(ScreenToWorld(__instance, ZInput.pointerPosition));
            }

            // Our popover replaces the native name entry.
            [HarmonyPatch(typeof(Minimap), "ShowPinNameInput")]
            [HarmonyPostfix]
            static void OnShowPinNameInput(Minimap __instance)
            {
                // Only while the restyle is enabled and active.
                if (Enabled && _active && __instance != null) OpenPopover(__instance);
            }

            // Typing in our fields counts as text input for the map.
            [HarmonyPatch(typeof(Minimap), "InTextInput")]
            [HarmonyPostfix]
            static void OnInTextInput(ref bool __result)
            {
                // Only ever turns false into true.
                if (!__result && Typing) __result = true;
            }

            // ----- mouse wheel -----
            [HarmonyPatch(typeof(Minimap), "UpdateMap")]
            [HarmonyTranspiler]
            static IEnumerable<CodeInstruction> FilterMapWheel(IEnumerable<CodeInstruction> instructions)
            {
                // MapWheelPatch.Rewrite swaps reads of ZInput.GetMouseScrollWheel for
                // MapScrollWheel and reports its messages through a once-only warning.
                MethodInfo read = typeof(ZInput).GetMethod("GetMouseScrollWheel", BindingFlags.Static | BindingFlags.Public, null, Type.EmptyTypes, null);
                MethodInfo mine = typeof(FullMap).GetMethod("MapScrollWheel", BindingFlags.Static | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                return MapWheelPatch.Rewrite(instructions, read, mine,
                    delegate (string message) { MwLog.WarnOnce("travel.map-wheel", message); });
            }

        }

        static IEnumerator KeepPinNameVisibility(IEnumerator activation, Minimap mm, GameObject name)
        {
            // The native coroutine runs to its end and is disposed even if the wrapper is stopped
            // early; the visibility call runs only after a normal finish.
            try {
                while (activation.MoveNext()) yield return activation.Current;
            } finally {
                IDisposable disposable = activation as IDisposable;
                if (disposable != null) disposable.Dispose();
            }
            AfterPinNameActivation(mm, name);
        }

        /// <summary>
        /// Pooled list row: the kit row, its glyph, the bound pin, an optional countdown label and
        /// the cached glyph name.
        /// </summary>
        sealed class RowUI
        {
            public KitRow Row;
            public Image Glyph;
            public Minimap.PinData Pin;
            public TMP_Text Timer;
            public string GlyphName = "pin";
        }

        /// <summary>
        /// Filter chip: its kind and the glyph and count RefreshPanel recolours.
        /// </summary>
        sealed class ChipUI
        {
            public MapKindRules.Kind Filter;
            public KitChip Chip;
            public Image Glyph;
            public TMP_Text Count;
        }

        /// <summary>
        /// Keeps one of our switches matching a native toggle.
        /// </summary>
        sealed class PositionToggleSync : MonoBehaviour
        {
            public Toggle Original;
            public KitToggle Switch;

            void LateUpdate()
            {
                if (Original == null || Switch == null) return;
                // Without notify, so mirroring does not run our callback and write back.
                Switch.SetValueWithoutNotify(Original.isOn);
                bool interactable = Original.IsInteractable();
                if (Switch.Interactable != interactable) Switch.Interactable = interactable;
            }
        }

        /// <summary>
        /// Per-badge hover: entering opens an unpinned card; leaving schedules a close 0.25 s later
        /// unless the card is pinned.
        /// </summary>
        sealed class ClusterBadgeHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
        {
            public PinClusters.Cluster Cluster;
            public TextMeshProUGUI CountText;
            public RectTransform CountTag;
            public Image Icon;
            public void OnPointerEnter(PointerEventData eventData) { if (!_clusterPinned) OpenClusterCard(Cluster, transform.position, false); }
            public void OnPointerExit(PointerEventData eventData) { if (!_clusterPinned && _hoveredCluster == Cluster) _hoverExitAt = Time.unscaledTime + RefreshEvery; }
        }

        /// <summary>
        /// Hovering a cluster card row highlights its pin on the map.
        /// </summary>
        sealed class ClusterRowHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
        {
            public RowUI Row;
            public void OnPointerEnter(PointerEventData eventData) { _highlightRow = Row; SetHighlight(Row.Pin); }
            public void OnPointerExit(PointerEventData eventData) { Release(); }
            /// <summary>
            /// Disabling the row releases its highlight too.
            /// </summary>
            void OnDisable() { Release(); }
            void Release() { if (_highlightRow != Row) return; _highlightRow = null; SetHighlight(null); }
        }

        /// <summary>
        /// Entering the card cancels a pending close; leaving an unpinned card starts one.
        /// </summary>
        sealed class ClusterCardHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
        {
            public void OnPointerEnter(PointerEventData eventData) { _hoverExitAt = 0f; }
            public void OnPointerExit(PointerEventData eventData) { if (!_clusterPinned) _hoverExitAt = Time.unscaledTime + RefreshEvery; }
        }

        /// <summary>
        /// The per-frame driver created in Init.
        /// </summary>
        sealed class Watcher : MonoBehaviour
        {
            void LateUpdate()
            {
                Minimap mm = Minimap.instance;
                // Session first, so a world change is noticed before anything else.
                NoteSession(mm);
                // Restores when the scene helper says so, or when the filter snapshot belongs to a
                // minimap that is gone or replaced.
                if (Scene.NeedsRestore(mm == null ? null : mm, _overlay != null, _popover != null) ||
                    (NativeFilters.Owner != null && (mm == null || NativeFilters.Owner != (object)mm)))
                    Restore();
                if (!Enabled) return;
                // Deferred mark recovery over every native pin.
                if (_recoverMarks && mm != null) {
                    _recoverMarks = false;
                    foreach (Minimap.PinData pin in mm.m_pins) MapMarks.Recover(pin);
                    RefreshPins();
                }

                // Open.
                if (mm != null && mm.m_largeRoot != null && mm.m_largeRoot.activeInHierarchy) {
                    // Builds the overlay when there is none, for example after a theme or language
                    // change.
                    if (_overlay == null) Apply();
                    // A left press asks MapFrameRules.ClickClosesMap with whether it is inside the
                    // frame, inside the map frame and over our panels; a closing click switches to
                    // the small map and skips Tick.
                    if (ZInput.GetMouseButtonDown(0) && _frame != null) {
                        Vector3 p = ZInput.pointerPosition;
                        bool inMap = _mapFrame != null && _mapFrame.gameObject.activeInHierarchy && RectTransformUtility.RectangleContainsScreenPoint(_mapFrame, p);
                        if (MapFrameRules.ClickClosesMap(RectTransformUtility.RectangleContainsScreenPoint(_frame, p), inMap, PointerOverPanels())) {
                            mm.SetMapMode(Minimap.MapMode.Small);
                            return;
                        }
                    }
                    Tick(mm);
                    return;
                }

                // Closed while ours was showing.
                UpdateMapHealth(false);
                // While closed, the course state is settled every frame, and the map frame and
                // overlay are hidden if they still show.
                _course = PinCardRules.Take(_course);
                if (_mapFrame != null && _mapFrame.gameObject.activeSelf) _mapFrame.gameObject.SetActive(false);
                if (_overlay != null && _overlay.activeSelf) _overlay.SetActive(false);
            }
        }
    }
}
