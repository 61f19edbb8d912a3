/*
 * Keeps a role for each map pin alongside the game's pin object, in a weak table so an entry goes
 * away with its pin. Producers set the producer role through Tag, which also refreshes the full
 * map. Recover sets the saved role for saved location-icon pins, first from world sites near the
 * pin and then from a localized-name lookup bound by reflection on first use. Of prefers the
 * producer's role to the saved one, and answers None when the pin's type cannot take it. Site
 * lookup reads placed location instances on a server, and on a client it reads an index of
 * announced location icons that is rebuilt after a new ZoneSystem, LocationIconsChanged or Clear.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Travel
{
    // Map pins are animals, trees and ores too, so the prefab is no witness.
    // Producers mark what they place; the save file supplies the rest.
    public static class MapMarks
    {
        /// <summary>
        /// Producer is written only by Tag and Saved only by Recover, so a later Recover never
        /// overwrites a producer's role.
        /// </summary>
        private sealed class Roles
        {
            internal MapKindRules.Role Producer, Saved;
        }

        /// <summary>
        /// Not readonly because Clear swaps in a fresh table rather than emptying this one.
        /// </summary>
        private static ConditionalWeakTable<Minimap.PinData, Roles> _roles =
            new ConditionalWeakTable<Minimap.PinData, Roles>();
        /// <summary>
        /// Client-side index from zone to the announced location icons whose prefab maps to a role;
        /// icons with no role are never stored.
        /// </summary>
        private static readonly Dictionary<Vector2s, List<MapKindRules.Site>> RemoteSites =
            new Dictionary<Vector2s, List<MapKindRules.Site>>();
        /// <summary>
        /// Scratch list refilled by every SiteAt call, so its contents hold only until the next
        /// call.
        /// </summary>
        private static readonly List<MapKindRules.Site> Nearby = new List<MapKindRules.Site>();
        private static ZoneSystem _zones;
        /// <summary>
        /// True once RemoteSites reflects the icons of the current ZoneSystem.
        /// </summary>
        private static bool _remoteIndexed;

        /// <summary>
        /// Set before the reflection lookup, so a missing assembly or method is searched for only
        /// once and the delegate stays null.
        /// </summary>
        private static bool _localizedBound;
        private static Func<int, string, string> _localizedPrefab;

        public static void Tag(Minimap.PinData pin, MapKindRules.Role role)
        {
            if (pin == null) return;
            // GetOrCreateValue reuses an existing entry, so any saved role already recovered for
            // this pin is kept.
            _roles.GetOrCreateValue(pin).Producer = role;
            FullMap.RefreshPins();
        }

        public static void TagChartmaker(Minimap.PinData pin, string prefab) =>
            Tag(pin, MapKindRules.Prefab(prefab));

        // One maker only knows it lived for a day, not its word.
        public static void TagTimed(Minimap.PinData pin) =>
            Tag(pin, MapKindRules.Role.Timed);

        public static void Forget(Minimap.PinData pin)
        {
            // Removes both the producer and saved roles at once.
            if (pin != null) _roles.Remove(pin);
        }

        // The weak keys outliving a world is not leaking objects.
        public static void Clear()
        {
            // Outstanding entries in the old table are left to be collected with their pins.
            _roles = new ConditionalWeakTable<Minimap.PinData, Roles>();
            RemoteSites.Clear();
            Nearby.Clear();
            _zones = null;
            _remoteIndexed = false;
        }

        public static MapKindRules.Role Of(Minimap.PinData pin)
        {
            // A pin never tagged or recovered has no entry and reads as None.
            if (pin == null || !_roles.TryGetValue(pin, out Roles roles)) return MapKindRules.Role.None;
            // A producer's say, and only for a pin of its own kind.
            MapKindRules.Role role = roles.Producer != MapKindRules.Role.None ? roles.Producer : roles.Saved;
            // The chosen role is combined with the pin's type and checked against it, so a role
            // stored on a pin of the wrong type reads as None rather than leaking through.
            if (!MapKindRules.TypeCanBe((int) pin.m_type, MapKindRules.Of((int) pin.m_type, role)))
                return MapKindRules.Role.None;
            return role;
        }

        // The world's own sites when the save omits a prefab. Player pins keep
        // the name rule: a player's words must not take a location role.
        internal static void Recover(Minimap.PinData pin)
        {
            // A null pin or an unsaved pin is left untouched.
            if (pin?.m_save != true) return;
            int type = (int) pin.m_type;
            Roles known = _roles.GetOrCreateValue(pin);
            // Reset first, so recovering a pin that is no longer one of the three icon types
            // clears an earlier answer.
            known.Saved = MapKindRules.Role.None;
            if (type != (int) Minimap.PinType.Icon0 && type != (int) Minimap.PinType.Icon2
                && type != (int) Minimap.PinType.Icon4)
                return;
            // The nearby-site answer wins, and the localized name is consulted only when it yields
            // None.
            known.Saved = MapKindRules.Recover(type, pin.m_name, SiteAt(pin.m_pos, type));
            if (known.Saved == MapKindRules.Role.None) known.Saved = LocalizedRole(type, pin.m_name);
        }

        // The chartmaker's word across languages, without holding the type up.
        private static MapKindRules.Role LocalizedRole(int type, string name)
        {
            if (string.IsNullOrEmpty(name)) return MapKindRules.Role.None;
            if (!_localizedBound)
            {
                _localizedBound = true;
                // Type.GetType returns null when the assembly or type cannot be found, which
                // leaves the delegate unbound rather than throwing.
                MethodInfo savedPrefab = Type.GetType("CyriBex.Equipment.ChartmakerPins, cyribex.equipment")
                    ?.GetMethod("SavedPrefab");
                if (savedPrefab != null)
                    _localizedPrefab = (Func<int, string, string>)
                        Delegate.CreateDelegate(typeof(Func<int, string, string>), savedPrefab);
            }
            // When the delegate is unbound, Prefab receives null.
            return MapKindRules.Prefab(_localizedPrefab?.Invoke(type, name));
        }

        // A location-icon change while a remote map is open must rebuild it.
        internal static void LocationIconsChanged() => _remoteIndexed = false;

        private static MapKindRules.Role SiteAt(Vector3 point, int type)
        {
            ZoneSystem zones = ZoneSystem.instance;
            ZNet net = ZNet.instance;
            if (zones == null || net == null) return MapKindRules.Role.None;
            // A new server's sites are not the last one's.
            if (zones != _zones)
            {
                // A different ZoneSystem instance means a different world or server, so the client
                // index is discarded.
                _zones = zones;
                _remoteIndexed = false;
                RemoteSites.Clear();
            }
            // The server reads placed location instances directly, while a client uses the index
            // built below.
            bool server = net.IsServer();
            // A remote client has only the announced icons to reason from.
            if (!server && !_remoteIndexed)
            {
                // Marked before building, so the index is built once per ZoneSystem until
                // LocationIconsChanged or Clear resets the flag.
                _remoteIndexed = true;
                RemoteSites.Clear();
                foreach (KeyValuePair<Vector3, string> icon in zones.m_locationIcons)
                {
                    MapKindRules.Site mapped = Site(icon.Key, icon.Value);
                    if (mapped.Tag == MapKindRules.Role.None) continue;
                    // Bucketed by zone so a lookup only touches the zones around the point.
                    Vector2s zone = ZoneSystem.GetZone(icon.Key);
                    if (!RemoteSites.TryGetValue(zone, out List<MapKindRules.Site> list))
                        RemoteSites.Add(zone, list = new List<MapKindRules.Site>());
                    list.Add(mapped);
                }
            }
            // The zones within a metre of the point.
            Vector2s low = ZoneSystem.GetZone(point - Vector3.one);
            Vector2s high = ZoneSystem.GetZone(point + Vector3.one);
            Nearby.Clear();
            // Usually low equals high and one zone is visited; a point within a metre of a zone
            // border visits two, and one near a corner visits four.
            for (short gy = low.y; gy <= high.y; gy++)
            for (short gx = low.x; gx <= high.x; gx++)
            {
                Vector2s zone = new Vector2s(gx, gy);
                if (server)
                {
                    // Only instances that are placed and have a location contribute, at most one
                    // per zone.
                    if (zones.m_locationInstances.TryGetValue(zone, out ZoneSystem.LocationInstance found)
                        && found.m_placed && found.m_location != null)
                        Nearby.Add(Site(found.m_position, found.m_location.m_prefabName));
                }
                else if (RemoteSites.TryGetValue(zone, out List<MapKindRules.Site> sites))
                    Nearby.AddRange(sites);
            }
            // The gathered sites go to MapKindRules.At with the point's x and z, so height plays
            // no part in the choice.
            return MapKindRules.At(point.x, point.z, type, Nearby);
        }

        private static MapKindRules.Site Site(Vector3 position, string prefab)
        {
            // The site's type is derived from its tag through ChartmakerType, so both fields agree
            // with the prefab's role.
            MapKindRules.Role tag = MapKindRules.Prefab(prefab);
            return new MapKindRules.Site {
                X = position.x, Z = position.z, Tag = tag,
                Type = MapKindRules.ChartmakerType(tag) };
        }
    }
}
