// Stand-in for the game's world objects (characters, players, beds, chests, items, ships, carts, portals, wards,
// portal effects): plain components with the members the plug-in calls and simple real behaviour; no physics.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Game-world components with simple in-memory behaviour and no physics. Characters, players,
/// ships, carts and wards add themselves to static lists on Awake and leave them on OnDestroy.
/// Lookups such as GetCharactersInRange, GetLocalShip, GetStandingOnShip and CheckAccess scan those
/// lists. Per-object state such as tamed, dead, bed owner, portal link, ward permissions and chest
/// items is read from each object's ZDO through its ZNetView. Player.Save and Load must stay in
/// step field by field. A teleport spans several Update calls and lasts until UpdateTeleport clears
/// m_teleporting.
/// </summary>
public interface IMonoUpdater { }

// Save-data versions the player-data reader accepts.
public static class Version
{
    public enum PlayerData { NoMods = 1, PlayerModpack = 2 }
    public enum Item { Trophy = 1, NewQuality = 2 }
}

// Search extent for ZDOMan.FindSectorObjects: zones around the centre, distant-object zones, and whether all objects count.
public struct SimulationDistance
{
    public int m_area, m_distantArea; public bool m_all;
    public SimulationDistance(int area, int distantArea, bool all) { m_area = area; m_distantArea = distantArea; m_all = all; }
}

public class Character : MonoBehaviour
{
    public static int s_groundRayMask = 1;
    static readonly List<Character> s_characters = new List<Character>();
    public ZNetView m_nview;
    public Rigidbody m_body;
    public bool m_onGround = true, m_swimming;
    protected ZDO Zdo => m_nview != null ? m_nview.GetZDO() : null;
    protected virtual void Awake() { m_nview = GetComponent<ZNetView>(); m_body = GetComponent<Rigidbody>(); s_characters.Add(this); }
    protected virtual void OnDestroy() => s_characters.Remove(this);
    public static void GetCharactersInRange(Vector3 point, float radius, List<Character> characters)
    { foreach (var c in s_characters) if (c && Vector3.Distance(c.transform.position, point) < radius) characters.Add(c); }
    public virtual bool IsPlayer() => false;
    public virtual bool IsTeleporting() => false;
    public bool IsTamed() => Zdo != null && Zdo.GetBool(ZDOVars.s_tamed, false);
    public bool IsDead() => Zdo != null && Zdo.GetBool(ZDOVars.s_dead, false);
    public bool IsOnGround() => m_onGround;
    public bool IsSwimming() => m_swimming;
    public MonoBehaviour GetBaseAI() => GetComponent<MonsterAI>();
    public ZDOID GetZDOID() => Zdo != null ? Zdo.m_uid : ZDOID.None;
}

