// Stand-in for the host game's network data layer (packages, world objects, object manager); only members the plug-in calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string s) { unchecked { int h1 = 5381, h2 = h1; for (int i = 0; i < s.Length; i += 2) { h1 = ((h1 << 5) + h1) ^ s[i]; if (i + 1 < s.Length) h2 = ((h2 << 5) + h2) ^ s[i + 1]; } return h1 + h2 * 1566083941; } }
}

public struct Vector2s { public short x, y; public Vector2s(int x, int y) { this.x = (short)x; this.y = (short)y; }
    public static bool operator ==(Vector2s a, Vector2s b) => a.x == b.x && a.y == b.y; public static bool operator !=(Vector2s a, Vector2s b) => !(a == b);
    public override bool Equals(object o) => o is Vector2s v && v == this; public override int GetHashCode() => x | y << 16; }

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;
    public long UserID; public uint ID;
    public ZDOID(long user, uint id) { UserID = user; ID = id; }
    public bool IsNone() => UserID == 0 && ID == 0;
    public bool Equals(ZDOID o) => UserID == o.UserID && ID == o.ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public class ZPackage
{
    MemoryStream m_stream = new MemoryStream(); public BinaryWriter m_writer;  BinaryReader m_r;
    public ZPackage() { m_writer = new BinaryWriter(m_stream); m_r = new BinaryReader(m_stream); }
    public ZPackage(byte[] data) : this() { m_writer.Write(data); m_stream.Position = 0; }
    public void Write(int v) => m_writer.Write(v); public void Write(uint v) => m_writer.Write(v); public void Write(long v) => m_writer.Write(v);
    public void Write(ulong v) => m_writer.Write(v); public void Write(float v) => m_writer.Write(v); public void Write(bool v) => m_writer.Write(v);
    public void Write(ushort v) => m_writer.Write(v); public void Write(byte v) => m_writer.Write(v); public void Write(string v) => m_writer.Write(v ?? "");
    public void Write(byte[] v) { m_writer.Write(v.Length); m_writer.Write(v); }
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public void Write(Quaternion v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); m_writer.Write(v.w); }
    public void Write(ZDOID v) { m_writer.Write(v.UserID); m_writer.Write(v.ID); }
    public void Write(ZPackage p) => Write(p.GetArray());
    public int ReadInt() => m_r.ReadInt32(); public uint ReadUInt() => m_r.ReadUInt32(); public long ReadLong() => m_r.ReadInt64();
    public ulong ReadULong() => m_r.ReadUInt64(); public float ReadSingle() => m_r.ReadSingle(); public bool ReadBool() => m_r.ReadBoolean();
    public ushort ReadUShort() => m_r.ReadUInt16(); public byte ReadByte() => m_r.ReadByte(); public string ReadString() => m_r.ReadString();
    public byte[] ReadByteArray() => m_r.ReadBytes(m_r.ReadInt32());
    public Vector3 ReadVector3() => new Vector3(m_r.ReadSingle(), m_r.ReadSingle(), m_r.ReadSingle());
    public Quaternion ReadQuaternion() => new Quaternion(m_r.ReadSingle(), m_r.ReadSingle(), m_r.ReadSingle(), m_r.ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(m_r.ReadInt64(), m_r.ReadUInt32());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
    public byte[] GetArray() { m_writer.Flush(); return m_stream.ToArray(); }
    public void SetPos(int pos) => m_stream.Position = pos;
    public int GetPos() => (int)m_stream.Position;
    public int Size() { m_writer.Flush(); return (int)m_stream.Length; }
    public void Clear() { m_stream.SetLength(0); }
}

public static class ZDOVars
{
    public static readonly int s_creator = "creator".GetStableHashCode(), s_playerID = "playerID".GetStableHashCode(), s_enabled = "enabled".GetStableHashCode(),
        s_permitted = "permitted".GetStableHashCode(), s_attachJointHash = "attachJoint".GetStableHashCode(), s_bodyAVelHash = "body_avel".GetStableHashCode(),
        s_bodyVelHash = "body_vel".GetStableHashCode(), s_velHash = "vel".GetStableHashCode(), s_dead = "dead".GetStableHashCode(), s_follow = "follow".GetStableHashCode(),
        s_forward = "forward".GetStableHashCode(), s_inUse = "inUse".GetStableHashCode(), s_items = "items".GetStableHashCode(), s_tag = "tag".GetStableHashCode(),
        s_tagauthor = "tagauthor".GetStableHashCode(), s_tamed = "tamed".GetStableHashCode(), s_text = "text".GetStableHashCode(), s_user = "user".GetStableHashCode();
}

