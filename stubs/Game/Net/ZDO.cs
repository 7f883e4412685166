// Stand-in for the game's ZDO, ZDOMan and ZDOVars: each networked object's owner, position and data, kept in step between processes.
using System.Collections.Generic;
using StandIn;
using UnityEngine;

public static class ZDOVars {
    public static readonly int s_playerID = Network.Hash("playerID");
}

/// <summary>Bools are kept as ints (1 or 0). A local change is sent to the other processes at the next flush.</summary>
public class ZDO {
    public ZDOID m_uid;
    long m_owner;
    int m_prefab;
    Vector3 m_position;
    readonly Dictionary<int, object> m_data = new Dictionary<int, object>();

    internal ZDO(ZDOID id, long owner) { m_uid = id; m_owner = owner; }

    /// <summary>Rises with every change of the data, local or received.</summary>
    public uint DataRevision { get; private set; }

    public long GetOwner() => m_owner;
    public bool IsOwner() => m_owner == ZNet.GetUID();
    public bool HasOwner() => m_owner != 0L;
    public int GetPrefab() => m_prefab;
    public Vector3 GetPosition() => m_position;

    public void SetOwner(long uid) {
        if (m_owner == uid) return;
        m_owner = uid;
        ZDOMan.instance?.MarkDirty(this);
    }

    /// <summary>Kept here only: players' positions travel on their own (StandIn.Network), world objects stay put.</summary>
    public void SetPosition(Vector3 pos) => m_position = pos;

    public void Set(int hash, int value) => SetValue(hash, value);
    public void Set(int hash, long value) => SetValue(hash, value);
    public void Set(int hash, float value) => SetValue(hash, value);
    public void Set(int hash, string value) => SetValue(hash, value ?? "");
    public void Set(int hash, bool value) => SetValue(hash, value ? 1 : 0);
    public void Set(int hash, byte[] value) => SetValue(hash, value);
    public void Set(string name, int value) => Set(Network.Hash(name), value);
    public void Set(string name, long value) => Set(Network.Hash(name), value);
    public void Set(string name, float value) => Set(Network.Hash(name), value);
    public void Set(string name, string value) => Set(Network.Hash(name), value);
    public void Set(string name, bool value) => Set(Network.Hash(name), value);
    public void Set(string name, byte[] value) => Set(Network.Hash(name), value);