public class Humanoid : Character
{
    public Inventory m_inventory = new Inventory();
    public Inventory GetInventory() => m_inventory;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsTeleportable(bool allowAllItems) => m_inventory.IsTeleportable(allowAllItems);
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    static readonly List<Player> s_players = new List<Player>();
    public string m_playerName = "";
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public float m_runSpeedFactor = 1f, m_jogSpeedFactor = 1f, m_runStaminaDrain = 10f, m_maxAirAltitude;
    public bool m_isLoading, m_inIntro, m_inCutscene, m_debugFly;
    public CapsuleCollider m_collider;
    public Transform m_eye;
    public Vector3 m_lookDir = Vector3.forward, m_lastGroundPoint;
    public Heightmap m_lastGroundHeightmap;
    public Rigidbody m_lastAttachBody;
    // Attachment (seat, helm): set by the host or ShipControlls.
    public bool m_attached; public Transform m_attachPoint;
    // Teleport: TeleportTo starts it, UpdateTeleport moves the player after 2 s and releases it once the area is ready.
    public bool m_teleporting, m_distantTeleport, m_placed;
    public float m_teleportTimer;
    public Vector3 m_teleportTargetPos; public Quaternion m_teleportTargetRot = Quaternion.identity;
    public string m_lastMessage;
    public static List<Player> GetAllPlayers() => s_players;
    protected override void Awake()
    {
        base.Awake(); s_players.Add(this);
        m_collider = m_collider ?? GetComponent<CapsuleCollider>(); m_eye = m_eye ?? transform;
    }
    protected override void OnDestroy() { base.OnDestroy(); s_players.Remove(this); if (m_localPlayer == this) m_localPlayer = null; }
    public override bool IsPlayer() => true;
    public long GetPlayerID() => Zdo != null ? Zdo.GetLong(ZDOVars.s_playerID, 0L) : 0L;
    public string GetPlayerName() => m_playerName;
    public override bool IsTeleporting() => m_teleporting;
    public bool InIntro() => m_inIntro;
    public bool InCutscene() => m_inCutscene;
    public bool IsDebugFlying() => m_debugFly;
    public float GetRadius() => m_collider != null ? m_collider.radius : 0.5f;
    public float GetHeight() => m_collider != null ? m_collider.height : 2f;
    public void SetLookDir(Vector3 dir) => m_lookDir = dir.normalized;
    public void InvalidateCachedLiquidDepth() { }
    /// <summary>
    /// Only stores the text in m_lastMessage and shows nothing, unlike the game, which puts the
    /// message on the HUD.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) => m_lastMessage = msg;
    public bool IsAttached() => m_attached;
    public Transform GetAttachPoint() => m_attached ? m_attachPoint : null;
    public bool IsAttachedToShip() => GetAttachPoint() != null && m_attachPoint.GetComponentInParent<Ship>() != null;
    public Ship GetControlledShip()
    { var c = GetAttachPoint() != null ? m_attachPoint.GetComponentInParent<ShipControlls>() : null; return c != null ? c.m_ship : null; }
    public Ship GetStandingOnShip()
    { if (!IsOnGround() || IsAttached()) return null; foreach (var u in Ship.Instances) if (u is Ship s && s && s.m_players.Contains(this)) return s; return null; }

    // Writes the player data layout the deck reader walks: header, inventory, empty sections, custom data.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(ZPackage pkg)
    {
        pkg.Write((int)Version.PlayerData.PlayerModpack);
        for (int i = 0; i < 4; i++) pkg.Write(0);
        pkg.Write(m_playerName); pkg.Write(0);
        m_inventory.Save(pkg);
        for (int i = 0; i < 8; i++) pkg.Write(0);
        pkg.Write(""); pkg.Write("");
        for (int i = 0; i < 8; i++) pkg.Write(0);
        pkg.Write(2); pkg.Write(0);
        pkg.Write(m_customData.Count);
        foreach (var kv in m_customData) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        for (int i = 0; i < 3; i++) pkg.Write(0);
    }
    // Reads what Save writes.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg)
    {
        for (int i = 0; i < 5; i++) pkg.ReadInt();
        m_playerName = pkg.ReadString(); pkg.ReadInt();
        m_inventory.Load(pkg);
        for (int i = 0; i < 8; i++) pkg.ReadInt();
        pkg.ReadString(); pkg.ReadString();
        for (int i = 0; i < 10; i++) pkg.ReadInt();
        m_customData.Clear();
        for (int n = pkg.ReadInt(), i = 0; i < n; i++) m_customData[pkg.ReadString()] = pkg.ReadString();
    }
    [MethodImpl(MethodImplOptions.NoInlining)] public void Update() => UpdateTeleport(Time.deltaTime);
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnSpawned() => m_maxAirAltitude = transform.position.y;
    [MethodImpl(MethodImplOptions.NoInlining)] public float GetRunSpeedFactor() => m_runSpeedFactor;
    [MethodImpl(MethodImplOptions.NoInlining)] public float GetJogSpeedFactor() => m_jogSpeedFactor;
    // Running costs m_runStaminaDrain per second; returns the stamina this step uses.
    [MethodImpl(MethodImplOptions.NoInlining)] public float CheckRun(Vector3 moveDir, float dt) => moveDir == Vector3.zero ? 0f : m_runStaminaDrain * dt;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting() || IsDead()) return false;
        m_teleporting = true; m_placed = false; m_distantTeleport = distantTeleport; m_teleportTimer = 0f;
        m_teleportTargetPos = pos; m_teleportTargetRot = rot;
        return true;
    }
    // Keeps the comparisons `m_teleportTimer > 2f &&` and `m_teleportTimer > 8f ||` (the quick-portal waits rewrite them).
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateTeleport(float dt)
    {
        if (!m_teleporting) return;
        m_teleportTimer += dt;
        if (m_teleportTimer > 2f && !m_placed)
        {
            transform.position = m_teleportTargetPos; transform.rotation = m_teleportTargetRot;
            if (m_body != null) m_body.linearVelocity = Vector3.zero;
            m_placed = true;
        }
        bool ready = ZNetScene.instance == null || ZNetScene.instance.IsAreaReady(m_teleportTargetPos) || m_teleportTimer > 15f;
        if (m_placed && (m_teleportTimer > 8f || !m_distantTeleport) && ready) { m_teleporting = false; m_teleportTimer = 0f; }
    }
}