public static class ZDOExtraData
{
    public enum ConnectionType { None = 0, Portal = 1, SyncTransform = 2, Spawned = 3, Target = 16 }
    static readonly Dictionary<(ZDOID, ConnectionType), ZDOID> s_connections = new Dictionary<(ZDOID, ConnectionType), ZDOID>();
    public static ZDOID GetConnectionZDOID(ZDOID id, ConnectionType type) => s_connections.TryGetValue((id, type), out var t) ? t : ZDOID.None;
    /// <summary>
    /// Does nothing in this stub, while the game's version drops the extra data it keeps for the
    /// given id, so anything stored through SetConnection stays in place here after a release.
    /// </summary>
    public static void Release(ZDO zdo, ZDOID id) { }
    public static void SetConnection(ZDOID id, ConnectionType type, ZDOID target) => s_connections[(id, type)] = target;
}

public class ZDO
{
    public ZDOID m_uid; public Vector3 m_rotation; public bool Persistent = true;
    public ushort OwnerRevision; public uint DataRevision;
    long m_owner; int m_prefab; Vector3 m_position; ZoneSystem.SectorIndex m_sector; public bool OutsideZones;
    readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
    public ZDO() { }
    public ZDO(ZDOID uid, Vector3 pos) { m_uid = uid; m_position = pos; }
    public bool IsValid() => !m_uid.IsNone(); public bool HasOwner() => m_owner != 0; public void IncreaseDataRevision() => DataRevision++;
    public Quaternion GetRotation() => Quaternion.Euler(m_rotation);
    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) => ZDOExtraData.GetConnectionZDOID(m_uid, type);
    public long GetOwner() => m_owner;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetOwner(long uid) { if (m_owner != uid) { m_owner = uid; OwnerRevision++; } }
    public void SetOwnerInternal(long uid) => m_owner = uid;
    public void Release() => m_owner = 0;
    public int GetPrefab() => m_prefab; public void SetPrefab(int prefab) => m_prefab = prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) { InternalSetPosition(pos); DataRevision++; ZDOMan.instance?.MoveToSector(this); }
    public void InternalSetPosition(Vector3 pos) => m_position = pos;
    public void SetRotation(Quaternion rot) { m_rotation = rot.eulerAngles; DataRevision++; }
    public Vector2s GetSector() => new Vector2s((short)(m_sector.Sector & 0xffff), (short)(m_sector.Sector >> 16));
    public ZoneSystem.SectorIndex GetSectorIndex() => m_sector;
    public void SetSector(ZoneSystem.SectorIndex sector, ZoneSystem.SectorIndex previous) { m_sector = sector; OutsideZones = false; }
    void SetValue(int hash, object v) { m_values[hash] = v; DataRevision++; }
    T Get<T>(int hash, T def) => m_values.TryGetValue(hash, out var v) && v is T t ? t : def;
    public void Set(int hash, int v, bool okForNotOwner = false) => SetValue(hash, v); public void Set(int hash, float v) => SetValue(hash, v); public void Set(int hash, long v) => SetValue(hash, v);
    public void Set(int hash, bool v) => SetValue(hash, v ? 1 : 0); public void Set(int hash, Vector3 v) => SetValue(hash, v); public void Set(int hash, Quaternion v) => SetValue(hash, v);
    public void Set(int hash, byte[] v) => SetValue(hash, v); public void Set(int hash, ZDOID v) => SetValue(hash, v);
    [MethodImpl(MethodImplOptions.NoInlining)] public void Set(int hash, string value) => SetValue(hash, value);
    public void Set(string name, int v) => Set(name.GetStableHashCode(), v); public void Set(string name, float v) => Set(name.GetStableHashCode(), v);
    public void Set(string name, long v) => Set(name.GetStableHashCode(), v); public void Set(string name, bool v) => Set(name.GetStableHashCode(), v);
    public void Set(string name, string v) => Set(name.GetStableHashCode(), v); public void Set(string name, Vector3 v) => Set(name.GetStableHashCode(), v);
    public void Set(string name, byte[] v) => Set(name.GetStableHashCode(), v);
    public int GetInt(int hash, int def = 0) => Get(hash, def); public float GetFloat(int hash, float def = 0) => Get(hash, def); public long GetLong(int hash, long def = 0) => Get(hash, def);
    public bool GetBool(int hash, bool def = false) => Get(hash, def ? 1 : 0) != 0; public string GetString(int hash, string def = "") => Get(hash, def);
    public Vector3 GetVec3(int hash, Vector3 def) => Get(hash, def); public Quaternion GetQuaternion(int hash, Quaternion def) => Get(hash, def);
    public byte[] GetByteArray(int hash, byte[] def = null) => Get(hash, def); public ZDOID GetZDOID(int hash) => Get(hash, ZDOID.None);
    public int GetInt(string name, int def = 0) => GetInt(name.GetStableHashCode(), def); public float GetFloat(string name, float def = 0) => GetFloat(name.GetStableHashCode(), def);
    public long GetLong(string name, long def = 0) => GetLong(name.GetStableHashCode(), def); public bool GetBool(string name, bool def = false) => GetBool(name.GetStableHashCode(), def);
    public string GetString(string name, string def = "") => GetString(name.GetStableHashCode(), def); public Vector3 GetVec3(string name, Vector3 def) => GetVec3(name.GetStableHashCode(), def);
    public byte[] GetByteArray(string name, byte[] def = null) => GetByteArray(name.GetStableHashCode(), def);
    /// <summary>
    /// Writes each value behind a one-byte type tag (0 for int, bools included, through 7 for
    /// ZDOID), a layout of this stub's own that differs from the game's ZDO format, so bytes made
    /// here only read back through this Deserialize.
    /// </summary>
    public void Serialize(ZPackage pkg)
    {
        pkg.Write(m_prefab); pkg.Write(m_owner); pkg.Write(m_position); pkg.Write(m_rotation); pkg.Write(OwnerRevision); pkg.Write(DataRevision); pkg.Write(m_values.Count);
        foreach (var kv in m_values)
        {
            pkg.Write(kv.Key);
            switch (kv.Value) { case int i: pkg.Write((byte)0); pkg.Write(i); break; case float f: pkg.Write((byte)1); pkg.Write(f); break; case long l: pkg.Write((byte)2); pkg.Write(l); break;
                case string s: pkg.Write((byte)3); pkg.Write(s); break; case Vector3 v: pkg.Write((byte)4); pkg.Write(v); break; case Quaternion q: pkg.Write((byte)5); pkg.Write(q); break;
                case byte[] b: pkg.Write((byte)6); pkg.Write(b); break; case ZDOID z: pkg.Write((byte)7); pkg.Write(z); break; }
        }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Deserialize(ZPackage pkg)
    {
        m_prefab = pkg.ReadInt(); m_owner = pkg.ReadLong(); m_position = pkg.ReadVector3(); m_rotation = pkg.ReadVector3(); OwnerRevision = pkg.ReadUShort(); DataRevision = pkg.ReadUInt();
        m_values.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            int key = pkg.ReadInt();
            switch (pkg.ReadByte()) { case 0: m_values[key] = pkg.ReadInt(); break; case 1: m_values[key] = pkg.ReadSingle(); break; case 2: m_values[key] = pkg.ReadLong(); break;
                case 3: m_values[key] = pkg.ReadString(); break; case 4: m_values[key] = pkg.ReadVector3(); break; case 5: m_values[key] = pkg.ReadQuaternion(); break;
                case 6: m_values[key] = pkg.ReadByteArray(); break; case 7: m_values[key] = pkg.ReadZDOID(); break; }
        }
    }
}

