// Stand-in for the game's ZNetView and ZNetScene: a world object's link to its ZDO, its per-object RPCs, and the prefabs by name hash.
using System;
using System.Collections.Generic;
using StandIn;
using UnityEngine;

public class ZNetView : MonoBehaviour {
    ZDO m_zdo;
    Dictionary<string, RoutedMethod> m_functions = new Dictionary<string, RoutedMethod>();

    void Awake() {
        // Instantiate copies the fields as they are: a copy gets an RPC table of its own here.
        m_functions = new Dictionary<string, RoutedMethod>();
        if (ZDOMan.instance == null || !ZNetScene.instance) return;
        m_zdo = ZDOMan.instance.CreateFor(this);
        ZNetScene.instance.m_instances[m_zdo.m_uid] = this;
    }

    void OnDestroy() {
        if (m_zdo != null && ZNetScene.instance && ZNetScene.instance.m_instances.TryGetValue(m_zdo.m_uid, out var view) && view == this)
            ZNetScene.instance.m_instances.Remove(m_zdo.m_uid);
    }

    public ZDO GetZDO() => IsValid() ? m_zdo : null;
    public bool IsValid() => m_zdo != null && ZDOMan.instance != null && ZDOMan.instance.GetZDO(m_zdo.m_uid) == m_zdo;
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public bool HasOwner() => IsValid() && m_zdo.HasOwner();

    public void ClaimOwnership() {
        if (IsValid()) m_zdo.SetOwner(ZNet.GetUID());
    }

    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = new RoutedMethod(f);

    /// <summary>A call to this object on its owner's process.</summary>
    public void InvokeRPC(string method, params object[] parameters) {
        if (IsValid()) InvokeRPC(m_zdo.GetOwner(), method, parameters);
    }

    public void InvokeRPC(long targetID, string method, params object[] parameters) {
        if (IsValid() && ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(targetID, m_zdo.m_uid, method, parameters);
    }

    internal void HandleRPC(long sender, string method, ZPackage args) {
        if (m_functions.TryGetValue(method, out var function)) function.Invoke(sender, args);
    }
}

public class ZNetScene : MonoBehaviour {
    public static ZNetScene instance;

    /// <summary>The prefabs a ZDO's prefab hash (the hash of the prefab's name) refers to.</summary>
    public List<GameObject> m_prefabs = new List<GameObject>();
    internal readonly Dictionary<ZDOID, ZNetView> m_instances = new Dictionary<ZDOID, ZNetView>();

    void Awake() => instance = this;

    void OnDestroy() {
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(int hash) => m_prefabs.Find(prefab => prefab && Network.Hash(prefab.name) == hash);
}