public class Piece : MonoBehaviour
{
    public long GetCreator() { var v = GetComponent<ZNetView>(); return v != null && v.GetZDO() != null ? v.GetZDO().GetLong(ZDOVars.s_creator, 0L) : 0L; }
}

public class Bed : MonoBehaviour
{
    static readonly int s_owner = "owner".GetStableHashCode(), s_ownerName = "ownerName".GetStableHashCode();
    public ZNetView m_nview;
    [MethodImpl(MethodImplOptions.NoInlining)] void Awake() => m_nview = GetComponent<ZNetView>();
    public long GetOwner() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetLong(s_owner, 0L) : 0L;
    public Vector3 GetSpawnPoint() => transform.position + Vector3.up * 0.5f;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_SetOwner(long sender, long uid, string name)
    { if (m_nview != null && m_nview.IsOwner()) { m_nview.GetZDO().Set(s_owner, uid); m_nview.GetZDO().Set(s_ownerName, name); } }
    [MethodImpl(MethodImplOptions.NoInlining)] public string GetHoverText() => GetOwner() != 0L ? gameObject.name + " (" + m_nview.GetZDO().GetString(s_ownerName, "") + ")" : gameObject.name;
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();
    public class ItemData
    {
        public class SharedData { public string m_name = ""; public bool m_teleportable = true; public Sprite[] m_icons = new Sprite[0]; }
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        // Item record: name, stack, teleportable.
        public void Save(ZPackage pkg) { pkg.Write(m_shared.m_name); pkg.Write(m_stack); pkg.Write(m_shared.m_teleportable); }
        public static ItemData Load(ZPackage pkg, Version.Item version)
        { var d = new ItemData(); d.m_shared.m_name = pkg.ReadString(); d.m_stack = pkg.ReadInt(); d.m_shared.m_teleportable = pkg.ReadBool(); return d; }
    }
}

public class Inventory
{
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public bool IsTeleportable(bool allowAllItems = false) => allowAllItems || m_inventory.TrueForAll(i => i.m_shared.m_teleportable);
    public void RemoveAll() => m_inventory.Clear();
    public void Save(ZPackage pkg)
    { pkg.Write((int)Version.Item.NewQuality); pkg.Write((ushort)m_inventory.Count); foreach (var i in m_inventory) i.Save(pkg); }
    public void Load(ZPackage pkg)
    {
        var version = (Version.Item)pkg.ReadInt(); m_inventory.Clear();
        for (int n = pkg.ReadUShort(), i = 0; i < n; i++) m_inventory.Add(ItemDrop.ItemData.Load(pkg, version));
    }
}

// Keeps its inventory in the ZDO's item bytes (Inventory.Save format); m_lastRevision is the data revision last loaded.
public class Container : MonoBehaviour
{
    public ZNetView m_nview;
    public Inventory m_inventory = new Inventory();
    public uint m_lastRevision = uint.MaxValue;
    public bool m_loading, m_inUse;
    public float m_lastTakeAllTime = -1000f;
    void Awake() => m_nview = GetComponentInParent<ZNetView>();
    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;
    public void Load()
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo == null) return;
        byte[] data = zdo.GetByteArray(ZDOVars.s_items, null);
        if (data != null) m_inventory.Load(new ZPackage(data)); else m_inventory.RemoveAll();
        m_lastRevision = zdo.DataRevision;
    }
    public void CheckForChanges() { if (m_nview != null && m_nview.GetZDO() != null && m_lastRevision != m_nview.GetZDO().DataRevision) Load(); }
    [MethodImpl(MethodImplOptions.NoInlining)] void RPC_RequestOpen(long uid, long playerID) { if (!m_inUse) { m_inUse = true; CheckForChanges(); } }
    [MethodImpl(MethodImplOptions.NoInlining)] void RPC_RequestStack(long uid, long playerID) { if (!m_inUse) CheckForChanges(); }
    [MethodImpl(MethodImplOptions.NoInlining)] void RPC_RequestTakeAll(long uid, long playerID) { if (!m_inUse) { m_lastTakeAllTime = Time.time; m_inventory.RemoveAll(); } }
}

