// Stand-in for the host game's networking layer: routed RPC, peer connections, network session, network views and scene.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

internal static class RpcArgs
{
    public static void Write(ZPackage p, object a)
    {
        switch (a)
        {
            case int v: p.Write(v); break; case long v: p.Write(v); break; case float v: p.Write(v); break;
            case bool v: p.Write(v); break; case string v: p.Write(v); break; case Vector3 v: p.Write(v); break;
            case Quaternion v: p.Write(v); break; case ZDOID v: p.Write(v); break; case ZPackage v: p.Write(v); break;
            case byte[] v: p.Write(v); break; default: throw new ArgumentException("unsupported rpc argument " + a?.GetType());
        }
    }
    public static object Read(ZPackage p, Type t) =>
        t == typeof(int) ? p.ReadInt() : t == typeof(long) ? p.ReadLong() : t == typeof(float) ? p.ReadSingle() :
        t == typeof(bool) ? p.ReadBool() : t == typeof(string) ? p.ReadString() : t == typeof(Vector3) ? p.ReadVector3() :
        t == typeof(Quaternion) ? p.ReadQuaternion() : t == typeof(ZDOID) ? p.ReadZDOID() : t == typeof(ZPackage) ? p.ReadPackage() :
        t == typeof(byte[]) ? (object)p.ReadByteArray() : throw new ArgumentException("unsupported rpc parameter " + t);
    public static Action<long, ZPackage> Dispatch(Delegate d, bool withSender)
    {
        Type[] types = d.Method.GetParameters().Select(x => x.ParameterType).Skip(withSender ? 1 : 0).ToArray();
        return (sender, pkg) => d.DynamicInvoke((withSender ? new object[] { sender } : new object[0]).Concat(types.Select(t => Read(pkg, t))).ToArray());
    }
}

public class ZRpc
{
    public Dictionary<int, Action<ZRpc, ZPackage>> m_functions = new Dictionary<int, Action<ZRpc, ZPackage>>();
    public ZNetPeer? m_owner; public ZRpc? m_remote;
    public void Register(string name, Delegate handler) { var d = RpcArgs.Dispatch(handler, false); m_functions[name.GetStableHashCode()] = (r, p) => handler.DynamicInvoke(new object[] { r }.Concat(handler.Method.GetParameters().Skip(1).Select(x => RpcArgs.Read(p, x.ParameterType))).ToArray()); }
    public void Register(string name, Action<ZRpc> f) => Register(name, (Delegate)f);
    public void Register<A>(string name, Action<ZRpc, A> f) => Register(name, (Delegate)f);
    public void Register<A, B>(string name, Action<ZRpc, A, B> f) => Register(name, (Delegate)f);
    public void Register<A, B, C>(string name, Action<ZRpc, A, B, C> f) => Register(name, (Delegate)f);
    public void Register<A, B, C, D>(string name, Action<ZRpc, A, B, C, D> f) => Register(name, (Delegate)f);
    // Runs the named function on the other end of this connection.
    public void Invoke(string name, params object[] args)
    {
        // Unlike the game's ZRpc, nothing goes over a socket: the handler on the linked ZRpc (or
        // on this one when none is linked) runs at once, inside this call, as that side's peer,
        // and a name with no handler is dropped without notice.
        var pkg = new ZPackage(); foreach (var a in args) RpcArgs.Write(pkg, a); pkg.SetPos(0);
        ZRpc target = m_remote ?? this;
        if (target.m_functions.TryGetValue(name.GetStableHashCode(), out var f)) ZNet.AsPeer(target.m_owner?.m_uid ?? 0, () => f(target, pkg));
    }
}

public class ZNetPeer
{
    public ZRpc m_rpc; public long m_uid; public string m_playerName = ""; public ZDOID m_characterID; public Vector3 m_refPos;
    public ISocket? m_socket; public ZNetPeer? m_peer;
    public ZNetPeer(long uid) { m_uid = uid; m_rpc = new ZRpc { m_owner = this }; }
    public bool IsReady() => true;
    public Vector3 GetRefPos() => m_refPos;
}
public interface ISocket { bool IsConnected(); string GetHostName(); }
// A peer's connection: only its host name is read.
public class ZSocket : ISocket { public string m_hostName = ""; public bool IsConnected() => true; public string GetHostName() => m_hostName; }

