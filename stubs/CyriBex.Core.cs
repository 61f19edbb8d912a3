// Small working replacement for the maker's shared CyriBex.Core module: module start-up and teardown
// (ModuleLife, Ledger), settings pages stored in the BepInEx ConfigFile, logging, text lookup,
// theme values and the HUD/panel helpers the plug-in calls. Single-player view: no server sync.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace CyriBex.Core
{
    /// <summary>Runs a module's init and, on Leaving or End, its ledger of teardown steps (last first, once).</summary>
    public static class ModuleLife
    {
        static readonly HashSet<string> Running = new HashSet<string>();
        internal static string Current;

        public static void Start(string module, Action init)
        {
            string outer = Current;
            Current = module;
            Running.Add(module);
            try { init(); }
            catch (Exception e) { MwLog.Error(module + ": start failed: " + e); End(module); }
            finally { Current = outer; }
        }

        public static void Leaving(string module) => End(module);

        public static void End(string module)
        {
            if (!Running.Remove(module)) return;
            if (!Ledger.Steps.TryGetValue(module, out var steps)) return;
            Ledger.Steps.Remove(module);
            for (int i = steps.Count - 1; i >= 0; i--)
                try { steps[i].Value(); }
                catch (Exception e) { MwLog.Error(module + ": teardown '" + steps[i].Key + "' failed: " + e); }
        }
    }

    public static class Ledger
    {
        internal static readonly Dictionary<string, List<KeyValuePair<string, Action>>> Steps = new Dictionary<string, List<KeyValuePair<string, Action>>>();

        /// <summary>Records a teardown step for the module that is starting.</summary>
        public static void Add(string name, Action teardown)
        {
            string module = ModuleLife.Current ?? "";
            if (!Steps.TryGetValue(module, out var list)) Steps[module] = list = new List<KeyValuePair<string, Action>>();
            list.Add(new KeyValuePair<string, Action>(name, teardown));
        }
    }

    public static class LedgerTrack
    {
        public static void Patch(Harmony harmony, string name) => Ledger.Add(name, harmony.UnpatchSelf);
        public static void Object(UnityEngine.Object obj, string name) => Ledger.Add(name, () => { if (obj) UnityEngine.Object.Destroy(obj); });
    }

    public static class MwLog
    {
        static readonly HashSet<string> Warned = new HashSet<string>();
        public static void Debug(string message) => UnityEngine.Debug.Log("[CyriBex] " + message);
        public static void Warn(string message) => UnityEngine.Debug.LogWarning("[CyriBex] " + message);
        public static void Error(string message) => UnityEngine.Debug.LogError("[CyriBex] " + message);
        public static void WarnOnce(string key, string message) { if (Warned.Add(key)) Warn(message); }
    }

    public enum SettingPolicy { Personal, Client, Shared, Server, ServerOrSolo, ServerOwned, TimedApply, UsesServer }

    public static class Settings
    {
        /// <summary>Whether this player may use admin tools; the single-player stand-in says yes.</summary>
        public static bool CanAdmin => true;
        /// <summary>No server pushes values here, so no setting is ever locked.</summary>
        public static bool IsLockedOnServer(string id) => false;
        public static SettingsPage Page(ConfigFile config, string id, string title) => new SettingsPage(config, id, title);

        /// <summary>Removes keys no setting binds any more from the file.</summary>
        public static void DropRetired(ConfigFile config, params string[] keys)
        {
            var gone = config.OrphanedEntries.Keys.Where(d => keys.Contains(d.Key)).ToList();
            foreach (var d in gone) config.OrphanedEntries.Remove(d);
            if (gone.Count > 0) config.Save();
        }
    }

    /// <summary>One module's settings; each setting is a ConfigEntry in the section named by the page title.</summary>
    public class SettingsPage
    {
        readonly ConfigFile _config;
        string _group, _showOn;
        public string Id { get; }
        public string Title { get; }
        internal SettingsPage(ConfigFile config, string id, string title) { _config = config; Id = id; Title = title; }

        Setting<T> Add<T>(string key, string label, T def, SettingPolicy policy, Func<T, T> fit = null)
        {
            SettingTips.Labels[Id + "." + key] = label;
            return new Setting<T>(_config.Bind(Title, key, def, label), Id + "." + key, policy, fit) { Group = _group, ShowOn = _showOn };
        }

        public Setting<bool> Toggle(string key, string label, bool def, SettingPolicy policy = SettingPolicy.Personal, bool advanced = false) => Add(key, label, def, policy);
        public Setting<string> Text(string key, string label, string def, SettingPolicy policy = SettingPolicy.Personal, bool advanced = false) => Add(key, label, def, policy);
        public Setting<float> Slider(string key, string label, float def, float min, float max, float step, SettingPolicy policy = SettingPolicy.Personal, bool advanced = false) =>
            Add(key, label, def, policy, v => Mathf.Clamp(step > 0 ? min + Mathf.Round((v - min) / step) * step : v, min, max));
        public Setting<string> Choice(string key, string label, string def, string[] options, SettingPolicy policy = SettingPolicy.Personal) =>
            Add(key, label, def, policy, v => options.Contains(v) ? v : def);
        /// <summary>An action button on the page, shown while available answers true.</summary>
        public void Button(string key, string label, string text, Action press, Func<bool> available = null)
        {
            SettingsWindow.Buttons[key] = (press, available);
            Ledger.Add("button " + key, () => SettingsWindow.Buttons.Remove(key));
        }
        public void ShowOn(string screen) => _showOn = screen;
        public void Group(string name) => _group = name;
        public void Hide<T>(Setting<T> setting) => setting.Hidden = true;
        public void Depends<T>(Setting<T> setting, Setting<bool> on) => setting.DependsOn = on;
    }

    public class Setting<T>
    {
        readonly ConfigEntry<T> _entry;
        readonly Func<T, T> _fit;
        public event Action Changed;
        public string Id { get; }
        public SettingPolicy Policy { get; }
        public string Group { get; internal set; }
        public string ShowOn { get; internal set; }
        public bool Hidden { get; internal set; }
        public Setting<bool> DependsOn { get; internal set; }
        public bool ServerInEffect => Settings.IsLockedOnServer(Id);
        public bool Editable => !ServerInEffect;

        internal Setting(ConfigEntry<T> entry, string id, SettingPolicy policy, Func<T, T> fit)
        {
            _entry = entry; Id = id; Policy = policy; _fit = fit;
            if (fit != null) entry.Value = fit(entry.Value);
            entry.SettingChanged += (s, e) => Changed?.Invoke();
        }

        public T Value { get => _entry.Value; set => _entry.Value = _fit == null ? value : _fit(value); }
    }

    /// <summary>Writes a setting from its text form, as the settings window does.</summary>
    public static class SettingsWindow
    {
        internal static readonly Dictionary<string, (Action press, Func<bool> available)> Buttons = new Dictionary<string, (Action press, Func<bool> available)>();

        /// <summary>Presses the page button with this key, as a player does, if it is there and available.</summary>
        public static bool Press(string key)
        {
            if (!Buttons.TryGetValue(key, out var b) || b.available != null && !b.available()) return false;
            b.press();
            return true;
        }

        public static void Write<T>(Setting<T> setting, string text)
        {
            if (setting != null && ConfigEntryBase.TryRead(text, typeof(T), out object v)) setting.Value = (T)v;
        }
        public static void Close() { }
    }

    [Flags] public enum PanelSurface { Portals = 1, Weather = 2, Clock = 4, Map = 8, FullMap = 16, PortalPicker = 32 }

    /// <summary>Which module draws each panel; with no other module here, this one may use all.</summary>
    public static class PanelOwners
    {
        public static bool CanUse(PanelSurface surface) => true;
    }

    public static class Lang
    {
        public static event Action Changed;
        public static string T(string key, string fallback, params object[] args) =>
            args == null || args.Length == 0 ? fallback : string.Format(CultureInfo.InvariantCulture, fallback, args);
    }

    public static class HudShell
    {
        static bool _enabled = true;
        public static event Action EnabledChanged;
        public static bool Enabled { get => _enabled; set { if (_enabled == value) return; _enabled = value; EnabledChanged?.Invoke(); } }
    }

    /// <summary>Text lines under the minimap, kept by id and ordered by their order number.</summary>
    public static class HudDock
    {
        static readonly Dictionary<string, KeyValuePair<int, Func<string>>> Lines = new Dictionary<string, KeyValuePair<int, Func<string>>>();
        public static void SetLine(string id, int order, Func<string> read) => Lines[id] = new KeyValuePair<int, Func<string>>(order, read);
        public static void ClearLine(string id) => Lines.Remove(id);
        /// <summary>The line's text as the HUD shows it now; null when no line has this id.</summary>
        public static string Read(string id) => Lines.TryGetValue(id, out var line) ? line.Value() : null;
    }

    public static class HudParts
    {
        public static bool MinimapText => true;
        public static Image Box(RectTransform rt, Color fill, Color border, float radius, float borderWidth)
        {
            Image image = rt.GetComponent<Image>() ?? rt.gameObject.AddComponent<Image>();
            image.sprite = Shapes.Fill(radius);
            image.color = fill;
            return image;
        }
        public static Image PanelBox(RectTransform rt, float radius) => Box(rt, Theme.Panel, Theme.Border, radius, 1f);
    }

    public struct WeatherDisplayData
    {
        public string Name;
        public string Id;
    }

    public static class WeatherDisplay
    {
        public static event Action Changed;
        /// <summary>The game's current weather, localized; no weather module here, so there is no cyribex weather id.</summary>
        public static WeatherDisplayData Read() => new WeatherDisplayData { Name = Localization.instance?.Localize(EnvMan.instance?.m_weather) };
        public static string FormatClock(float dayFraction, bool clock24)
        {
            int minutes = (int)(Mathf.Repeat(dayFraction, 1f) * 1440f);
            int h = minutes / 60, m = minutes % 60;
            return clock24 ? h.ToString("00", CultureInfo.InvariantCulture) + ":" + m.ToString("00", CultureInfo.InvariantCulture)
                : ((h + 11) % 12 + 1).ToString(CultureInfo.InvariantCulture) + ":" + m.ToString("00", CultureInfo.InvariantCulture) + (h < 12 ? " AM" : " PM");
        }
    }

    public enum TextRole { Body, HudSecondary, SmallLabel }

    public static class Theme
    {
        public static event Action Changed;
        public static Color Text = new Color(0.92f, 0.9f, 0.86f, 1f);
        public static Color TextDim = new Color(0.7f, 0.68f, 0.64f, 1f);
        public static Color Faint = new Color(0.5f, 0.48f, 0.45f, 1f);
        public static Color Heading = new Color(1f, 0.93f, 0.8f, 1f);
        public static Color Accent = new Color(0.95f, 0.7f, 0.3f, 1f);
        public static Color Line = new Color(1f, 1f, 1f, 0.12f);
        public static Color Border = new Color(1f, 1f, 1f, 0.18f);
        public static Color Panel = new Color(0.08f, 0.08f, 0.09f, 0.85f);
        public static Color PanelSolid = new Color(0.1f, 0.1f, 0.11f, 1f);
        public static float FontSize = 16f, Radius = 8f, RadiusSmall = 4f, RadiusWindow = 12f;

        public static void NormalizeText(TMP_Text text) { text.color = Text; }
        public static void StyleText(TMP_Text text, TextRole role)
        {
            text.fontSize = role == TextRole.Body ? FontSize : 12f;
            text.color = role == TextRole.HudSecondary ? TextDim : Text;
        }
    }

    /// <summary>Named sprites; each name gets one sprite, made on first use.</summary>
    public static class Glyphs
    {
        static readonly Dictionary<string, Sprite> Made = new Dictionary<string, Sprite>();
        internal static Sprite Named(string name) { if (!Made.TryGetValue(name, out var s)) Made[name] = s = Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.zero); s.name = name; return s; }
        public static Sprite Get(string name) => Named("glyph:" + name);
        public static Sprite GetMapMarker(string name) => Named("marker:" + name);
        public static Sprite GetMapArt(string name) => Named("art:" + name);
    }

    public static class Shapes
    {
        public static Sprite Fill(float radius) => Glyphs.Named("fill:" + radius.ToString(CultureInfo.InvariantCulture));
        public static Sprite Ring(float size, float width) => Glyphs.Named("ring:" + size.ToString(CultureInfo.InvariantCulture) + "/" + width.ToString(CultureInfo.InvariantCulture));
    }

    public enum ModulePresence { Unknown, Present, Supported, RequiredRelevant, Absent }
    public enum ServerPresence { Unknown, Confirmed, ConfirmedAbsent }

    /// <summary>What the server runs; the host runs this same module set unless the handshake reported otherwise.</summary>
    public static class ModuleSetParity
    {
        static readonly Dictionary<string, ModulePresence> Reported = new Dictionary<string, ModulePresence>();
        /// <summary>The handshake: the server tells this client how it runs one of its modules.</summary>
        public static void Report(string module, ModulePresence presence) => Reported[module] = presence;
        public static ModulePresence ServerModule(string module) => Reported.TryGetValue(module, out var p) ? p : ModulePresence.Present;
        public static ServerPresence Presence => ServerPresence.Confirmed;
        public static bool ServerLacksCyriBex => Presence == ServerPresence.ConfirmedAbsent;
    }

    /// <summary>The hover text shown for a setting: its label, looked up by setting id.</summary>
    public static class SettingTips
    {
        internal static readonly Dictionary<string, string> Labels = new Dictionary<string, string>();
        public static string Shown(string id) => Labels.TryGetValue(id, out string label) ? label : null;
    }

    public static class KeyHintMath
    {
        /// <summary>The platform's KeyHints preference: 0 hides the native button hints.</summary>
        public static bool NativeButtonHintsOn(int keyHintsPref) => keyHintsPref != 0;
    }

    public static class ContainerAccessRules
    {
        /// <summary>A take-all counts as granted for one second after it started.</summary>
        public static bool TakeAllGranted(float lastTakeAllTime, float now) => lastTakeAllTime > 0f && now - lastTakeAllTime < 1f;
    }

    public static class RoutedSenderRules
    {
        public static bool FromServer(long sender, long serverPeer) => sender != 0L && sender == serverPeer;
        /// <summary>A routed message's claimed sender must be the peer it came in from.</summary>
        public static bool ArrivedFrom(long sender, long peer) => sender == peer;
    }

    /// <summary>Names of routed RPCs whose sender is checked; this stand-in only records them.</summary>
    public static class RoutedRpcGuard
    {
        static readonly HashSet<string> Guarded = new HashSet<string>();
        public static void Register(IEnumerable<string> names) => Guarded.UnionWith(names);
    }


    /// <summary>A long id kept in an object's ZDO that stays the same across saves; only the owner assigns it.</summary>
    public static class StableObjectId
    {
        const string Key = "cyribex.stable_id";
        static readonly System.Random Rng = new System.Random();
        public static long Read(ZDO zdo) => zdo == null ? 0L : zdo.GetLong(Key, 0L);
        public static long Ensure(ZDO zdo)
        {
            long id = Read(zdo);
            if (id != 0L || zdo == null || !zdo.IsOwner()) return id;
            do id = Rng.NextInt64(); while (id == 0L);
            zdo.Set(Key, id);
            return id;
        }
        /// <summary>Asks the owner for an id; with no owner round-trip here, an owner assigns it now and nothing is sent.</summary>
        public static bool Request(ZDO zdo) { if (zdo != null && zdo.IsOwner()) Ensure(zdo); return false; }
        /// <summary>No world-wide index of ids exists here, so absence is never proven.</summary>
        public static bool CanProveAbsent(long id) => false;
    }

    public static class PinTeleport
    {
        public static void Init() { }
        public static void Clear() { }
        public static bool TryGo(Player player, Vector3 target) =>
            player != null && player.TeleportTo(target, player.transform.rotation, true);
    }

    public static class CheatTravel
    {
        /// <summary>Cheat travel follows the game's cheat switch, which its console turns on and off.</summary>
        public static bool Available => Terminal.m_cheat;
        public static bool GoHere(Vector3 target) => Available && PinTeleport.TryGo(Player.m_localPlayer, target);
    }

    public static class CompassPins
    {
        public static Minimap.PinData Tracked { get; private set; }
        public static void SetTracked(Minimap.PinData pin) => Tracked = pin;
    }

    /// <summary>Announcements of great drops (id, tint, expiry) from the module that finds them.</summary>
    public static class GreatDrops
    {
        public static event Action<ZDOID, Color, double> Appeared;
        public static event Action Cleared;
        public static void Announce(ZDOID id, Color tint, double expiry) => Appeared?.Invoke(id, tint, expiry);
        public static void Clear() => Cleared?.Invoke();
    }

    /// <summary>Container locks another module may hold; none does here.</summary>
    public static class ContainerAccess
    {
        public static bool InUse(Container container) => false;
        public static bool GrantReady(Container container) => true;
    }

    public static class RoutedSender
    {
        /// <summary>Reads a routed message's method and claimed sender without moving the package.</summary>
        public static bool TryPeek(ZPackage pkg, HashSet<int> methods, out int method, out long sender)
        {
            method = 0; sender = 0L;
            int pos = pkg.GetPos();
            try
            {
                var data = new ZRoutedRpc.RoutedRPCData();
                data.Deserialize(pkg);
                method = data.m_methodHash; sender = data.m_senderPeerID;
                return methods.Contains(method);
            }
            catch (Exception) { return false; }
            finally { pkg.SetPos(pos); }
        }
        public static long ArrivalPeer(ZRoutedRpc routed, ZRpc rpc) => ZNet.instance?.GetPeer(rpc)?.m_uid ?? 0L;
    }

    public static class GraveCommitRules
    {
        public class Delivery { public long Owner; public string Source; public string[] Tokens; }
    }

    /// <summary>Readers told about world saves: which ZDOs they watch and what each save delivered.</summary>
    public static class WorldSaveReceipts
    {
        public class Reader
        {
            public string Prefix;
            public Func<ZDO, bool> Eligible;
            public Func<ZDO, string, long, GraveCommitRules.Delivery[]> Saved;
            public Func<string, GraveCommitRules.Delivery[]> Loaded;
            public Action<GraveCommitRules.Delivery> Confirm;
            public Action<IEnumerable<GraveCommitRules.Delivery>> Committed;
        }
        static readonly List<Reader> Readers = new List<Reader>();
        public static void Register(Reader reader) { Readers.Add(reader); Ledger.Add("world save receipts " + reader.Prefix, () => Readers.Remove(reader)); }
        /// <summary>A world save: each reader issues deliveries for the ZDOs it watches, then hears them committed.</summary>
        public static void Save(IEnumerable<ZDO> zdos)
        {
            foreach (Reader r in Readers.ToArray())
                r.Committed(zdos.Where(r.Eligible).SelectMany(z => r.Saved(z, r.Prefix, z.GetOwner())).ToArray());
        }
    }
}
