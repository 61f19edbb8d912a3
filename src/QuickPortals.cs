/*
 * Shortens portal travel for the local player by rewriting the game's teleport wait thresholds and
 * black-screen fade check, gated on the destination area being loaded. The prefix and finalizer on
 * TeleportWorld.Teleport, or the Travel helper, set _caller and _portal, and the TeleportTo
 * postfix uses them to start one tracked trip that fills _traveller, _target, _distance and
 * _skipFade. During the trip the transpiled UpdateTeleport calls MoveWait and ReleaseWait, and the
 * transpiled UpdateBlackScreen calls FadeTeleport. All three read a per-frame readiness probe that
 * depends on residence tracked after each ZNet update. The UpdateTeleport postfix ends the trip
 * once teleporting stops.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Travel;

public static class QuickPortals
{
    private static Setting<bool> _on;
    private static Setting<float> _shortest;
    private static Setting<float> _farRange;
    /// <summary>
    /// Fed by TrackResidence through Observe and consulted by ProbeReadiness through Settled for
    /// the destination zone.
    /// </summary>
    private static readonly PortalAreaResidence Residence = new PortalAreaResidence();
    private static Harmony _harmony;
    private static bool _installed;

    /// <summary>
    /// Hooks Refresh to the toggle, so patches are applied or removed whenever Quick portals
    /// changes; the final Refresh call applies the starting value.
    /// </summary>
    public static void Init(SettingsPage page)
    {
        _on = page.Toggle("quick_portals", "Quick portals", true);
        _shortest = page.Slider("portal_shortest_wait", "Shortest portal wait", 0.5f, 0.1f, 8f, 0.1f);
        _farRange = page.Slider("portal_far_range", "Far portal range", 10000f, 100f, 20000f, 100f);
        page.Depends(_shortest, _on);
        page.Depends(_farRange, _on);
        _harmony = new Harmony("miteren.cyribex.travel.quickportals");
        LedgerTrack.Patch(_harmony, "travel quick portals");
        _on.Changed += Refresh;
        // The registered callback unhooks Refresh, removes every patch made by this Harmony
        // instance, and resets all trip, readiness and setting state.
        Ledger.Add("travel quick portals state", () =>
        {
            _on.Changed -= Refresh;
            _harmony.UnpatchSelf();
            _installed = false;
            _traveller = null;
            _caller = null;
            _portal = null;
            _skipFade = false;
            _placedAt = -1f;
            Residence.Clear();
            _resident = null;
            _readinessFrame = -1;
            _on = null;
            _farRange = null;
            _shortest = null;
            _harmony = null;
        });
        Refresh();
    }

    private static void Refresh()
    {
        // Turning off removes the patches and drops any trip in progress, so a later re-enable
        // does not inherit stale trip fields.
        if (!_on.Value)
        {
            _harmony.UnpatchSelf();
            _installed = false;
            _traveller = null;
            _caller = null;
            _portal = null;
            _skipFade = false;
            _placedAt = -1f;
            Residence.Clear();
            _resident = null;
            _readinessFrame = -1;
        }
        else if (!_installed)
        {
            // _installed keeps PatchAll from running twice when the toggle fires while already on.
            try
            {
                _harmony.PatchAll(typeof(Patches));
                _installed = true;
            }
            catch (System.Exception error)
            {
                // A PatchAll that throws partway can leave some patches applied, so all of them
                // are removed to fall back to the game's behavior.
                _harmony.UnpatchSelf();
                MwLog.Warn("Quick portals unavailable; using the game's portal behavior: " +
                    error.GetBaseException().Message);
            }
        }
    }

    /// <summary>
    /// Caches the probe per frame and reference position, so several callers in one frame probe at
    /// most once; setting _readinessFrame to -1 forces a fresh probe. Any exception from the probe
    /// counts as not ready.
    /// </summary>
    private static bool Readiness(out bool zones, out bool objects, out bool floor)
    {
        Vector3 reference = ZNet.instance != null ? ZNet.instance.GetReferencePosition() : Vector3.zero;
        if (_readinessFrame != Time.frameCount || _readinessReference != reference)
        {
            _readinessFrame = Time.frameCount;
            _readinessReference = reference;
            try { _ready = ProbeReadiness(out _zonesReady, out _objectsReady, out _floorReady); }
            catch { _ready = _zonesReady = _objectsReady = _floorReady = false; }
        }
        zones = _zonesReady; objects = _objectsReady; floor = _floorReady;
        return _ready;
    }

    /// <summary>
    /// Needs the managers to exist, the destination zone settled in Residence, and all nine zones
    /// of the 3x3 block around it both inside the active area of the reference position and loaded.
    /// Only then are objects at _target checked, the floor only if objects are ready, and
    /// QuickPortalRules.CanRelease decides.
    /// </summary>
    private static bool ProbeReadiness(out bool zones, out bool objects, out bool floor)
    {
        zones = objects = floor = false;
        if (ZoneSystem.instance == null || ZNetScene.instance == null || ZNet.instance == null ||
            ZDOMan.instance == null)
            return false;
        Vector2s destination = ZoneSystem.GetZone(_target);
        if (!Residence.Settled(destination.x, destination.y, Time.time)) return false;
        Vector3 reference = ZNet.instance.GetReferencePosition();
        for (int yy = -1; yy <= 1; yy++)
            for (int xx = -1; xx <= 1; xx++)
            {
                Vector2s zone = new Vector2s(destination.x + xx, destination.y + yy);
                if (!ZNetScene.InActiveArea(ZoneSystem.GetZonePos(zone), reference) ||
                    !ZoneSystem.instance.IsZoneLoaded(zone))
                    return false;
            }
        zones = true;
        objects = ZNetScene.instance.IsAreaReady(_target);
        float height;
        floor = objects && ZoneSystem.instance.FindFloor(_target, out height);
        return QuickPortalRules.CanRelease(zones, objects, floor);
    }

    /// <summary>
    /// Set only while a portal teleport is running, so the TeleportTo postfix can tell portal trips
    /// from other teleports.
    /// </summary>
    private static Player _caller;
    /// <summary>
    /// _traveller and the trip fields below describe the single tracked trip; _traveller is null
    /// when none is active.
    /// </summary>
    private static Player _traveller;
    private static TeleportWorld _portal;
    private static Vector3 _target;
    private static float _distance;
    private static float _started;
    private static Player _resident;
    private static Vector3 _readinessReference;
    private static bool _ready;
    private static bool _zonesReady, _objectsReady, _floorReady;
    private static int _readinessFrame = -1;

    /// <summary>
    /// Marks the portal and caller for the duration of TeleportTo; finally restores the previous
    /// values, so nested or throwing calls leave the outer ones intact.
    /// </summary>
    public static bool Travel(TeleportWorld portal, Player player, Vector3 position, Quaternion rotation)
    {
        Player caller = _caller; TeleportWorld previous = _portal;
        _caller = player; _portal = portal;
        try { return player.TeleportTo(position, rotation, true); }
        finally { _caller = caller; _portal = previous; }
    }

    /// <summary>
    /// Set from readiness in Begin and re-evaluated by MoveWait and FadeTeleport only while still
    /// true; Arrival resets it.
    /// </summary>
    private static bool _skipFade;
    /// <summary>
    /// Teleport timer value when ReleaseWait first ran on a loading trip; -1 means not yet
    /// recorded.
    /// </summary>
    private static float _placedAt = -1f;

    /// <summary>
    /// Replaces the 2-second move threshold in UpdateTeleport. For the traveller still skipping the
    /// fade, readiness is rechecked first, so lost readiness turns _skipFade off; the rules then
    /// derive the wait from distance, settings and the native value.
    /// </summary>
    public static float MoveWait(float nativeWait, Player player)
    {
        bool zones, objects, floor;
        if (player == _traveller && _skipFade) _skipFade = Readiness(out zones, out objects, out floor);
        return QuickPortalRules.MoveWait(player == _traveller, _skipFade, _distance,
            _shortest.Value, _farRange.Value, nativeWait);
    }

    /// <summary>
    /// Replaces the 8-second release threshold. Other players keep the native wait; a skipping trip
    /// gets the shortened wait only while ready; a loading trip records the timer on its first call
    /// and lets LoadingReleaseWait measure from it.
    /// </summary>
    public static float ReleaseWait(float nativeWait, Player player)
    {
        if (player != _traveller) return nativeWait;
        if (_skipFade)
        {
            bool zones, objects, floor;
            return Readiness(out zones, out objects, out floor)
                ? QuickPortalRules.Wait(_distance, _shortest.Value, _farRange.Value, nativeWait)
                : nativeWait;
        }
        if (_placedAt < 0f) _placedAt = player.m_teleportTimer;
        return QuickPortalRules.LoadingReleaseWait(_distance, _shortest.Value, _farRange.Value,
            nativeWait, _placedAt);
    }

    /// <summary>
    /// Stands in for IsTeleporting inside Hud.UpdateBlackScreen, so returning false keeps the
    /// screen from going black. Other teleports and non-skipping trips get true, and a skipping
    /// trip turns black only once CanSkipFade ends the skip.
    /// </summary>
    public static bool FadeTeleport(Player player)
    {
        if (!player.IsTeleporting()) return false;
        if (player != _traveller || !_skipFade) return true;
        bool zones, objects, floor;
        Readiness(out zones, out objects, out floor);
        _skipFade = QuickPortalRules.CanSkipFade(_skipFade, zones, objects, floor);
        return !_skipFade;
    }

    /// <summary>
    /// Requires exactly one 2.0, 8.0 and 15.0 constant, with the 2 and 8 ones compared against
    /// this.m_teleportTimer; otherwise it throws and Refresh falls back. After each 2.0 or 8.0 load
    /// it pushes this and calls MoveWait or ReleaseWait, whose result replaces the constant.
    /// </summary>
    public static IEnumerable<CodeInstruction> RewriteWaits(IEnumerable<CodeInstruction> instructions)
    {
        List<CodeInstruction> code = instructions.ToList();
        if (code.Count(i => i.LoadsConstant(2.0)) != 1 || code.Count(i => i.LoadsConstant(8.0)) != 1 ||
            code.Count(i => i.LoadsConstant(15.0)) != 1 ||
            !IsWaitGate(code, 2f, OpCodes.Ble_Un, OpCodes.Ble_Un_S) ||
            !IsWaitGate(code, 8f, OpCodes.Bgt, OpCodes.Bgt_S))
            throw new System.InvalidOperationException("Portal wait gates changed");
        MethodInfo moveWait = typeof(QuickPortals).GetMethod("MoveWait");
        MethodInfo releaseWait = typeof(QuickPortals).GetMethod("ReleaseWait");
        List<CodeInstruction> patched = new List<CodeInstruction>();
        foreach (CodeInstruction instruction in code)
        {
            patched.Add(instruction);
            if (!instruction.LoadsConstant(2.0) && !instruction.LoadsConstant(8.0)) continue;
            patched.Add(new CodeInstruction(OpCodes.Ldarg_0));
            patched.Add(new CodeInstruction(OpCodes.Call,
                instruction.LoadsConstant(2.0) ? moveWait : releaseWait));
        }
        return patched;
    }

    private static bool IsWaitGate(List<CodeInstruction> code, float wait,
        OpCode branch, OpCode shortBranch)
    {
        int constant = code.FindIndex(i => i.LoadsConstant(wait));
        // A gate reads ldarg.0, ldfld m_teleportTimer, the constant, then a branch, so the
        // constant needs two instructions before it and one after.
        if (constant < 2 || constant + 1 >= code.Count) return false;
        if (code[constant - 2].opcode != OpCodes.Ldarg_0 ||
            code[constant - 1].opcode != OpCodes.Ldfld ||
            !(code[constant - 1].operand is FieldInfo field) ||
            field.DeclaringType != typeof(Player) || field.Name != "m_teleportTimer" ||
            field.FieldType != typeof(float)) return false;
        return code[constant + 1].opcode == branch || code[constant + 1].opcode == shortBranch;
    }

    /// <summary>
    /// The single IsTeleporting call becomes a static call to FadeTeleport, which takes the
    /// receiver already on the stack as its Player argument.
    /// </summary>
    public static IEnumerable<CodeInstruction> RewriteFade(IEnumerable<CodeInstruction> instructions)
    {
        List<CodeInstruction> code = instructions.ToList();
        MethodInfo original = typeof(Character).GetMethod("IsTeleporting");
        List<CodeInstruction> calls = code.Where(i => i.Calls(original)).ToList();
        if (calls.Count != 1) throw new System.InvalidOperationException("Portal fade gate changed");
        calls[0].opcode = OpCodes.Call;
        calls[0].operand = typeof(QuickPortals).GetMethod("FadeTeleport");
        return code;
    }

    private static class Patches
    {
        /// <summary>
        /// Runs after each ZNet update. A changed, missing player or missing ZNet clears residence
        /// and the readiness cache; residence is also cleared while the reference zone differs from
        /// the player's zone, otherwise the current zone is observed.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "Update"), HarmonyPostfix]
        private static void TrackResidence()
        {
            Player player = Player.m_localPlayer;
            ZNet znet = ZNet.instance;
            if (player != _resident || player == null || znet == null)
            {
                Residence.Clear();
                _resident = player;
                _readinessFrame = -1;
            }
            if (player == null || znet == null) return;
            Vector2s reference = ZoneSystem.GetZone(znet.GetReferencePosition());
            Vector2s actual = ZoneSystem.GetZone(player.transform.position);
            if (reference != actual)
            {
                Residence.Clear();
                _readinessFrame = -1;
                return;
            }
            Residence.Observe(reference.x, reference.y, Time.time);
        }

        /// <summary>
        /// Prefix and finalizer save and restore _caller and _portal through __state, so Begin
        /// recognises the portal and the outer values return even if Teleport throws.
        /// </summary>
        [HarmonyPatch(typeof(TeleportWorld), "Teleport"), HarmonyPrefix]
        private static void Portal(TeleportWorld __instance, Player player, out PortalContext __state)
        {
            __state = new PortalContext { Caller = _caller, Portal = _portal };
            _caller = player; _portal = __instance;
        }
        [HarmonyPatch(typeof(TeleportWorld), "Teleport"), HarmonyFinalizer]
        private static void PortalEnd(PortalContext __state)
        { _caller = __state.Caller; _portal = __state.Portal; }

        /// <summary>
        /// Tracks only a successful distant teleport of the local player while it is the portal
        /// caller. Distance runs from the source portal to the target pushed back by the exit
        /// distance and down one unit: exit distance 1, identity rotation, target (10,5,0) gives
        /// (10,4,-1), about 10.8 from a portal at the origin. TrackResidence runs at once so the
        /// first probe sees current residence.
        /// </summary>
        [HarmonyPatch(typeof(Player), "TeleportTo"), HarmonyPostfix]
        private static void Begin(Player __instance, Vector3 pos, Quaternion rot,
            bool distantTeleport, bool __result)
        {
            if (!__result || !distantTeleport || _portal == null ||
                __instance != _caller || __instance != Player.m_localPlayer) return;
            _traveller = __instance; _target = pos;
            Vector3 placement = pos - rot * Vector3.forward * _portal.m_exitDistance - Vector3.up;
            _distance = Vector3.Distance(_portal.transform.position, placement);
            _started = Time.time; _placedAt = -1f; _readinessFrame = -1; TrackResidence();
            bool zones, objects, floor;
            _skipFade = Readiness(out zones, out objects, out floor);
        }

        [HarmonyPatch(typeof(Player), "UpdateTeleport"), HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Waits(IEnumerable<CodeInstruction> instructions)
        { return RewriteWaits(instructions); }

        /// <summary>
        /// Ends the trip and resets per-trip state once the traveller is no longer teleporting.
        /// </summary>
        [HarmonyPatch(typeof(Player), "UpdateTeleport"), HarmonyPostfix]
        private static void Arrival(Player __instance)
        {
            if (__instance != _traveller || __instance.IsTeleporting()) return;
            _traveller = null; _skipFade = false; _placedAt = -1f; _readinessFrame = -1;
        }

        [HarmonyPatch(typeof(Hud), "UpdateBlackScreen"), HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Fade(IEnumerable<CodeInstruction> instructions)
        { return RewriteFade(instructions); }
    }

    private struct PortalContext
    {
        public Player Caller;
        public TeleportWorld Portal;
    }
}