public class ZRoutedRpc
{
    public static ZRoutedRpc? instance; public const long Everybody = 0;
    public Dictionary<int, Action<long, ZPackage>> m_functions = new Dictionary<int, Action<long, ZPackage>>();
    private readonly Queue<RoutedRPCData> m_queue = new Queue<RoutedRPCData>(); private long m_nextMsg;
    public class RoutedRPCData
    {
        public long m_msgID, m_senderPeerID, m_targetPeerID; public ZDOID m_targetZDO = ZDOID.None; public int m_methodHash; public ZPackage m_parameters = new ZPackage();
        public void Serialize(ZPackage p) { p.Write(m_msgID); p.Write(m_senderPeerID); p.Write(m_targetPeerID); p.Write(m_targetZDO); p.Write(m_methodHash); p.Write(m_parameters); }
        public void Deserialize(ZPackage p) { m_msgID = p.ReadLong(); m_senderPeerID = p.ReadLong(); m_targetPeerID = p.ReadLong(); m_targetZDO = p.ReadZDOID(); m_methodHash = p.ReadInt(); m_parameters = p.ReadPackage(); }
    }
    public ZRoutedRpc() { instance = this; }
    public long m_id => ZDOMan.GetSessionID(); public bool m_server => ZNet.instance != null && ZNet.instance.IsServer();
    public long GetServerPeerID() => ZNet.instance!.GetServerPeerID();
    private void Add(string name, Delegate f) => m_functions[name.GetStableHashCode()] = RpcArgs.Dispatch(f, true);
    public void Register(string name, Action<long> f) => Add(name, f);
    public void Register<A>(string name, Action<long, A> f) => Add(name, f);
    public void Register<A, B>(string name, Action<long, A, B> f) => Add(name, f);
    public void Register<A, B, C>(string name, Action<long, A, B, C> f) => Add(name, f);
    public void Register<A, B, C, D>(string name, Action<long, A, B, C, D> f) => Add(name, f);
    public void Register<A, B, C, D, E>(string name, Action<long, A, B, C, D, E> f) => Add(name, f);
    public void InvokeRoutedRPC(string name, params object[] args) => InvokeRoutedRPC(ZNet.instance!.GetServerPeerID(), name, args);
    public void InvokeRoutedRPC(long target, string name, params object[] args) => InvokeRoutedRPC(target, ZDOID.None, name, args);
    public void InvokeRoutedRPC(long target, ZDOID targetZDO, string name, params object[] args)
    {
        var m = new RoutedRPCData { m_msgID = ++m_nextMsg, m_senderPeerID = ZDOMan.GetSessionID(), m_targetPeerID = target, m_targetZDO = targetZDO, m_methodHash = name.GetStableHashCode() };
        foreach (var a in args) RpcArgs.Write(m.m_parameters, a);
        // Messages only queue here until ZNet.Update calls Deliver, while the game sends or
        // handles them as the call is made.
        m_queue.Enqueue(m);
    }
    // Pump the host calls: delivers queued messages in order, each through RPC_RoutedRPC as its receiver.
    public void Deliver()
    {
        while (m_queue.Count > 0)
        {
            RoutedRPCData m = m_queue.Dequeue(); ZNet net = ZNet.instance!;
            // Everybody reaches only the server and this process in this stub, with one delivery
            // when they are the same peer, not every connected peer as in the game.
            var receivers = m.m_targetPeerID == Everybody ? new[] { net.GetServerPeerID(), net.GetUID() }.Distinct() : new[] { m.m_targetPeerID };
            foreach (long r in receivers)
            {
                var pkg = new ZPackage(); m.Serialize(pkg); pkg.SetPos(0);
                ZNet.AsPeer(r, () => RPC_RoutedRPC(net.GetPeer(m.m_senderPeerID)?.m_rpc ?? new ZRpc(), pkg));
            }
        }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg)
    {
        var m = new RoutedRPCData(); m.Deserialize(pkg);
        if (!m.m_targetZDO.IsNone())
        {
            ZNetView? view = ZNetScene.instance?.FindInstance(m.m_targetZDO)?.GetComponent<ZNetView>();
            if (view != null && view.m_functions.TryGetValue(m.m_methodHash, out var vf)) { m.m_parameters.SetPos(0); vf(m.m_senderPeerID, m.m_parameters); }
        }
        else if (m_functions.TryGetValue(m.m_methodHash, out var f)) { m.m_parameters.SetPos(0); f(m.m_senderPeerID, m.m_parameters); }
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet? instance; public enum ConnectionStatus { None, Connecting, Connected }
    public struct PlayerInfo { public string m_name; public ZDOID m_characterID; public Vector3 m_position; }
    public string m_steamPlatform = "Steam"; public bool m_isServer = true, m_isDedicated; public long m_serverID, m_localID = 1; public long m_worldUID;
    public List<ZNetPeer> m_peers = new List<ZNetPeer>(); public float m_periodicSendTimer; public List<string> m_adminList = new List<string>(); public bool m_saving, m_hardSaveBlock; public Vector3 m_referencePosition; private bool m_asServer;
    [MethodImpl(MethodImplOptions.NoInlining)] private void Awake() { instance = this; new ZRoutedRpc(); }
    [MethodImpl(MethodImplOptions.NoInlining)] private void Update() => ZRoutedRpc.instance?.Deliver();
    [MethodImpl(MethodImplOptions.NoInlining)] private void OnNewConnection(ZNetPeer peer) { m_peers.Add(peer); }
    /// <summary>
    /// Hands every ZDO to the plug-in's save receipts instead of writing the world file as the game
    /// does, and ignores sync.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void SaveWorld(bool sync) { if (ZDOMan.instance != null) CyriBex.Core.WorldSaveReceipts.Save(ZDOMan.instance.m_objectsByID.Values); }
    [MethodImpl(MethodImplOptions.NoInlining)] private void StopAll() { m_peers.Clear(); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetCharacterID(ZDOID id) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void RPC_CharacterID(ZRpc rpc, ZDOID characterID) { ZNetPeer? p = GetPeer(rpc); if (p != null) p.m_characterID = characterID; }
    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);
    public bool IsSaving() => m_saving;
    public bool HardSaveBlock() => m_hardSaveBlock;
    [MethodImpl(MethodImplOptions.NoInlining)] public void Save(bool sync, bool saveOtherPlayerProfiles = false, bool waitForNextFrame = false) => SaveWorld(sync);
    public bool IsServer() => m_isServer || m_asServer;
    public bool IsDedicated() => m_isDedicated;
    public long GetUID() => ZDOMan.GetSessionID();
    public long GetServerPeerID() => m_isServer ? m_localID : m_serverID;
    public long GetWorldUID() => m_worldUID;
    /// <summary>
    /// Reports Connected whenever a ZNet exists, while the game tracks the real state of the
    /// connection.
    /// </summary>
    public static ConnectionStatus GetConnectionStatus() => instance == null ? ConnectionStatus.None : ConnectionStatus.Connected;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer? GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);
    public ZNetPeer? GetPeer(ZRpc rpc) => m_peers.FirstOrDefault(p => p.m_rpc == rpc);
    public ZNetPeer? GetServerPeer() => m_isServer ? null : GetPeer(m_serverID);
    public ZRpc? GetServerRPC() => GetServerPeer()?.m_rpc;
    public Vector3 GetReferencePosition() => m_referencePosition;
    public void SetReferencePosition(Vector3 pos) => m_referencePosition = pos;
    // A server that plays lists its own player too.
    public List<PlayerInfo> GetPlayerList() => (IsServer() && !m_isDedicated && Player.m_localPlayer != null ? new[] { Player.m_localPlayer } : new Player[0])
        .Select(p => new PlayerInfo { m_name = p.GetPlayerName(), m_characterID = p.GetZDOID(), m_position = p.transform.position })
        .Concat(m_peers.Select(p => new PlayerInfo { m_name = p.m_playerName, m_characterID = p.m_characterID, m_position = p.m_refPos })).ToList();
    public List<ZDO> GetAllCharacterZDOS() => m_peers.Select(p => ZDOMan.instance?.GetZDO(p.m_characterID)).Where(z => z != null).Select(z => z!).ToList();
    // Makes this process peer localID, a client of server peer serverID, each side holding its connection
    // to the other as the game's handshake leaves them; returns the client's peer as the server sees it.
    public ZNetPeer JoinAsClient(long serverID, long localID)
    {
        var server = new ZNetPeer(serverID);
        var client = new ZNetPeer(localID) { m_socket = new ZSocket() };
        server.m_rpc.m_remote = client.m_rpc; client.m_rpc.m_remote = server.m_rpc;
        server.m_rpc.m_owner = client; client.m_rpc.m_owner = server;
        m_isServer = false; m_serverID = serverID; m_localID = localID; ZDOMan.SetSessionID(localID);
        AsPeer(serverID, () => OnNewConnection(client));
        OnNewConnection(server);
        return client;
    }
    // Runs action as the given peer: as the server when uid is the server's id, then restores the local view.
    public static void AsPeer(long uid, Action action)
    {
        ZNet? n = instance; if (n == null || n.m_isServer) { action(); return; }
        bool was = n.m_asServer; long session = ZDOMan.GetSessionID(); n.m_asServer = uid == n.m_serverID;
        ZDOMan.SetSessionID(n.m_asServer ? n.m_serverID : n.m_localID);
        try { action(); } finally { n.m_asServer = was; ZDOMan.SetSessionID(session); }
    }
}