public class Ship : MonoBehaviour, IMonoUpdater
{
    public enum Speed { Stop, Back, Slow, Half, Full }
    public static List<IMonoUpdater> Instances { get; } = new List<IMonoUpdater>();
    public ZNetView m_nview;
    public Rigidbody m_body;
    public ShipControlls m_shipControlls;
    public List<Player> m_players = new List<Player>();
    public Speed m_speed;
    public float m_sailForceFactor = 0.1f, m_stearForce = 0.5f, m_stearVelForceFactor = 0.1f, m_rudderSpeed = 0.5f, m_backwardForce = 0.5f;
    public bool m_ashlandsReady;
    // The ship the local player is aboard.
    public static Ship GetLocalShip()
    { foreach (var u in Instances) if (u is Ship s && s && Player.m_localPlayer != null && s.m_players.Contains(Player.m_localPlayer)) return s; return null; }
    public bool IsPlayerInBoat(Player player) => m_players.Contains(player);
    public float GetSpeed() => m_body != null ? Vector3.Dot(m_body.linearVelocity, transform.forward) : 0f;
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        m_nview = GetComponent<ZNetView>(); m_body = GetComponent<Rigidbody>();
        m_shipControlls = GetComponentInChildren<ShipControlls>(); if (m_shipControlls != null) m_shipControlls.m_ship = this;
        Instances.Add(this);
    }
    void OnDestroy() => OnDestroyed();
    [MethodImpl(MethodImplOptions.NoInlining)] void OnDestroyed() => Instances.Remove(this);
}

public class ShipControlls : MonoBehaviour
{
    public Ship m_ship;
    public string GetHoverName() => gameObject.name;
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnUseStop(Player player) { if (player != null) { player.m_attached = false; player.m_attachPoint = null; } }
}

public class TeleportWorld : MonoBehaviour
{
    public ZNetView m_nview;
    public float m_activationRange = 5f, m_exitDistance = 1f;
    public bool m_allowAllItems;
    public EffectFade m_target_found;
    [MethodImpl(MethodImplOptions.NoInlining)] void Awake() { m_nview = GetComponent<ZNetView>(); m_target_found = GetComponentInChildren<EffectFade>(); m_nview?.Register<string>("SetTag", RPC_SetTag); }
    [MethodImpl(MethodImplOptions.NoInlining)] void RPC_SetTag(long sender, string tag) { if (m_nview != null && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_tag, tag); }
    void Update() => UpdatePortal();
    [MethodImpl(MethodImplOptions.NoInlining)] void UpdatePortal() { if (m_target_found != null) m_target_found.m_intensity = TargetFound() ? 1f : 0f; }
    ZDOID Target() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) : ZDOID.None;
    [MethodImpl(MethodImplOptions.NoInlining)] public bool HaveTarget() => !Target().IsNone();
    [MethodImpl(MethodImplOptions.NoInlining)] public bool TargetFound() => HaveTarget() && ZDOMan.instance != null && ZDOMan.instance.GetZDO(Target()) != null;
    [MethodImpl(MethodImplOptions.NoInlining)] public string GetHoverText() => gameObject.name;
    // Sends the player to the linked portal's exit: m_exitDistance ahead of it, one unit up.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Teleport(Player player)
    {
        if (!TargetFound() || player == null || !player.IsTeleportable(m_allowAllItems)) return;
        ZDO target = ZDOMan.instance.GetZDO(Target());
        player.TeleportTo(target.GetPosition() + target.GetRotation() * Vector3.forward * m_exitDistance + Vector3.up, target.GetRotation(), true);
    }
}

public class TeleportWorldTrigger : MonoBehaviour
{
    public TeleportWorld m_teleportWorld;
    void Awake() => m_teleportWorld = GetComponentInParent<TeleportWorld>();
    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnTriggerEnter(Collider colliderIn)
    { Player p = colliderIn != null ? colliderIn.GetComponentInParent<Player>() : null; if (p != null && p == Player.m_localPlayer && m_teleportWorld != null) m_teleportWorld.Teleport(p); }
}