public class ZDOMan
{
    public static ZDOMan instance; static long s_sessionID;
    public class ZDOPeer
    {
        public struct PeerZDOInfo { public uint m_dataRevision; public ushort m_ownerRevision; public float m_syncTime; public PeerZDOInfo(uint dataRevision, ushort ownerRevision, float syncTime) { m_dataRevision = dataRevision; m_ownerRevision = ownerRevision; m_syncTime = syncTime; } }
        public ZNetPeer m_peer; public Dictionary<ZDOID, PeerZDOInfo> m_zdos = new Dictionary<ZDOID, PeerZDOInfo>(); public HashSet<ZDOID> m_forceSend = new HashSet<ZDOID>();
    }
    public Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>(); public List<ZDOID> m_destroySendList = new List<ZDOID>();
    public HashSet<ZDOID> m_clientChangeQueue = new HashSet<ZDOID>(); public List<ZDOPeer> m_peers = new List<ZDOPeer>(); uint m_nextUid = 1;
    public class SectorLists : Dictionary<int, List<ZDO>> { public new List<ZDO> this[int i] { get => TryGetValue(i, out var l) ? l : null; set => base[i] = value; } }
    public SectorLists m_objectsBySector = new SectorLists(); public HashSet<ZDOID> m_requested = new HashSet<ZDOID>();
    public void RequestZDO(ZDOID id) => m_requested.Add(id);
    public Dictionary<ZoneSystem.SectorIndex, List<ZDO>> GetPortals() { var r = new Dictionary<ZoneSystem.SectorIndex, List<ZDO>>(); foreach (ZDO z in m_objectsByID.Values) if (Game.instance != null && Game.instance.PortalPrefabHash.Contains(z.GetPrefab())) { if (!r.TryGetValue(z.GetSectorIndex(), out var l)) r[z.GetSectorIndex()] = l = new List<ZDO>(); l.Add(z); } return r; }
    public ZDOMan(long sessionID) { s_sessionID = sessionID; instance = this; }
    public static long GetSessionID() => s_sessionID; public static void SetSessionID(long id) => s_sessionID = id;
    public ZDO GetZDO(ZDOID id) => id.IsNone() ? null : m_objectsByID.TryGetValue(id, out var z) ? z : null;
    public ZDO CreateNewZDO(Vector3 pos, int prefab) { var z = CreateNewZDO(new ZDOID(s_sessionID, m_nextUid++), pos); z.SetOwnerInternal(s_sessionID); z.SetPrefab(prefab); return z; }
    public ZDO CreateNewZDO(ZDOID uid, Vector3 pos) { var z = new ZDO(uid, pos); z.SetSector(ZoneSystem.GetSectorIndex(pos), default); m_objectsByID[uid] = z; AddToSector(z, z.GetSector()); return z; }
    public ZDOPeer FindPeer(ZRpc rpc) => m_peers.Find(p => p.m_peer?.m_rpc == rpc);
    public void FindSectorObjects(Vector2s sector, SimulationDistance distance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        int area = distance.m_area + distance.m_distantArea;
        foreach (ZDO z in m_objectsByID.Values)
        {
            if (z.OutsideZones) continue;
            Vector2s s = z.GetSector(); int d = Math.Max(Math.Abs(s.x - sector.x), Math.Abs(s.y - sector.y));
            if (d <= distance.m_area) sectorObjects.Add(z); else if (d <= area && (distance.m_all || z.Persistent)) (distantSectorObjects ?? sectorObjects).Add(z);
        }
    }
    public void ForceSendZDO(long peerID, ZDOID id) { foreach (var p in m_peers) if (p.m_peer?.m_uid == peerID) p.m_forceSend.Add(id); }
    public void ForceSendZDO(ZDOID id) { foreach (var p in m_peers) p.m_forceSend.Add(id); }
    public void SetDirtyPortals() { } public void SetDirtySector(ZDO zdo) => zdo.SetSector(ZoneSystem.GetSectorIndex(zdo.GetPosition()), zdo.GetSectorIndex());
    [MethodImpl(MethodImplOptions.NoInlining)] void AddToSector(ZDO zdo, Vector2s sector) { int i = (int)zdo.GetSectorIndex().Sector; (m_objectsBySector[i] ?? (m_objectsBySector[i] = new List<ZDO>())).Add(zdo); }
    // Re-files a ZDO whose position left its sector, as the object manager does when a ZDO moves.
    internal void MoveToSector(ZDO zdo) { var s = ZoneSystem.GetSectorIndex(zdo.GetPosition()); if (s.Sector == zdo.GetSectorIndex().Sector || !m_objectsByID.ContainsKey(zdo.m_uid)) return;
        m_objectsBySector[(int)zdo.GetSectorIndex().Sector]?.Remove(zdo); zdo.SetSector(s, zdo.GetSectorIndex()); AddToSector(zdo, zdo.GetSector()); }
    [MethodImpl(MethodImplOptions.NoInlining)] void InitialAddToSector(ZDO zdo) => AddToSector(zdo, zdo.GetSector());
    // Tells the scene of the destroyed ZDO before dropping it.
    [MethodImpl(MethodImplOptions.NoInlining)] public void HandleDestroyedZDO(ZDOID uid) { ZDO z = GetZDO(uid); if (z != null) ZNetScene.instance?.OnZDODestroyed(z); m_objectsByID.Remove(uid); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void ResetBeforeLoad() { m_objectsByID.Clear(); m_destroySendList.Clear(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_ZDOData(ZRpc rpc, ZPackage pkg)
    {
        ZDOPeer peer = FindPeer(rpc);
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            ZDOID id = pkg.ReadZDOID(); ZPackage data = pkg.ReadPackage();
            ZDO z = GetZDO(id); bool fresh = z == null; if (fresh) { z = new ZDO(id, Vector3.zero); m_objectsByID[id] = z; }
            z.Deserialize(data); z.SetSector(ZoneSystem.GetSectorIndex(z.GetPosition()), default);
            if (fresh) InitialAddToSector(z);
            if (peer != null) peer.m_zdos[id] = new ZDOPeer.PeerZDOInfo(z.DataRevision, z.OwnerRevision, Time.time);
        }
    }
}