public class ZNetView : MonoBehaviour
{
    public ZDO? m_zdo; public Dictionary<int, Action<long, ZPackage>> m_functions = new Dictionary<int, Action<long, ZPackage>>();
    // A view waking in a loaded world gets a new ZDO for its prefab at its place and joins the scene's instances.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        if (ZDOMan.instance == null) return;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        m_zdo.SetRotation(transform.rotation); ZNetScene.instance?.m_instances.Add(this);
    }
    public ZDO? GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public void ClaimOwnership() => m_zdo?.SetOwner(ZDOMan.GetSessionID());
    public void Register<A>(string name, Action<long, A> f) => m_functions[name.GetStableHashCode()] = RpcArgs.Dispatch(f, true);
    public void InvokeRPC(long target, string name, params object[] args) { if (m_zdo != null) ZRoutedRpc.instance?.InvokeRoutedRPC(target, m_zdo.m_uid, name, args); }
    public void InvokeRPC(string name, params object[] args) => InvokeRPC(ZNet.instance!.GetServerPeerID(), name, args);
    [MethodImpl(MethodImplOptions.NoInlining)] private void OnDestroy() { ZNetScene.instance?.m_instances.Remove(this); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void ResetZDO() { m_zdo = null; }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene? instance; public List<ZNetView> m_instances = new List<ZNetView>(); public List<GameObject> m_prefabs = new List<GameObject>();
    private void Awake() => instance = this;
    public GameObject? FindInstance(ZDOID id) => m_instances.FirstOrDefault(v => v.m_zdo != null && v.m_zdo.m_uid == id)?.gameObject;
    public ZNetView? FindInstance(ZDO zdo) => m_instances.FirstOrDefault(v => v.m_zdo == zdo);
    public bool HaveInstance(ZDO zdo) => FindInstance(zdo) != null;
    public bool IsPrefabZDOValid(ZDO zdo) => GetPrefab(zdo.GetPrefab()) != null;
    public Dictionary<int, GameObject> m_namedPrefabs => m_prefabs.ToDictionary(p => p.name.GetStableHashCode());
    public GameObject? GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p.name == name);
    public GameObject? GetPrefab(int hash) => m_prefabs.FirstOrDefault(p => p.name.GetStableHashCode() == hash);
    /// <summary>
    /// Always true in this stub, while the game's version checks whether the area around the point
    /// has loaded.
    /// </summary>
    public bool IsAreaReady(Vector3 point) => true;
    public static bool InActiveArea(Vector3 point, Vector3 refPoint) { Vector2s a = ZoneSystem.GetZone(point), b = ZoneSystem.GetZone(refPoint); return Math.Abs(a.x - b.x) <= 2 && Math.Abs(a.y - b.y) <= 2; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void Destroy(GameObject go) { var v = go.GetComponent<ZNetView>(); if (v != null) m_instances.Remove(v); UnityEngine.Object.Destroy(go); }
    [MethodImpl(MethodImplOptions.NoInlining)] internal void OnZDODestroyed(ZDO zdo) { var v = FindInstance(zdo); if (v != null) Destroy(v.gameObject); }
    /// <summary>
    /// Empty in this stub, so no game objects are ever built for nearby ZDOs, unlike the game,
    /// which instantiates their prefabs here.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] private void CreateObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects) { }
    // Each frame the scene creates the objects near the player and destroys the distant ones.
    private void Update() => CreateDestroyObjects();
    [MethodImpl(MethodImplOptions.NoInlining)] private void CreateDestroyObjects() => CreateObjects(new List<ZDO>(), new List<ZDO>());
    [MethodImpl(MethodImplOptions.NoInlining)] public void Shutdown() { m_instances.Clear(); }
}

public class ZSyncTransform : MonoBehaviour { public bool m_wasOwner; }
