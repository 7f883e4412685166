// Stand-in for the game's session networking: starts the local server, a dedicated server on 127.0.0.1:PORT or a client of one, and carries its messages.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandIn {
    /// <summary>
    /// Messages are ZPackages: an int kind, then its fields. Calls and object states carry the sender's uid and the
    /// target's uid (0 = everybody); a client sends them to the server, which runs the ones addressed to it or to
    /// everybody and forwards the others.
    /// </summary>
    public static class Network {
        const int Hello = 1, Welcome = 2, PeerJoined = 3, PeerLeft = 4, Position = 5, Call = 6, State = 7;
        const float PositionInterval = 0.5f;

        internal static long Uid, WorldUid, ServerUid;
        internal static bool IsServer, Dedicated;
        static SessionOptions s_options;
        static GameObject s_manager;
        static ConcurrentQueue<(ZSocket, byte[])> s_inbox = new ConcurrentQueue<(ZSocket, byte[])>();
        static TcpListener s_listener;
        static ZSocket s_server;
        static readonly List<ZSocket> s_sockets = new List<ZSocket>();
        /// <summary>Everyone this process knows of but itself: the clients on the server; the server and the other players on a client.</summary>
        static readonly Dictionary<long, ZNetPeer> s_players = new Dictionary<long, ZNetPeer>();
        static Vector3? s_lastSent;
        static float s_nextSend;
        static int s_handled;

        /// <summary>Creates the network manager (ZNet, ZNetScene), ZRoutedRpc and ZDOMan, then listens or joins as the options say.</summary>
        public static void Start(SessionOptions options) {
            Stop();
            s_options = options;
            Dedicated = options.ServerPort.HasValue;
            IsServer = !options.JoinPort.HasValue;
            // Uids here are hashes of the player's name, or of the world's server name on a
            // dedicated server, so a process gets the same uid on every run and two players with
            // one name share a uid, which Greet then refuses; the game instead draws a session uid
            // at random.
            Uid = Hash64(Dedicated ? ServerName(options.World) : options.Name);
            WorldUid = Hash64(options.World);
            ServerUid = IsServer ? Uid : Hash64(ServerName(options.World));
            s_inbox = new ConcurrentQueue<(ZSocket, byte[])>();
            ZRoutedRpc.instance = new ZRoutedRpc();
            ZDOMan.instance = new ZDOMan();
            s_manager = new GameObject("_NetworkManager");
            s_manager.AddComponent<ZNet>();
            s_manager.AddComponent<ZNetScene>();
            if (options.ServerPort is int port) Listen(port);
            if (options.JoinPort is int join) Join(join);
        }

        /// <summary>Closes the sockets and forgets the session, destroying the network manager.</summary>
        public static void Stop() {
            var manager = s_manager;
            Close();
            if (manager) Object.DestroyImmediate(manager);
        }

        internal static void Close() {
            s_manager = null;
            ZNet.instance = null;
            ZRoutedRpc.instance = null;
            ZDOMan.instance = null;
            s_listener?.Stop();
            s_listener = null;
            lock (s_sockets) {
                foreach (var socket in s_sockets) socket.Close();
                s_sockets.Clear();
            }
            s_server = null;
            s_players.Clear();
            s_inbox = new ConcurrentQueue<(ZSocket, byte[])>();
            s_lastSent = null;
            s_nextSend = 0f;
            Uid = WorldUid = ServerUid = 0L;
        }

        /// <summary>Network commands: `peers`, `wait [SECONDS]`; null when the command is not one.</summary>
        public static string Run(string command, string[] args) {
            switch (command) {
                case "peers": return Describe();
                case "wait": return Wait(args.Length > 0 ? float.Parse(args[0], CultureInfo.InvariantCulture) : 5f);
                default: return null;
            }
        }

        static void Listen(int port) {
            s_listener = new TcpListener(IPAddress.Loopback, port);
            s_listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            s_listener.Start();
            var listener = s_listener;
            var inbox = s_inbox;
            new Thread(() => {
                try {
                    while (true) {
                        var socket = new ZSocket(listener.AcceptTcpClient(), inbox);
                        lock (s_sockets) s_sockets.Add(socket);
                    }
                } catch (Exception) { }
            }) { IsBackground = true, Name = "ZNet listener" }.Start();
            Debug.Log($"server listening on 127.0.0.1:{port} (uid {Uid}), world {s_options.World}");
        }

        /// <summary>Connects (retrying while the server starts), says hello, and waits a few seconds for the welcome.</summary>
        static void Join(int port) {
            var deadline = DateTime.UtcNow.AddSeconds(5);
            TcpClient client = null;
            while (client == null) {
                client = new TcpClient();
                try { client.Connect(IPAddress.Loopback, port); } catch (SocketException) {
                    client.Dispose();
                    client = null;
                    if (DateTime.UtcNow > deadline) { Debug.LogWarning($"could not connect to 127.0.0.1:{port}"); return; }
                    Thread.Sleep(100);
                }
            }
            s_server = new ZSocket(client, s_inbox);
            lock (s_sockets) s_sockets.Add(s_server);
            var hello = Message(Hello);
            hello.Write(s_options.Name);
            hello.Write(Uid);
            hello.Write(AccountOf(s_options.Name));
            s_server.Send(hello.GetArray());
            while (ZNet.instance.GetServerPeer() == null && s_server != null && DateTime.UtcNow < deadline)
                if (Pump() == 0) Thread.Sleep(10);
            if (ZNet.instance.GetServerPeer() == null) Debug.LogWarning($"no welcome yet from the server on 127.0.0.1:{port} (it answers while it runs frames)");
        }

        /// <summary>Once a frame, from ZNet.Update.</summary>
        internal static void Tick() {
            Pump();
            var player = Player.m_localPlayer;
            if (player && ZDOMan.instance != null) {
                var position = player.transform.position;
                var playerID = player.GetPlayerID();
                ZDOMan.instance.Avatar(Uid, playerID, position);
                if (s_server != null && Time.time >= s_nextSend && s_lastSent != position) {
                    var moved = Message(Position);
                    moved.Write(Uid);
                    moved.Write(playerID);
                    moved.Write(position);
                    s_server.Send(moved.GetArray());
                    s_lastSent = position;
                    s_nextSend = Time.time + PositionInterval;
                }
            }
            ZDOMan.instance?.Flush();
        }

        static int Pump() {
            var count = 0;
            var inbox = s_inbox;
            while (inbox == s_inbox && inbox.TryDequeue(out var item)) {
                count++;
                s_handled++;
                try { Handle(item.Item1, item.Item2); } catch (Exception e) { Engine.Report(e); }
            }
            return count;
        }

        static void Handle(ZSocket socket, byte[] data) {
            if (data == null) { Disconnected(socket); return; }
            var pkg = new ZPackage(data);
            switch (pkg.ReadInt()) {
                case Hello when IsServer: Greet(socket, pkg.ReadString(), pkg.ReadLong(), pkg.ReadString()); break;
                case Welcome when !IsServer: Welcomed(socket, pkg); break;
                case PeerJoined when !IsServer: Known(ReadPlayer(pkg)); break;
                case PeerLeft when !IsServer:
                    if (s_players.TryGetValue(pkg.ReadLong(), out var left)) Forget(left);
                    break;
                case Position: {
                    var uid = pkg.ReadLong();
                    var peer = IsServer ? socket.m_peer : s_players.TryGetValue(uid, out var p) ? p : null;
                    if (peer == null) break;
                    var playerID = pkg.ReadLong();
                    var position = pkg.ReadVector3();
                    peer.m_refPos = position;
                    peer.m_characterID = new ZDOID(peer.m_uid, 1U);
                    ZDOMan.instance?.Avatar(peer.m_uid, playerID, position);
                    if (IsServer) {
                        var relay = Message(Position);
                        relay.Write(peer.m_uid);
                        relay.Write(playerID);
                        relay.Write(position);
                        SendToClients(relay.GetArray(), socket);
                    }
                    break;
                }
                case var kind when kind == Call || kind == State: {
                    var sender = pkg.ReadLong();
                    var target = pkg.ReadLong();
                    var payload = pkg.ReadPackage();
                    if (!IsServer) { Deliver(kind, sender, payload); break; }
                    if (socket.m_peer == null) break;
                    sender = socket.m_peer.m_uid;
                    if (target == ZRoutedRpc.Everybody || target == Uid) Deliver(kind, sender, payload);
                    if (target == ZRoutedRpc.Everybody) SendToClients(Routed(kind, sender, target, payload), socket);
                    else if (target != Uid && s_players.TryGetValue(target, out var to)) ((ZSocket)to.m_socket).Send(Routed(kind, sender, target, payload));
                    break;
                }
            }
        }

        static void Greet(ZSocket socket, string name, long uid, string account) {
            if (uid == Uid || s_players.ContainsKey(uid)) {
                Debug.LogWarning($"refused {name}: uid {uid} is already in the session");
                socket.Close();
                return;
            }
            socket.m_hostName = account;
            var peer = new ZNetPeer { m_uid = uid, m_playerName = name, m_socket = socket };
            socket.m_peer = peer;
            var welcome = Message(Welcome);
            welcome.Write(Uid);
            welcome.Write(s_players.Count);
            foreach (var other in s_players.Values) WritePlayer(welcome, other);
            // The welcome carries the state of every object the server holds in one message,
            // unlike the game, which sends objects to each peer a few at a time, nearest to that
            // peer first.
            var zdos = ZDOMan.instance.All.ToList();
            welcome.Write(zdos.Count);
            foreach (var zdo in zdos) {
                var state = new ZPackage();
                zdo.Save(state);
                welcome.Write(state);
            }
            socket.Send(welcome.GetArray());
            var joined = Message(PeerJoined);
            WritePlayer(joined, peer);
            SendToClients(joined.GetArray(), socket);
            Known(peer);
        }

        static void Welcomed(ZSocket socket, ZPackage pkg) {
            ServerUid = pkg.ReadLong();
            var server = new ZNetPeer { m_uid = ServerUid, m_playerName = "Server", m_socket = socket };
            socket.m_peer = server;
            s_players[ServerUid] = server;
            ZNet.instance.m_peers.Add(server);
            Debug.Log($"connected to server on 127.0.0.1:{s_options.JoinPort} as {s_options.Name} (uid {Uid})");
            for (int i = 0, count = pkg.ReadInt(); i < count; i++) Known(ReadPlayer(pkg));
            for (int i = 0, count = pkg.ReadInt(); i < count; i++) ZDOMan.instance.Apply(pkg.ReadPackage());
        }

        /// <summary>A player joined: on the server a peer of its own; on a client, known through the server.</summary>
        static void Known(ZNetPeer peer) {
            s_players[peer.m_uid] = peer;
            if (IsServer) ZNet.instance.m_peers.Add(peer);
            Debug.Log($"peer connected: {peer.m_playerName} (uid {peer.m_uid})");
        }

        static void Forget(ZNetPeer peer) {
            s_players.Remove(peer.m_uid);
            ZNet.instance?.m_peers.Remove(peer);
            Debug.Log($"peer disconnected: {peer.m_playerName} (uid {peer.m_uid})");
        }

        static void Disconnected(ZSocket socket) {
            lock (s_sockets) s_sockets.Remove(socket);
            if (IsServer && socket.m_peer != null && s_players.ContainsKey(socket.m_peer.m_uid)) {
                Forget(socket.m_peer);
                var left = Message(PeerLeft);
                left.Write(socket.m_peer.m_uid);
                SendToClients(left.GetArray(), socket);
            } else if (!IsServer && socket == s_server) {
                s_server = null;
                foreach (var peer in s_players.Values.ToList()) if (peer.m_uid != ServerUid) Forget(peer);
                s_players.Clear();
                ZNet.instance?.m_peers.Clear();
                Debug.Log($"disconnected from server on 127.0.0.1:{s_options.JoinPort}");
            }
        }

        static void WritePlayer(ZPackage pkg, ZNetPeer peer) {
            pkg.Write(peer.m_uid);
            pkg.Write(peer.m_playerName);
            pkg.Write(peer.m_socket.GetHostName());
            pkg.Write(peer.m_refPos);
            pkg.Write(peer.m_characterID);
        }

        static ZNetPeer ReadPlayer(ZPackage pkg) => new ZNetPeer {
            m_uid = pkg.ReadLong(), m_playerName = pkg.ReadString(), m_socket = new ZSocket(pkg.ReadString()),
            m_refPos = pkg.ReadVector3(), m_characterID = pkg.ReadZDOID()
        };

        /// <summary>From ZRoutedRpc: runs here when addressed to this process or everybody, and goes out to the others.</summary>
        internal static void SendRpc(long target, ZDOID targetZDO, string method, ZPackage args) {
            ZDOMan.instance?.Flush();
            var payload = new ZPackage();
            payload.Write(targetZDO);
            payload.Write(method);
            payload.Write(args);
            Send(Call, target, payload);
            if (target == Uid || target == ZRoutedRpc.Everybody) Deliver(Call, Uid, new ZPackage(payload.GetArray()));
        }

        /// <summary>From ZDOMan: an object's whole state to one peer or everybody else.</summary>
        internal static void SendZdo(long target, ZDO zdo) {
            var payload = new ZPackage();
            zdo.Save(payload);
            Send(State, target, payload);
        }

        static void Send(int kind, long target, ZPackage payload) {
            if (target == Uid) return;
            var message = Routed(kind, Uid, target, payload);
            if (!IsServer) s_server?.Send(message);
            else if (target == ZRoutedRpc.Everybody) SendToClients(message, null);
            else if (s_players.TryGetValue(target, out var peer)) ((ZSocket)peer.m_socket).Send(message);
        }

        static void Deliver(int kind, long sender, ZPackage payload) {
            if (kind == State) ZDOMan.instance?.Apply(payload);
            else ZRoutedRpc.instance?.Handle(sender, payload.ReadZDOID(), payload.ReadString(), payload.ReadPackage());
        }

        static void SendToClients(byte[] message, ZSocket except) {
            foreach (var peer in s_players.Values)
                if (peer.m_socket != except) ((ZSocket)peer.m_socket).Send(message);
        }

        static ZPackage Message(int kind) {
            var pkg = new ZPackage();
            pkg.Write(kind);
            return pkg;
        }

        static byte[] Routed(int kind, long sender, long target, ZPackage payload) {
            var pkg = Message(kind);
            pkg.Write(sender);
            pkg.Write(target);
            pkg.Write(payload);
            return pkg.GetArray();
        }

        static string Describe() {
            if (s_options == null) return "no network";
            var text = new StringBuilder();
            text.Append(Dedicated ? $"dedicated server on 127.0.0.1:{s_options.ServerPort}"
                : IsServer ? $"single player as {s_options.Name}" : $"client of 127.0.0.1:{s_options.JoinPort} as {s_options.Name}");
            text.Append($" (uid {Uid}), world {s_options.World} (uid {WorldUid})");
            foreach (var peer in s_players.Values.OrderBy(p => p.m_playerName, StringComparer.Ordinal)) {
                var at = peer.m_refPos;
                text.AppendLine().Append(peer.m_uid == ServerUid ? $"server uid {peer.m_uid}"
                    : string.Format(CultureInfo.InvariantCulture, "peer {0} uid {1} at ({2:0.0}, {3:0.0}, {4:0.0}) account {5}",
                        peer.m_playerName, peer.m_uid, at.x, at.y, at.z, peer.m_socket.GetHostName()));
            }
            if (s_players.Count == 0) text.AppendLine().Append("no peers");
            return text.ToString();
        }

        /// <summary>Runs frames until a network message has been handled, or the time (real seconds) is up.</summary>
        static string Wait(float seconds) {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            var start = s_handled;
            var frames = 0;
            while (s_handled == start && DateTime.UtcNow < deadline) {
                if (s_inbox.IsEmpty) { Thread.Sleep(10); continue; }
                Engine.Frame();
                frames++;
            }
            return s_handled == start ? $"no message within {seconds.ToString(CultureInfo.InvariantCulture)} s"
                : $"received {s_handled - start} message(s) in {frames} frame(s)";
        }

        /// <summary>The dedicated server's own name, from which its uid comes: clients know it before the welcome (world objects belong to it).</summary>
        static string ServerName(string world) => "dedicated server of " + world;

        /// <summary>A player's account id, as a platform would give it.</summary>
        static string AccountOf(string name) => "Steam_" + (ulong)Hash64("account of " + name);

        /// <summary>A stable 32-bit hash of a name (prefabs, ZDO keys, status effects): the FNV-1a of Animator.StringToHash.</summary>
        internal static int Hash(string text) => Animator.StringToHash(text);

        /// <summary>A stable, positive, non-zero 64-bit hash (uids).</summary>
        internal static long Hash64(string text) {
            unchecked {
                var hash = 14695981039346656037ul;
                foreach (var c in text) { hash ^= c; hash *= 1099511628211ul; }
                var value = (long)(hash & long.MaxValue);
                return value == 0L ? 1L : value;
            }
        }
    }
}
