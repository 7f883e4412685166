// Stand-in for the game's ZRoutedRpc: named calls between peers, arguments serialized through ZPackage, carried by StandIn.Network.
using System;
using System.Collections.Generic;
using StandIn;
using UnityEngine;

public class ZRoutedRpc {
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;

    readonly Dictionary<string, RoutedMethod> m_functions = new Dictionary<string, RoutedMethod>();

    /// <summary>
    /// A second registration under a name already present replaces the first handler here; the game
    /// adds to its table, so registering one name twice throws there.
    /// </summary>
    public void Register(string name, Action<long> f) => m_functions[name] = new RoutedMethod(f);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = new RoutedMethod(f);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = new RoutedMethod(f);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name] = new RoutedMethod(f);
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => m_functions[name] = new RoutedMethod(f);
    public void Register<T, U, V, B, K>(string name, Action<long, T, U, V, B, K> f) => m_functions[name] = new RoutedMethod(f);
    public void Register<T, U, V, B, K, M>(string name, Action<long, T, U, V, B, K, M> f) => m_functions[name] = new RoutedMethod(f);

    /// <summary>A call to the server (run here when this process is the server).</summary>
    public void InvokeRoutedRPC(string methodName, params object[] parameters) =>
        InvokeRoutedRPC(Network.ServerUid, ZDOID.None, methodName, parameters);

    /// <summary>A call to one peer, or to every peer and this process with Everybody.</summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) =>
        InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);

    /// <summary>A call to the ZNetView of one object on the target peer.</summary>
    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters) {
        var args = new ZPackage();
        RoutedMethod.Serialize(args, parameters);
        Network.SendRpc(targetPeerID, targetZDO, methodName, args);
    }

    /// <summary>Runs a call that reached this process.</summary>
    internal void Handle(long sender, ZDOID targetZDO, string methodName, ZPackage args) {
        if (targetZDO.IsNone()) {
            if (m_functions.TryGetValue(methodName, out var method)) method.Invoke(sender, args);
        } else if (ZNetScene.instance && ZNetScene.instance.m_instances.TryGetValue(targetZDO, out var view) && view) {
            view.HandleRPC(sender, methodName, args);
        }
    }
}

/// <summary>A registered handler: its argument types after the sender's uid, read back from the package.</summary>
internal sealed class RoutedMethod {
    readonly Delegate m_action;
    readonly Type[] m_types;

    internal RoutedMethod(Delegate action) {
        m_action = action;
        var types = action.GetType().GetGenericArguments();
        m_types = new Type[types.Length - 1];
        Array.Copy(types, 1, m_types, 0, m_types.Length);
    }

    internal void Invoke(long sender, ZPackage args) {
        try {
            var values = new object[m_types.Length + 1];
            values[0] = sender;
            for (var i = 0; i < m_types.Length; i++) values[i + 1] = Read(args, m_types[i]);
            m_action.DynamicInvoke(values);
        } catch (Exception e) { Engine.Report(e); }
    }

    internal static void Serialize(ZPackage pkg, object[] parameters) {
        foreach (var p in parameters) {
            switch (p) {
                case int v: pkg.Write(v); break;
                case uint v: pkg.Write(v); break;
                case long v: pkg.Write(v); break;
                case ulong v: pkg.Write(v); break;
                case float v: pkg.Write(v); break;
                case double v: pkg.Write(v); break;
                case bool v: pkg.Write(v); break;
                case string v: pkg.Write(v); break;
                case byte[] v: pkg.Write(v); break;
                case Vector3 v: pkg.Write(v); break;
                case ZDOID v: pkg.Write(v); break;
                case ZPackage v: pkg.Write(v); break;
                case ISerializableParameter v: {
                    var nested = new ZPackage();
                    v.Serialize(ref nested);
                    pkg.Write(nested);
                    break;
                }
                default: throw new ArgumentException($"cannot serialize an RPC argument of type {p?.GetType().Name ?? "null"}");
            }
        }
    }

    static object Read(ZPackage pkg, Type type) {
        if (type == typeof(int)) return pkg.ReadInt();
        if (type == typeof(uint)) return pkg.ReadUInt();
        if (type == typeof(long)) return pkg.ReadLong();
        if (type == typeof(ulong)) return pkg.ReadULong();
        if (type == typeof(float)) return pkg.ReadSingle();
        if (type == typeof(double)) return pkg.ReadDouble();
        if (type == typeof(bool)) return pkg.ReadBool();
        if (type == typeof(string)) return pkg.ReadString();
        if (type == typeof(byte[])) return pkg.ReadByteArray();
        if (type == typeof(Vector3)) return pkg.ReadVector3();
        if (type == typeof(ZDOID)) return pkg.ReadZDOID();
        if (type == typeof(ZPackage)) return pkg.ReadPackage();
        if (typeof(ISerializableParameter).IsAssignableFrom(type)) {
            var nested = pkg.ReadPackage();
            var value = (ISerializableParameter)Activator.CreateInstance(type, true);
            value.Deserialize(ref nested);
            return value;
        }
        throw new ArgumentException($"cannot read an RPC argument of type {type.Name}");
    }
}
