/*
 * Carries player map layers and explicitly shared pins between clients and the server over routed
 * RPCs. Tick registers the handlers on each new ZRoutedRpc instance and clears the reader sets
 * when that instance changes or disappears. It then makes up to three timed initial requests for
 * the layer index and the pin list. Clients send requests and submissions; server handlers check
 * the schema header, store data in LayerStore or PinStore, and push fresh indexes to every
 * connected peer that has asked for them. Each Write sequence must match its Read counterpart
 * field for field, and server error text travels back and is mapped to status keys by exact match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace PlayerMapLayers
{
    internal static class NetworkHub
    {
        /// <summary>
        /// Routed RPC names that the server and every client register and invoke; both sides must
        /// use identical strings or the calls never meet a handler.
        /// </summary>
        private const string RpcRequestIndex = "PML_RequestIndex_v5";
        private const string RpcLayerIndex = "PML_LayerIndex_v5";
        private const string RpcSubmitLayer = "PML_SubmitLayer_v5";
        private const string RpcRequestLayer = "PML_RequestLayer_v5";
        private const string RpcLayerPayload = "PML_LayerPayload_v5";
        private const string RpcError = "PML_Error_v5";

        /// <summary>
        /// Pin RPCs are versioned separately from layer RPCs and carry PinSchemaVersion as their
        /// header instead of LayerSchemaVersion.
        /// </summary>
        private const string RpcRequestPins = "PML_RequestPins_v2";
        private const string RpcSubmitPins = "PML_SubmitPins_v2";
        private const string RpcPinIndex = "PML_PinIndex_v2";

        /// <summary>
        /// First int of every layer, index and error package; ReadHeader rejects any other value.
        /// Pin packages lead with PinSchemaVersion and are checked by ReadPinHeader.
        /// </summary>
        private const int LayerSchemaVersion = 4;
        private const int PinSchemaVersion = 2;

        private static bool _registered;
        /// <summary>
        /// _registered alone is not enough: this records which ZRoutedRpc instance holds the
        /// handlers, so Tick can tell when the game has created a new instance that needs
        /// registering again.
        /// </summary>
        private static ZRoutedRpc _registeredOn;
        /// <summary>
        /// Server-side peers that asked for the layer index; each receives the new index after any
        /// accepted submission, until it is pruned as disconnected.
        /// </summary>
        private static readonly HashSet<long> LayerReaders = new HashSet<long>();
        /// <summary>
        /// Server-side peers that asked for the pin list; they receive the full list again after
        /// every accepted pin submission.
        /// </summary>
        private static readonly HashSet<long> PinReaders = new HashSet<long>();
        /// <summary>
        /// Attempt counter and unscaled-time gate for the initial requests; ResetInitialRequest
        /// resets both together with _hasLayerIndex.
        /// </summary>
        private static int _initialAttempts;
        private static float _nextAttempt;
        /// <summary>
        /// Set only when a valid layer index arrives, which stops further initial layer requests.
        /// </summary>
        private static bool _hasLayerIndex;

        internal static void ResetInitialRequest()
        {
            _initialAttempts = 0;
            _nextAttempt = 0f;
            _hasLayerIndex = false;
        }

        /// <summary>
        /// Adds the author to the given set permanently, so a submitter receives its own update
        /// even if it never asked. It then removes peers the predicate reports as gone, changing
        /// the caller's set, and returns an array copy so sending cannot disturb the set.
        /// </summary>
        internal static long[] Recipients(HashSet<long> readers, long author, Predicate<long> connected)
        {
            readers.Add(author);
            readers.RemoveWhere(peer => !connected(peer));
            return readers.ToArray();
        }

        private static void NotifyReaders(HashSet<long> readers, long author, Action<long> send)
        {
            // The local UID counts as connected so a host that is also a player is never pruned;
            // any other peer must still be known to ZNet.
            long[] recipients = Recipients(readers, author, id => id == ZNet.GetUID() || ZNet.instance.GetPeer(id) != null);
            foreach (long peer in recipients) send(peer);
        }

        /// <summary>
        /// True only after registration succeeded and while an RPC instance exists; every send
        /// method returns early otherwise.
        /// </summary>
        internal static bool Ready => _registered && ZRoutedRpc.instance != null;

        internal static void Configure()
        {
            _registered = false;
            _registeredOn = null;
            PinReaders.Clear();
            LayerReaders.Clear();
            ResetInitialRequest();
        }

        /// <summary>
        /// Three cases. With no RPC instance the session has ended and all state is dropped. With
        /// the same instance the handlers exist and only the initial requests need driving.
        /// Otherwise the handlers are registered on the new instance. If Register throws,
        /// _registered stays false and the next Tick tries again.
        /// </summary>
        internal static void Tick()
        {
            if (ZRoutedRpc.instance == null)
            {
                // DangerPingRelay is reset here only if something had been registered before.
                if (_registeredOn != null) DangerPingRelay.Reset();
                _registered = false;
                _registeredOn = null;
                PinReaders.Clear();
                LayerReaders.Clear();
                ResetInitialRequest();
                return;
            }
            if (_registered && _registeredOn == ZRoutedRpc.instance)
            {
                RequestInitialClientIndexWhenReady();
                return;
            }
            // A different instance means a new session, so readers and attempt counters from the
            // old one are stale.
            if (_registeredOn != null && _registeredOn != ZRoutedRpc.instance)
            {
                PinReaders.Clear();
                LayerReaders.Clear();
                ResetInitialRequest();
            }
            try
            {
                ZRoutedRpc.instance.Register<ZPackage>(RpcRequestIndex, OnRequestIndex);
                ZRoutedRpc.instance.Register<ZPackage>(RpcLayerIndex, OnLayerIndex);
                ZRoutedRpc.instance.Register<ZPackage>(RpcSubmitLayer, OnSubmitLayer);
                ZRoutedRpc.instance.Register<ZPackage>(RpcRequestLayer, OnRequestLayer);
                ZRoutedRpc.instance.Register<ZPackage>(RpcLayerPayload, OnLayerPayload);
                ZRoutedRpc.instance.Register<ZPackage>(RpcError, OnError);
                ZRoutedRpc.instance.Register<ZPackage>(RpcRequestPins, OnRequestPins);
                ZRoutedRpc.instance.Register<ZPackage>(RpcSubmitPins, OnSubmitPins);
                ZRoutedRpc.instance.Register<ZPackage>(RpcPinIndex, OnPinIndex);
                DangerPingRelay.Register(ZRoutedRpc.instance);
                _registered = true;
                _registeredOn = ZRoutedRpc.instance;
                Plugin.Log.LogInfo("Player Map Layers network RPCs registered.");
                RequestInitialClientIndexWhenReady();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("PlayerMapLayers network registration deferred: " + ex.Message);
            }
        }

        internal static void Reset()
        {
            DangerPingRelay.Reset();
            _registered = false;
            _registeredOn = null;
            PinReaders.Clear();
            LayerReaders.Clear();
            ResetInitialRequest();
        }

        private static void RequestInitialClientIndexWhenReady()
        {
            // Stops after three attempts, waits for the backoff time, and skips when every enabled
            // feature already has its data. It also waits for a local player and a ready server
            // connection; a host needs no server peer.
            if (_initialAttempts >= 3 || Time.unscaledTime < _nextAttempt ||
                ((_hasLayerIndex || !NavigationSettings.HasLayers) && (ClientState.PinsReceived || !NavigationSettings.HasSharing)) ||
                !Player.m_localPlayer || !Ready || !ZNet.instance ||
                (!ZNet.instance.IsServer() && ZNet.instance.GetServerPeer()?.IsReady() != true))
                return;
            try
            {
                _initialAttempts++;
                // Backoff grows linearly: after attempt 1 it waits 4 s, after attempt 2 it waits 8
                // s. Attempt 3 sets 12 s, but the counter then blocks any fourth try.
                _nextAttempt = Time.unscaledTime + 4f * _initialAttempts;
                if (NavigationSettings.HasLayers && !_hasLayerIndex) RequestIndex();
                if (NavigationSettings.HasSharing && !ClientState.PinsReceived) RequestPins();
                Plugin.Debug("Requested the initial server layer index to restore this account's accepted identity.");
            }
            catch (Exception ex) { Plugin.Debug("Initial server layer index request deferred: " + ex.Message); }
        }

        internal static void RequestIndex()
        {
            if (!Ready) return;
            InvokeServer(RpcRequestIndex, NewPackage());
        }

        internal static void SubmitLayer(byte[] mapData)
        {
            // Empty or null data is silently ignored, and the size limit is checked on the raw
            // bytes before compressing.
            if (!Ready || mapData == null || mapData.Length == 0) return;
            if (mapData.Length > Plugin.MaxLayerBytes) { ClientState.SetStatus("layer_too_large"); return; }
            try
            {
                byte[] compressed = BinaryProtocol.Compress(mapData);
                // Field order (header, name, colour, emblem, raw length, compressed bytes) must
                // match the reads in OnSubmitLayer.
                ZPackage package = NewPackage();
                package.Write(AccountIdentity.LocalCharacterName());
                package.Write(NavigationSettings.RequestedColor);
                package.Write(Plugin.PreferredEmblem.Value ?? "Compass");
                package.Write(mapData.Length);
                package.Write(compressed);
                InvokeServer(RpcSubmitLayer, package);
                Plugin.Log.LogInfo("Player map layer submitted to the server route (raw=" + mapData.Length + " bytes, compressed=" + compressed.Length + " bytes, explored=" + ExplorationLayerData.CountExplored(mapData) + " cells).");
                // This status only means the upload was sent. Acceptance shows up as a new index,
                // and rejection arrives through OnError.
                ClientState.SetStatus("uploading_layer");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not submit map layer: " + ex.Message);
                ClientState.SetStatus("network_error");
            }
        }

        internal static void RequestLayer(string accountUuid)
        {
            if (!Ready || !IdentityOptions.IsSafeUuid(accountUuid)) return;
            ZPackage package = NewPackage();
            package.Write(accountUuid);
            InvokeServer(RpcRequestLayer, package);
        }

        internal static void RequestPins()
        {
            if (!Ready) return;
            ZPackage package = new ZPackage();
            package.Write(PinSchemaVersion);
            InvokeServer(RpcRequestPins, package);
        }

        internal static void SubmitPins(IEnumerable<SharedPin> pins)
        {
            if (!Ready) return;
            // Taking one past the limit detects an oversized list without enumerating the whole
            // sequence: with a limit of N, reaching N+1 items means too many.
            var submitted = (pins ?? Enumerable.Empty<SharedPin>()).Take(PinStore.MaximumPinsPerPlayer + 1).ToList();
            if (submitted.Count > PinStore.MaximumPinsPerPlayer) { ClientState.SetStatus("too_many_pins"); return; }
            try
            {
                ZPackage package = new ZPackage();
                package.Write(PinSchemaVersion);
                package.Write(AccountIdentity.LocalCharacterName());
                package.Write(NavigationSettings.RequestedColor);
                package.Write(Plugin.PreferredEmblem.Value ?? "Compass");
                package.Write(submitted.Count);
                // Owner fields are left out because the server attributes the pins to the sending
                // peer.
                foreach (SharedPin pin in submitted) WritePin(package, pin, false);
                InvokeServer(RpcSubmitPins, package);
                ClientState.SetStatus("uploading_pins");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not submit shared pins: " + ex.Message);
                ClientState.SetStatus("network_error");
            }
        }

        private static ZPackage NewPackage()
        {
            ZPackage package = new ZPackage();
            package.Write(LayerSchemaVersion);
            return package;
        }

        /// <summary>
        /// Consumes the leading int, so later reads start at the payload; an empty or truncated
        /// package yields false instead of throwing.
        /// </summary>
        private static bool ReadHeader(ZPackage package)
        {
            try { return package != null && package.ReadInt() == LayerSchemaVersion; }
            catch { return false; }
        }

        private static bool ReadPinHeader(ZPackage package)
        {
            try { return package != null && package.ReadInt() == PinSchemaVersion; }
            catch { return false; }
        }

        private static void InvokeServer(string method, ZPackage package)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(method, package);
        }

        /// <summary>
        /// On a host the server is the local UID; on a client the sender must be the server peer's
        /// UID. Indexes, payloads and errors that come from any other peer are ignored.
        /// </summary>
        internal static bool FromServer(long sender)
        {
            if (!ZNet.instance) return false;
            if (ZNet.instance.IsServer()) return sender == ZNet.GetUID();
            var server = ZNet.instance.GetServerPeer();
            return server != null && server.m_uid == sender;
        }

        /// <summary>
        /// Subscribes the sender to future index pushes and answers it immediately with the current
        /// index.
        /// </summary>
        private static void OnRequestIndex(long sender, ZPackage package)
        {
            if (!IsServer() || !ReadHeader(package)) return;
            LayerReaders.Add(sender);
            SendIndex(sender);
        }

        /// <summary>
        /// Subscribes the sender to future pin pushes and answers it immediately with the full
        /// list.
        /// </summary>
        private static void OnRequestPins(long sender, ZPackage package)
        {
            if (!IsServer() || !ReadPinHeader(package)) return;
            PinReaders.Add(sender);
            SendPins(sender);
        }

        private static void OnSubmitPins(long sender, ZPackage package)
        {
            // Any read or validation failure rejects the whole submission, and the exception text
            // is sent back to the sender.
            if (!IsServer() || !ReadPinHeader(package)) return;
            try
            {
                string name = package.ReadString();
                string color = package.ReadString();
                string emblem = package.ReadString();
                int count = package.ReadInt();
                // The count is checked before allocating. This message text is matched verbatim in
                // OnError to show too_many_pins, so the two strings must change together.
                if (count < 0 || count > PinStore.MaximumPinsPerPlayer) throw new InvalidDataException("Invalid shared-pin count.");
                var pins = new List<SharedPin>(count);
                for (int i = 0; i < count; i++) pins.Add(ReadPin(package, false));
                PinStore.Replace(sender, name, color, emblem, pins);
                // One snapshot is read once and shared by every recipient.
                var latestPins = PinStore.ReadAll();
                NotifyReaders(PinReaders, sender, peer => SendPins(peer, latestPins));
                // If the submitter also reads layers, the layer index is rebroadcast to all layer
                // readers.
                if (LayerReaders.Contains(sender)) BroadcastLayers(sender);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Rejected shared pins from peer " + sender + ": " + ex.Message);
                SendError(sender, ex.Message);
            }
        }

        private static void SendPins(long target, List<SharedPin> snapshot = null)
        {
            var pins = snapshot ?? PinStore.ReadAll();
            // Resolved for each recipient so each pin's mine flag is computed against that peer's
            // account.
            string recipientUuid = LayerStore.ResolveUuid(target);
            ZPackage package = new ZPackage();
            package.Write(PinSchemaVersion);
            package.Write(pins.Count);
            foreach (var pin in pins) WritePin(package, pin, true, recipientUuid);
            ZRoutedRpc.instance.InvokeRoutedRPC(target, RpcPinIndex, package);
        }

        private static void OnPinIndex(long sender, ZPackage package)
        {
            if (!NavigationSettings.HasSharing || !FromServer(sender) || !ReadPinHeader(package)) return;
            try
            {
                int count = package.ReadInt();
                // The client accepts at most 10000 pins in total, which is independent of the
                // per-player limit the server enforces.
                if (count < 0 || count > 10000) throw new InvalidDataException("Invalid shared-pin index size.");
                var pins = new List<SharedPin>(count);
                for (int i = 0; i < count; i++) pins.Add(ReadPin(package, true));
                ClientState.ReceivePins(pins);
                Plugin.Log.LogInfo("Received " + count + " explicitly shared pin(s) from the server.");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Invalid shared-pin index: " + ex.Message);
                ClientState.SetStatus("network_error");
            }
        }

        private static void OnSubmitLayer(long sender, ZPackage package)
        {
            if (!IsServer() || !ReadHeader(package)) return;
            try
            {
                string name = package.ReadString();
                string color = package.ReadString();
                string emblem = package.ReadString();
                int rawLength = package.ReadInt();
                byte[] compressed = package.ReadByteArray();
                // Checks run in order: declared raw length within 1..MaxLayerBytes, compressed
                // size within the same cap, decompression bounded by that cap, decompressed length
                // equal to the declared one, then exploration-data validation.
                if (rawLength < 1 || rawLength > Plugin.MaxLayerBytes) throw new InvalidDataException("Invalid uncompressed layer length " + rawLength + ".");
                if (compressed == null || compressed.Length > Plugin.MaxLayerBytes) throw new InvalidDataException("Invalid compressed layer length.");
                byte[] mapData = BinaryProtocol.Decompress(compressed, Plugin.MaxLayerBytes);
                if (mapData.Length != rawLength) throw new InvalidDataException("Layer length mismatch.");
                string explorationError;
                if (!ExplorationLayerData.Validate(mapData, out explorationError)) throw new InvalidDataException(explorationError);
                // Stored only after every check passed, and the fresh index is pushed right after.
                StoredLayer layer = LayerStore.Upsert(sender, name, color, emblem, mapData);
                BroadcastLayers(sender);
                Plugin.Log.LogInfo("Accepted player layer for '" + layer.Descriptor.CharacterName + "' revision " + layer.Descriptor.Revision + " from peer " + sender + ".");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Rejected map layer from peer " + sender + ": " + ex.Message);
                SendError(sender, ex.Message);
            }
        }

        private static void OnRequestLayer(long sender, ZPackage package)
        {
            if (!IsServer() || !ReadHeader(package)) return;
            try
            {
                string uuid = package.ReadString();
                StoredLayer layer = LayerStore.Get(uuid);
                // This text maps to layer_not_found in OnError.
                if (layer == null) throw new FileNotFoundException("Layer not found.");
                byte[] compressed = BinaryProtocol.Compress(layer.MapData);
                // Layout (header, descriptor, raw length, compressed bytes) must match the reads
                // in OnLayerPayload.
                ZPackage response = NewPackage();
                WriteDescriptor(response, layer.Descriptor);
                response.Write(layer.MapData.Length);
                response.Write(compressed);
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcLayerPayload, response);
            }
            catch (Exception ex) { SendError(sender, ex.Message); }
        }

        private static void BroadcastLayers(long author)
        {
            // One snapshot of the layer list is sent to every reader, the author included.
            var snapshot = LayerStore.List();
            NotifyReaders(LayerReaders, author, peer => SendIndex(peer, snapshot));
        }

        private static void SendIndex(long target, List<LayerDescriptor> snapshot = null)
        {
            // Each index carries the recipient's own account UUID, resolved from its peer id,
            // which OnLayerIndex hands to ClientState as the local identity.
            var layers = snapshot ?? LayerStore.List();
            ZPackage package = NewPackage();
            package.Write(LayerStore.ResolveUuid(target));
            package.Write(layers.Count);
            foreach (var layer in layers) WriteDescriptor(package, layer);
            ZRoutedRpc.instance.InvokeRoutedRPC(target, RpcLayerIndex, package);
        }

        private static void OnLayerIndex(long sender, ZPackage package)
        {
            if (!NavigationSettings.HasLayers || !FromServer(sender) || !ReadHeader(package)) return;
            try
            {
                string localUuid = package.ReadString();
                if (!IdentityOptions.IsSafeUuid(localUuid)) throw new InvalidDataException("Invalid local account UUID in the layer index.");
                int count = package.ReadInt();
                // At most 500 descriptors are accepted.
                if (count < 0 || count > 500) throw new InvalidDataException("Invalid layer index size.");
                var descriptors = new List<LayerDescriptor>(count);
                for (int i = 0; i < count; i++) descriptors.Add(ReadDescriptor(package));
                // Set only after all descriptors parsed, so a malformed index leaves the initial
                // requests free to retry.
                _hasLayerIndex = true;
                ClientState.SetDescriptors(descriptors, localUuid);
                Plugin.Log.LogInfo("Received the server layer index with " + count + " player layer(s).");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Invalid layer index: " + ex.Message);
                ClientState.SetStatus("network_error");
            }
        }

        private static void OnLayerPayload(long sender, ZPackage package)
        {
            if (!NavigationSettings.HasLayers || !FromServer(sender) || !ReadHeader(package)) return;
            try
            {
                LayerDescriptor descriptor = ReadDescriptor(package);
                int rawLength = package.ReadInt();
                byte[] compressed = package.ReadByteArray();
                if (rawLength < 1 || rawLength > Plugin.MaxLayerBytes) throw new InvalidDataException("Invalid downloaded layer length.");
                if (compressed == null || compressed.Length > Plugin.MaxLayerBytes) throw new InvalidDataException("Invalid compressed layer length.");
                byte[] mapData = BinaryProtocol.Decompress(compressed, Plugin.MaxLayerBytes);
                // Downloaded bytes must match both the declared length and the descriptor
                // fingerprint before they reach ClientState.
                if (mapData.Length != rawLength || BinaryProtocol.Fingerprint(mapData) != descriptor.Fingerprint)
                    throw new InvalidDataException("Downloaded layer integrity check failed.");
                string explorationError;
                if (!ExplorationLayerData.Validate(mapData, out explorationError)) throw new InvalidDataException(explorationError);
                ClientState.ReceiveLayer(new StoredLayer { Descriptor = descriptor, MapData = mapData });
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Invalid layer payload: " + ex.Message);
                ClientState.SetStatus("network_error");
            }
        }

        private static void SendError(long target, string message)
        {
            // Pin errors also use the layer header here, so ReadHeader in OnError accepts them.
            ZPackage package = NewPackage();
            package.Write(message ?? "Unknown error");
            ZRoutedRpc.instance.InvokeRoutedRPC(target, RpcError, package);
        }

        private static void OnError(long sender, ZPackage package)
        {
            // Checks only that the plugin is enabled, so errors are shown whether a layer or a pin
            // request caused them.
            if (!Plugin.IsEnabled || !FromServer(sender) || !ReadHeader(package)) return;
            string message = package.ReadString();
            Plugin.Log.LogWarning("Server rejected PlayerMapLayers request: " + message);
            string key;
            // Exact server message strings pick a specific status key; any other text shows as
            // network_error.
            switch (message)
            {
                case "Layer not found.": key = "layer_not_found"; break;
                case "Invalid shared-pin count.": key = "too_many_pins"; break;
                default: key = "network_error"; break;
            }
            ClientState.SetStatus("server_rejected", null, key);
        }

        private static bool IsServer()
        {
            // An exception from ZNet counts as not being the server.
            try { return Plugin.IsEnabled && ZNet.instance != null && ZNet.instance.IsServer(); }
            catch { return false; }
        }

        /// <summary>
        /// Writes fields in the order ReadDescriptor expects, and null strings become defaults. The
        /// trailing zero is the known-character-name count, so that list always arrives empty from
        /// this writer.
        /// </summary>
        private static void WriteDescriptor(ZPackage package, LayerDescriptor descriptor)
        {
            package.Write(descriptor.AccountUuid ?? "");
            package.Write(descriptor.CharacterName ?? "Unknown");
            package.Write(descriptor.ColorHex ?? "#56B4E9");
            package.Write(descriptor.Emblem ?? "Compass");
            package.Write(descriptor.Revision);
            package.Write(descriptor.UpdatedUtcTicks);
            package.Write(descriptor.Fingerprint ?? "");
            package.Write(descriptor.PayloadBytes);
            package.Write(0);
        }

        private static LayerDescriptor ReadDescriptor(ZPackage package)
        {
            var descriptor = new LayerDescriptor
            {
                AccountUuid = package.ReadString(),
                CharacterName = package.ReadString(),
                ColorHex = package.ReadString(),
                Emblem = package.ReadString(),
                Revision = package.ReadInt(),
                UpdatedUtcTicks = package.ReadLong(),
                Fingerprint = package.ReadString(),
                PayloadBytes = package.ReadInt()
            };
            // The name count is clamped to 0..100, so a negative value reads no names and a huge
            // one reads at most 100.
            int names = Math.Max(0, Math.Min(100, package.ReadInt()));
            for (int i = 0; i < names; i++) descriptor.KnownCharacterNames.Add(package.ReadString());
            return descriptor;
        }

        /// <summary>
        /// When DisplayTypeName is blank, both display fields repeat TypeName and TypeValue, so
        /// readers always get a display type. Owner fields are written only when includeOwner is
        /// set, which happens for server-to-client lists.
        /// </summary>
        private static void WritePin(ZPackage package, SharedPin pin, bool includeOwner, string recipient = null)
        {
            package.Write(pin.PinId ?? "");
            package.Write(pin.Name ?? "");
            package.Write(pin.TypeName ?? "Pin");
            package.Write(pin.TypeValue);
            package.Write(string.IsNullOrWhiteSpace(pin.DisplayTypeName) ? (pin.TypeName ?? "Pin") : pin.DisplayTypeName);
            package.Write(string.IsNullOrWhiteSpace(pin.DisplayTypeName) ? pin.TypeValue : pin.DisplayTypeValue);
            package.Write(pin.X);
            package.Write(pin.Y);
            package.Write(pin.Z);
            package.Write(pin.Checked);
            if (includeOwner)
            {
                package.Write(pin.OwnerUuid ?? "");
                package.Write(pin.OwnerName ?? "Unknown");
                package.Write(pin.OwnerColorHex ?? "#56B4E9");
                package.Write(pin.OwnerEmblem ?? "Compass");
                // With a recipient UUID, ownership is a case-insensitive UUID match; without one
                // the stored IsMine flag is passed on.
                bool mine = recipient == null ? pin.IsMine : string.Equals(pin.OwnerUuid, recipient, StringComparison.OrdinalIgnoreCase);
                package.Write(mine);
            }
        }

        /// <summary>
        /// Reads in the order WritePin writes. includeOwner must equal the flag the writer used, or
        /// every later field shifts.
        /// </summary>
        private static SharedPin ReadPin(ZPackage package, bool includeOwner)
        {
            SharedPin pin = new SharedPin
            {
                PinId = package.ReadString(), Name = package.ReadString(), TypeName = package.ReadString(),
                TypeValue = package.ReadInt(), DisplayTypeName = package.ReadString(), DisplayTypeValue = package.ReadInt(),
                X = package.ReadSingle(), Y = package.ReadSingle(), Z = package.ReadSingle(), Checked = package.ReadBool()
            };
            if (includeOwner)
            {
                pin.OwnerUuid = package.ReadString();
                pin.OwnerName = package.ReadString();
                pin.OwnerColorHex = package.ReadString();
                pin.OwnerEmblem = package.ReadString();
                pin.IsMine = package.ReadBool();
            }
            return pin;
        }
    }
}