// A ward: enabled flag, creator and permitted list live in its ZDO (s_enabled, s_creator, s_permitted, "pu_id"+i).
public class PrivateArea : MonoBehaviour
{
    public static List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 10f;
    public Piece m_piece;
    ZNetView m_nview;
    void Awake() { m_nview = GetComponent<ZNetView>(); m_piece = GetComponent<Piece>(); m_allAreas.Add(this); }
    void OnDestroy() => m_allAreas.Remove(this);
    ZDO Zdo => m_nview != null ? m_nview.GetZDO() : null;
    public bool IsEnabled() => Zdo != null && Zdo.GetBool(ZDOVars.s_enabled, false);
    public bool IsInside(Vector3 point, float radius) => Utils.DistanceXZ(transform.position, point) < m_radius + radius;
    public bool IsPermitted(long playerID)
    {
        for (int n = Zdo != null ? Zdo.GetInt(ZDOVars.s_permitted, 0) : 0, i = 0; i < n; i++) if (Zdo.GetLong("pu_id" + i, 0L) == playerID) return true;
        return false;
    }
    // True unless an enabled ward covering the point was neither made by nor permits the local player.
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long id = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        foreach (var a in m_allAreas)
            if (a && a.IsEnabled() && a.IsInside(point, radius) && (a.m_piece == null || a.m_piece.GetCreator() != id) && !a.IsPermitted(id)) return false;
        return true;
    }
}

public class Vagon : MonoBehaviour
{
    public static List<Vagon> m_instances = new List<Vagon>();
    public ZNetView m_nview;
    public Container m_container;
    public Transform m_attachPoint;
    public GameObject m_attachedObject;
    public float m_detachDistance = 2f;
    void Awake() { m_nview = GetComponent<ZNetView>(); m_container = GetComponentInChildren<Container>(); m_attachPoint = m_attachPoint ?? transform; m_instances.Add(this); }
    void OnDestroy() => m_instances.Remove(this);
    // Lets go once the puller is further than the detach distance from the hitch, as when it is teleported away.
    void Update() { if (IsAttached() && Vector3.Distance(m_attachedObject.transform.position, m_attachPoint.position) > m_detachDistance) Detach(); }
    public string GetHoverName() => gameObject.name;
    public bool IsAttached() => m_attachedObject != null;
    public bool IsAttached(Character character) => character != null && m_attachedObject == character.gameObject;
    public bool CanAttach(GameObject go) => !IsAttached() && go != null && Vector3.Distance(go.transform.position, m_attachPoint.position) < m_detachDistance;
    public void AttachTo(GameObject go) => m_attachedObject = go;
    [MethodImpl(MethodImplOptions.NoInlining)] void Detach() => m_attachedObject = null;
    // Using the handle hitches the user to the cart, or lets go when hitched.
    public bool Interact(Humanoid user, bool hold, bool alt) { if (IsAttached()) Detach(); else if (CanAttach(user.gameObject)) AttachTo(user.gameObject); else return false; return true; }
}

public class Tameable : MonoBehaviour { }
public class MonsterAI : MonoBehaviour { public GameObject m_follow; public GameObject GetFollowTarget() => m_follow; }
public class Sadle : MonoBehaviour { public float m_maxUseRange = 10f; }
public class WearNTear : MonoBehaviour
{
    public float m_health = 1000f, m_currentHealth = 1000f;
    public float GetHealthPercentage() => m_health > 0f ? Mathf.Clamp01(m_currentHealth / m_health) : 0f;
}
public class Floating : MonoBehaviour
{
    public static float s_waterLevel = 30f;
    /// <summary>
    /// Ignores the point and the wave factor and gives one fixed level for the whole world, unlike
    /// the game, where the level depends on the water at that point.
    /// </summary>
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f) => s_waterLevel;
}
public class VortexParticles : MonoBehaviour { public float pullStrength = 1f, vortexStrength = 1f; public bool effectOn = true; }
public class LightLod : MonoBehaviour { public float m_baseRange = 10f; }
public class LightFlicker : MonoBehaviour { public float m_baseIntensity = 1f; }
public class EffectFade : MonoBehaviour
{
    public AudioSource m_audioSource; public Light m_light;
    public float m_intensity = 1f, m_baseVolume = 1f, m_lightBaseIntensity = 1f;
    void Awake() { m_audioSource = GetComponentInChildren<AudioSource>(); m_light = GetComponentInChildren<Light>(); }
}
