/*
 * Keeps one map star for each announced Great drop and draws it on whichever map mode is open.
 * GreatDrops events feed the shared Markers list: Appeared adds an entry, and Cleared destroys
 * every star and empties the list. A Harmony postfix on Minimap.Update walks that list each frame.
 * It drops entries that MapRules.KeepDropMarker rejects and places the rest at their ZDO's world
 * position. Stars are created on first draw under the open map's pin root.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using CyriBex.Core;
using CyriBex.UI;

namespace CyriBex.Travel
{
    /// <summary>
    /// A star on the map where a Great loot drop awaits the taking.
    /// </summary>
    internal static class GreatDropMarkers
    {
        /// <summary>
        /// One tracked drop. Its id, tint and expiry are fixed at creation, while Star stays null
        /// until the drop is first drawn.
        /// </summary>
        private sealed class Marker
        {
            internal readonly ZDOID Id;
            internal readonly Color Color;
            /// <summary>
            /// Compared in Update against Time.realtimeSinceStartupAsDouble, so it is read on that
            /// clock.
            /// </summary>
            internal readonly double ExpiresAt;
            internal Image Star;

            internal Marker(ZDOID id, Color color, double expiresAt)
            {
                Id = id;
                Color = color;
                ExpiresAt = expiresAt;
            }

            /// <summary>
            /// Does nothing before a star exists. Deactivating first hides the star at once,
            /// because Unity's Destroy takes effect later in the frame.
            /// </summary>
            internal void Remove()
            {
                if (!Star) return;
                Star.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(Star.gameObject);
            }
        }

        /// <summary>
        /// Shared by the event handlers and the Update patch. Entries are unique by Id because Add
        /// refuses repeats.
        /// </summary>
        private static readonly List<Marker> Markers = new List<Marker>();

        internal static void Init()
        {
            // Under a null graphics device nothing subscribes or patches, so no stars ever exist.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
                return;

            GreatDrops.Appeared += Add;
            GreatDrops.Cleared += Clear;
            // Registers an undo step that reverses both subscriptions and destroys any stars.
            Ledger.Add("great drop map stars", delegate
            {
                GreatDrops.Appeared -= Add;
                GreatDrops.Cleared -= Clear;
                Clear();
            });

            var harmony = new Harmony("miteren.cyribex.travel.greatdropmarkers");
            LedgerTrack.Patch(harmony, "great drop map stars");
            harmony.PatchAll(typeof(Patches));
        }

        private static void Add(ZDOID id, Color color, double expiresAt)
        {
            // A repeat announcement for the same id is ignored, so the first colour and expiry
            // stay in force.
            foreach (Marker existing in Markers)
                if (existing.Id == id) return;

            Markers.Add(new Marker(id, color, expiresAt));
        }

        private static void Clear()
        {
            // Stars are destroyed before the list is emptied; otherwise their GameObjects would
            // stay in the map with nothing referring to them.
            foreach (Marker marker in Markers)
                marker.Remove();
            Markers.Clear();
        }

        private static void Draw(
            Marker marker,
            Minimap map,
            Vector3 position,
            RawImage image,
            RectTransform root,
            float size)
        {
            // root is null when the map is neither large nor small. In every hidden case the star
            // is only deactivated, so it can reappear without being rebuilt.
            if (!root || !image || !root.gameObject.activeInHierarchy || !map.IsPointVisible(position, image))
            {
                if (marker.Star && marker.Star.gameObject.activeSelf)
                    marker.Star.gameObject.SetActive(false);

                return;
            }

            if (!marker.Star)
            {
                marker.Star = Parts.Flat("Great drop star", root);
                marker.Star.sprite = Glyphs.Get("starsolid");
                marker.Star.color = marker.Color;
                // Anchoring both corners at the bottom-left makes anchoredPosition below an offset
                // from that corner.
                marker.Star.rectTransform.anchorMin = marker.Star.rectTransform.anchorMax = Vector2.zero;
                // First among its siblings, so the native pins drawn after it sit on top of the
                // star.
                marker.Star.transform.SetAsFirstSibling();
            }

            // The pin root is recreated when the map changes size. Follow it.
            RectTransform star = marker.Star.rectTransform;

            if (star.parent != root)
            {
                star.SetParent(root, false);
                star.SetAsFirstSibling();
            }

            // Reapplied every frame because one star can move between the large map (17) and the
            // small map (13).
            star.sizeDelta = new Vector2(size, size);

            map.WorldToMapPoint(position, out float mx, out float mz);
            star.anchoredPosition = map.MapPointToLocalGuiPos(mx, mz, image);

            if (!marker.Star.gameObject.activeSelf)
                marker.Star.gameObject.SetActive(true);
        }

        private static class Patches
        {
            [HarmonyPatch(typeof(Minimap), "Update")]
            [HarmonyPostfix]
            [HarmonyPriority(Priority.Last)]
            private static void Update(Minimap __instance)
            {
                if (Markers.Count == 0) return;

                var zdos = ZDOMan.instance;
                double now = Time.realtimeSinceStartupAsDouble;
                bool large = __instance.m_mode == Minimap.MapMode.Large;
                bool small = __instance.m_mode == Minimap.MapMode.Small;

                // The stars live beside the native pins, under the pin root of the open map.
                RectTransform root = large ? __instance.m_pinRootLarge
                                   : small ? __instance.m_pinRootSmall
                                   : null;
                RawImage image = large ? __instance.m_mapImageLarge : __instance.m_mapImageSmall;

                // Walks backwards so RemoveAt does not shift entries not yet visited.
                for (int i = Markers.Count - 1; i >= 0; i--)
                {
                    Marker marker = Markers[i];
                    ZDO zdo = zdos?.GetZDO(marker.Id);

                    // Decides from whether the ZDO still exists, the current time and the expiry.
                    // A rejected marker loses both its star and its entry.
                    if (!MapRules.KeepDropMarker(
                        zdo != null,
                        now,
                        marker.ExpiresAt))
                    {
                        marker.Remove();
                        Markers.RemoveAt(i);
                        continue;
                    }

                    Draw(marker, __instance, zdo.GetPosition(), image, root, large ? 17f : 13f);
                }
            }
        }
    }
}
