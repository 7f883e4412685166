// Stand-in for the game's ZNet, ZNetPeer and sockets: this process's place in the session (server or client) and its peers, over TCP on 127.0.0.1.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using StandIn;
using UnityEngine;

/// <summary>On the server: one peer per connected client. On a client: the server peer only, as in the game.</summary>
[DefaultExecutionOrder(-1000)]
public class ZNet : MonoBehaviour {
    public static ZNet instance;

    internal readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    void Awake() => instance = this;

    /// <summary>Runs the calls that arrived, sends the player's position and the changed objects.</summary>
    void Update() => Network.Tick();

    void OnDestroy() {
        if (instance == this) Network.Close();
    }

    public static long GetUID() => Network.Uid;
    public bool IsServer() => Network.IsServer;
    public bool IsDedicated() => Network.Dedicated;
    public long GetWorldUID() => Network.WorldUid;
    public ZNetPeer GetServerPeer() => IsServer() ? null : GetPeer(Network.ServerUid);
    public ZNetPeer GetPeer(long uid) => m_peers.Find(peer => peer.m_uid == uid);
}

public class ZNetPeer {
    public long m_uid;
    public string m_playerName = "";
    public Vector3 m_refPos;
    public ZDOID m_characterID = ZDOID.None;
    public ISocket m_socket;

    public bool IsReady() => m_socket != null;
}

public interface ISocket {
    /// <summary>The account behind the connection (its platform id).</summary>
    string GetHostName();
}

/// <summary>A TCP connection: messages framed by an int length, read on a background thread into the session's inbox.</summary>
internal sealed class ZSocket : ISocket {
    readonly TcpClient m_client;
    readonly Stream m_stream;
    internal string m_hostName;
    internal ZNetPeer m_peer;

    /// <summary>A player known through the server, with no connection of its own.</summary>
    internal ZSocket(string hostName) { m_hostName = hostName; }

    internal ZSocket(TcpClient client, ConcurrentQueue<(ZSocket, byte[])> inbox) {
        m_client = client;
        client.NoDelay = true;
        m_stream = client.GetStream();
        m_hostName = "127.0.0.1";
        new Thread(() => Read(inbox)) { IsBackground = true, Name = "ZSocket reader" }.Start();
    }

    public string GetHostName() => m_hostName;

    void Read(ConcurrentQueue<(ZSocket, byte[])> inbox) {
        try {
            var reader = new BinaryReader(m_stream);
            while (true) {
                var length = reader.ReadInt32();
                var data = reader.ReadBytes(length);
                if (data.Length < length) break;
                inbox.Enqueue((this, data));
            }
        } catch (Exception) { }
        inbox.Enqueue((this, null));
    }

    internal void Send(byte[] data) {
        if (m_client == null) return;
        var frame = new byte[data.Length + 4];
        BitConverter.GetBytes(data.Length).CopyTo(frame, 0);
        data.CopyTo(frame, 4);
        try {
            lock (m_stream) m_stream.Write(frame, 0, frame.Length);
        } catch (Exception) { }
    }

    internal void Close() => m_client?.Close();
}