    public int GetInt(int hash, int defaultValue = 0) => m_data.TryGetValue(hash, out var v) && v is int i ? i : defaultValue;
    public long GetLong(int hash, long defaultValue = 0L) => m_data.TryGetValue(hash, out var v) && v is long l ? l : defaultValue;
    public float GetFloat(int hash, float defaultValue = 0f) => m_data.TryGetValue(hash, out var v) && v is float f ? f : defaultValue;
    public string GetString(int hash, string defaultValue = "") => m_data.TryGetValue(hash, out var v) && v is string s ? s : defaultValue;
    public bool GetBool(int hash, bool defaultValue = false) => m_data.TryGetValue(hash, out var v) && v is int i ? i != 0 : defaultValue;
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => m_data.TryGetValue(hash, out var v) && v is byte[] b ? b : defaultValue;
    public int GetInt(string name, int defaultValue = 0) => GetInt(Network.Hash(name), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(Network.Hash(name), defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(Network.Hash(name), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(Network.Hash(name), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(Network.Hash(name), defaultValue);
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(Network.Hash(name), defaultValue);

    void SetValue(int hash, object value) {
        if (m_data.TryGetValue(hash, out var old) && Equals(old, value)) return;
        m_data[hash] = value;
        DataRevision++;
        ZDOMan.instance?.MarkDirty(this);
    }

    /// <summary>Sets what every process knows of a player's character, without sending it (the peers' positions travel on their own).</summary>
    internal void Keep(long owner, int prefab, long playerID, Vector3 position) {
        m_owner = owner;
        m_prefab = prefab;
        m_position = position;
        if (GetLong(ZDOVars.s_playerID) != playerID) { m_data[ZDOVars.s_playerID] = playerID; DataRevision++; }
    }

    internal void Save(ZPackage pkg) {
        pkg.Write(m_uid);
        pkg.Write(m_owner);
        pkg.Write(m_prefab);
        pkg.Write(m_position);
        pkg.Write(m_data.Count);
        foreach (var pair in m_data) {
            pkg.Write(pair.Key);
            switch (pair.Value) {
                case int i: pkg.Write(0); pkg.Write(i); break;
                case long l: pkg.Write(1); pkg.Write(l); break;
                case float f: pkg.Write(2); pkg.Write(f); break;
                case string s: pkg.Write(3); pkg.Write(s); break;
                case byte[] b: pkg.Write(4); pkg.Write(b); break;
            }
        }
    }

    /// <summary>Takes the state another process sent (after m_uid, which the caller read).</summary>
    internal void Load(ZPackage pkg) {
        m_owner = pkg.ReadLong();
        m_prefab = pkg.ReadInt();
        m_position = pkg.ReadVector3();
        m_data.Clear();
        for (int i = 0, count = pkg.ReadInt(); i < count; i++) {
            var hash = pkg.ReadInt();
            m_data[hash] = pkg.ReadInt() switch {
                0 => pkg.ReadInt(),
                1 => pkg.ReadLong(),
                2 => pkg.ReadSingle(),
                3 => pkg.ReadString(),
                _ => (object)pkg.ReadByteArray()
            };
        }
        DataRevision++;
    }

    internal void SetPrefab(int prefab) => m_prefab = prefab;
}

/// <summary>
/// Every process builds the same world in the same order, so a world object's ZDOID (world uid, creation number) is the
/// same everywhere; a player's character is (the player's uid, 1). World objects belong to the server until claimed.
/// </summary>
public class ZDOMan {
    public static ZDOMan instance;

    static readonly int PlayerPrefab = Network.Hash("Player");
    readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    readonly List<ZDO> m_dirty = new List<ZDO>();
    uint m_nextWorldID;

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out var zdo) ? zdo : null;

    /// <summary>Sends the object's whole state to one peer now.</summary>
    public void ForceSendZDO(long peerID, ZDOID id) {
        var zdo = GetZDO(id);
        if (zdo != null) Network.SendZdo(peerID, zdo);
    }

    internal IEnumerable<ZDO> All => m_objectsByID.Values;

    internal ZDO GetOrCreate(ZDOID id, long owner) {
        if (!m_objectsByID.TryGetValue(id, out var zdo)) m_objectsByID[id] = zdo = new ZDO(id, owner);
        return zdo;
    }

    /// <summary>The ZDO of a ZNetView that wakes up: the local player's character (an object named Player) or the next world object.</summary>
    internal ZDO CreateFor(ZNetView view) {
        var prefab = view.gameObject.name.Replace("(Clone)", "").Trim();
        if (prefab == "Player") return GetOrCreate(new ZDOID(ZNet.GetUID(), 1U), ZNet.GetUID());
        var id = new ZDOID(Network.WorldUid, ++m_nextWorldID);
        var known = m_objectsByID.ContainsKey(id);
        var zdo = GetOrCreate(id, Network.ServerUid);
        if (!known) {
            zdo.SetPrefab(Network.Hash(prefab));
            zdo.SetPosition(view.transform.position);
        }
        return zdo;
    }

    /// <summary>A player's character as the others see it: owned by the player, from the Player prefab, at its last position.</summary>
    internal void Avatar(long uid, long playerID, Vector3 position) =>
        GetOrCreate(new ZDOID(uid, 1U), uid).Keep(uid, PlayerPrefab, playerID, position);

    internal void MarkDirty(ZDO zdo) {
        if (!m_dirty.Contains(zdo)) m_dirty.Add(zdo);
    }

    /// <summary>Sends every object changed here since the last flush to the others.</summary>
    internal void Flush() {
        if (m_dirty.Count == 0) return;
        var changed = m_dirty.ToArray();
        m_dirty.Clear();
        foreach (var zdo in changed) Network.SendZdo(ZRoutedRpc.Everybody, zdo);
    }

    internal void Apply(ZPackage pkg) {
        var id = pkg.ReadZDOID();
        var zdo = GetOrCreate(id, 0L);
        zdo.Load(pkg);
        m_dirty.Remove(zdo);
    }
}
