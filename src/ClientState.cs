/*
 * Keeps the client-side state of the map layer panel and of shared pins in static fields, and
 * coordinates it between the UI, the network hub and the map bridge. Opening from the cartography
 * table or from the map captures a baseline of the player's exploration. It registers the table
 * snapshot and the personal layer as layers, restores the saved selection and asks the server for
 * the layer index and pins. Selected layers are previewed or merged once their payloads are
 * present; otherwise downloads are requested and Tick finishes the queued action when they arrive.
 * Server replies come in through SetDescriptors, ReceiveLayer and ReceivePins, which merge with
 * local choices still waiting for confirmation. Selection, import records, the table snapshot and
 * an undo point are saved per player in the world's client directory, and CheckSession wipes
 * everything when the map or player instance changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using UnityEngine;

namespace PlayerMapLayers
{
    internal static class ClientState
    {
        /// <summary>
        /// Key under which the table snapshot is stored in Payloads and Selected. IsSyntheticLayer
        /// treats it specially, so it survives server refreshes, never gets an import record and is
        /// left out of the colour map.
        /// </summary>
        internal const string TablePreviewUuid = "00000000-0000-0000-0000-000000000001";
        /// <summary>
        /// Never kept as a layer: SetDescriptors drops its payload and RestoreSelection skips it
        /// when reading the saved selection.
        /// </summary>
        private const string LegacyLocalPreviewUuid = "00000000-0000-0000-0000-000000000002";

        internal static bool IsOpen { get; private set; }
        internal static bool IsPreviewing { get; private set; }
        internal static IReadOnlyList<LayerDescriptor> Descriptors => DescriptorsInternal;
        internal static int SelectedLayerCount => Selected.Count;
        internal static string Status
        {
            // Localises the stored key on each read, so the text follows the current language. The
            // player name follows after a space and the localised reason after a middle dot; for
            // example SetStatus("layer_received", name) reads as the translated key, a space, then
            // the name.
            get
            {
                if (string.IsNullOrEmpty(_status))
                {
                    return "";
                }

                return L10n.T(_status) +
                    (_statusPlayer == null ? "" : " " + _statusPlayer) +
                    (_statusReason == null ? "" : " · " + L10n.T(_statusReason));
            }
        }
        /// <summary>
        /// An undo point exists only after an import changed the map, or after LoadImports accepted
        /// an undo file for this player.
        /// </summary>
        internal static bool CanUndo => _undoExploration != null && _undoExploration.Length > 0;
        /// <summary>
        /// Needs the account id from the server, a personal layer captured from the baseline and a
        /// table payload; SelectPersonalAndTable returns early otherwise.
        /// </summary>
        internal static bool CanSelectPersonalAndTable =>
            !string.IsNullOrEmpty(_localAccountUuid) &&
            _localPersonalMapData != null &&
            Payloads.ContainsKey(TablePreviewUuid);
        internal static IReadOnlyList<SharedPin> LocalPins => LocalPinsInternal;
        internal static IReadOnlyList<SharedPin> RemotePins => RemotePinsInternal;
        internal static bool PinsReceived { get; private set; }

        internal static RemotePinVisibility PinVisibility
        {
            // Reads the config text case-insensitively; a missing config entry reads as All, and
            // text that names no member also falls back to All.
            get => Enum.TryParse(
                    Plugin.RemotePinFilter == null ? "All" : Plugin.RemotePinFilter.Value,
                    true,
                    out RemotePinVisibility visibility)
                ? visibility
                : RemotePinVisibility.All;
            set
            {
                if (Plugin.RemotePinFilter != null)
                {
                    Plugin.RemotePinFilter.Value = value.ToString();
                }
                // Zeroing the timer lets the next Tick push the re-filtered pins at once instead
                // of waiting up to 0.25 s.
                _nextPinOverlayRefresh = 0f;
                PinBridge.Invalidate();
            }
        }

        internal static bool ShowAuthorPinHalos
        {
            // Halos count as on while the config entry does not exist.
            get => Plugin.AuthorPinHalos == null || Plugin.AuthorPinHalos.Value;
            set
            {
                if (Plugin.AuthorPinHalos != null)
                {
                    Plugin.AuthorPinHalos.Value = value;
                }
                PinBridge.RefreshAuthorHalos();
            }
        }

        /// <summary>
        /// Compares the current map and local player by reference with the ones seen last. If
        /// either is a different instance, all cached layers, pins, choices, colours and the undo
        /// point are dropped, so nothing carries over into the new session.
        /// </summary>
        internal static void CheckSession()
        {
            Minimap map = Minimap.instance;
            Player player = Player.m_localPlayer;
            if (ReferenceEquals(map, _sessionMap) && ReferenceEquals(player, _sessionPlayer))
            {
                return;
            }

            // Closing first ends any preview and restores the map before the baseline and
            // selection are discarded.
            CloseAndRestore();
            PinBridge.ClearRemoteOverlay();
            _sessionMap = map;
            _sessionPlayer = player;
            PinsReceived = false;
            _pinOwnersInitialized = false;
            _importsLoaded = false;
            _undoExploration = null;
            _localAccountUuid = "";
            DescriptorsInternal.Clear();
            Payloads.Clear();
            Imports.Clear();
            LocalPinsInternal.Clear();
            RemotePinsInternal.Clear();
            SharedLocalPinIds.Clear();
            SelectedPinOwners.Clear();
            KnownPinOwners.Clear();
            _displayColors.Clear();
            PendingPinChecks.Clear();
            PendingPinIcons.Clear();
            NetworkHub.ResetInitialRequest();
        }

        /// <summary>
        /// Returns the colour computed for an owner by RefreshMapColors, or the caller's fallback
        /// for a null or unknown owner.
        /// </summary>
        internal static string MapColor(string owner, string fallback) =>
            owner != null && _displayColors.TryGetValue(owner, out var color) ? color : fallback;

        /// <summary>
        /// Builds owner to colour from remote pins first and then from layer descriptors, so a
        /// descriptor's colour wins over a pin's for the same account. The table layer is skipped,
        /// and owner matching ignores case.
        /// </summary>
        private static void RefreshMapColors()
        {
            var rawColors =
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pin in RemotePinsInternal)
            {
                rawColors[pin.OwnerUuid] = pin.OwnerColorHex;
            }
            foreach (var layer in DescriptorsInternal)
            {
                if (!IsSyntheticLayer(layer.AccountUuid))
                {
                    rawColors[layer.AccountUuid] = layer.ColorHex;
                }
            }
            // Replaces the whole dictionary, so owners no longer present lose their colour.
            _displayColors = IdentityOptions.DisplayColors(rawColors);
            PinBridge.Invalidate();
            // The tint overlay reads these colours, so an active preview is repainted.
            if (IsPreviewing)
            {
                RefreshExplorationTint();
            }
        }

        /// <summary>
        /// Resets pins and closes the panel, then reopens it only if the plugin is still enabled
        /// and the large map is showing; otherwise, with sharing on, it just asks for pins again.
        /// </summary>
        internal static void FeaturesChanged()
        {
            PinBridge.ClearRemoteOverlay();
            PinsReceived = false;
            CloseAndRestore();
            if (!Plugin.IsEnabled)
            {
                return;
            }

            if (Player.m_localPlayer && MapBridge.IsLargeMapOpen())
            {
                OpenBrowser();
            }
            else if (NavigationSettings.HasSharing)
            {
                NetworkHub.RequestPins();
            }

            NetworkHub.ResetInitialRequest();
        }

        internal static void CartographySettingChanged()
        {
            // Acts only when table use has been switched off while the panel was opened from a
            // table: the selection and preview are dropped, but the panel stays open.
            if (NavigationSettings.UsesCartographyTable || !_openedFromTable)
            {
                return;
            }
            _openedFromTable = false;
            _pendingAction = PendingAction.None;
            Selected.Clear();
            CancelPreview();
        }

        internal static void Tick()
        {
            // Runs the tint overlay, the throttled pin overlay sync, the panel's auto-close and
            // any queued layer action, in that order.
            ExplorationTintOverlay.Tick();
            if (NavigationSettings.HasSharing && _sessionPlayer &&
                Time.realtimeSinceStartup >= _nextPinOverlayRefresh)
            {
                // Overlay sync is throttled to once every 0.25 s of real time; methods that set
                // the timer to 0 force a sync on the next call.
                _nextPinOverlayRefresh = Time.realtimeSinceStartup + 0.25f;
                PinBridge.SyncRemoteOverlay(FilteredRemotePins());
            }

            if (IsOpen)
            {
                // Once the large map has been seen, its closing closes the panel; if it never
                // shows, the panel closes after the 8 s deadline set when it was opened.
                if (MapBridge.IsLargeMapOpen())
                {
                    _largeMapSeen = true;
                }
                else if (_largeMapSeen || Time.realtimeSinceStartup > _mapOpenDeadline)
                {
                    Plugin.Log.LogInfo(_largeMapSeen
                        ? "Large map closed; closing the Player Map Layers panel."
                        : "Large map did not become visible before the timeout; closing the Player Map Layers panel.");
                    CloseAndRestore();
                    return;
                }
            }

            // Queued previews and applies wait here until every selected layer has a payload; if
            // the selection was emptied meanwhile, the queue is dropped.
            if (!NavigationSettings.HasLayers || !IsOpen || _pendingAction == PendingAction.None)
            {
                return;
            }
            if (Selected.Count == 0)
            {
                _pendingAction = PendingAction.None;
                return;
            }

            if (Selected.All(HasLayerPayload))
            {
                // The queue is cleared before running, so the action runs once even if it fails.
                var action = _pendingAction;
                _pendingAction = PendingAction.None;
                switch (action)
                {
                    case PendingAction.Preview:
                        PreviewNow();
                        break;
                    case PendingAction.Apply:
                        ApplyNow();
                        break;
                }
            }
        }

        internal static void OpenFromCartographyTable(byte[] afterRead)
        {
            // afterRead is the table's map data; null does nothing.
            if (afterRead == null)
            {
                return;
            }

            // The order matters: imports load and the baseline is captured before the table layer
            // and personal layer are built from it. The selection is restored only after the table
            // payload exists, so a saved table choice can be kept.
            CloseAndRestore();
            LocalClientStorage.MigrateLegacyClientState();
            LoadImports();
            _explorationBeforePanel = MapBridge.CaptureExplorationState();
            IsOpen = true;
            _openedFromTable = true;
            _largeMapSeen = false;
            // Gives the large map 8 s of real time to appear before Tick closes the panel.
            _mapOpenDeadline = Time.realtimeSinceStartup + 8f;
            UpsertTableLayer(afterRead, DateTime.UtcNow.Ticks);
            // Saved so that a later OpenBrowser away from the table can show the same snapshot.
            SaveTableSnapshot(afterRead);
            RefreshLocalPersonalLayer();
            // Falls back to the table layer only when no selection file exists for this player.
            RestoreSelection(TablePreviewUuid);
            NetworkHub.RequestIndex();
            RefreshPins();
            PreviewSelected();
            var opened = MapBridge.OpenLargeMap();
            PlayerMapLayersUi.ShowPanel();
            _largeMapSeen = MapBridge.IsLargeMapOpen();
            Plugin.Log.LogInfo("Player Map Layers panel opened from the cartography table; map request=" + opened +
                ", large map visible=" + _largeMapSeen + ".");
        }

        internal static void OpenBrowser()
        {
            // Does nothing if the map bridge is unavailable or the panel is already open; the
            // layer part and the pin part each run only when their feature is on.
            if (!MapBridge.Available || IsOpen)
            {
                return;
            }

            IsOpen = true;
            _largeMapSeen = MapBridge.IsLargeMapOpen();
            _mapOpenDeadline = Time.realtimeSinceStartup + 8f;
            if (NavigationSettings.HasLayers)
            {
                LocalClientStorage.MigrateLegacyClientState();
                _explorationBeforePanel = MapBridge.CaptureExplorationState();
                // Uses the saved table snapshot if it is valid, otherwise derives the table layer
                // from the captured state; its timestamp is the snapshot file's write time or now.
                var snapshot = LoadTableSnapshot() ??
                    MapBridge.CaptureSharedLayerFromState(_explorationBeforePanel);
                if (snapshot != null)
                {
                    UpsertTableLayer(snapshot, TableSnapshotTimestamp());
                }
                RefreshLocalPersonalLayer();

                LoadImports();
                // No fallback here: with no saved selection nothing is selected and no preview
                // starts.
                RestoreSelection("");
                NetworkHub.RequestIndex();
                if (Selected.Count > 0)
                {
                    PreviewSelected();
                }
            }
            if (NavigationSettings.HasSharing)
            {
                RefreshPins();
            }
        }

        internal static void CloseAndRestore()
        {
            // Ends the preview, which hands the map back to its real state, and forgets the
            // baseline and personal layer. The selection is cleared only in memory and its file is
            // untouched, so the next open restores it. Descriptors and payloads stay cached until
            // CheckSession.
            MapBridge.EndPreview();
            IsPreviewing = false;
            IsOpen = false;
            _openedFromTable = false;
            _pendingAction = PendingAction.None;
            Selected.Clear();
            _explorationBeforePanel = null;
            _localPersonalMapData = null;
            SetStatus("");
            _largeMapSeen = false;
            ExplorationTintOverlay.Clear();
        }

        internal static void SetDescriptors(IEnumerable<LayerDescriptor> descriptors, string localAccountUuid)
        {
            // Applies a server layer index: it merges the list, learns the local account, rebuilds
            // the set of selectable ids and refreshes colours and preview.
            var incoming = (descriptors ?? Enumerable.Empty<LayerDescriptor>()).ToList();
            var currentIds = new HashSet<string>(incoming.Select(layer => layer.AccountUuid), StringComparer.OrdinalIgnoreCase);
            // Server layers missing from the new list lose both descriptor and payload; the table
            // layer is kept.
            DescriptorsInternal.RemoveAll(layer => !IsSyntheticLayer(layer.AccountUuid) &&
                !currentIds.Contains(layer.AccountUuid));

            foreach (var uuid in Payloads.Keys.Where(id => !IsSyntheticLayer(id) &&
                !currentIds.Contains(id)).ToArray())
            {
                Payloads.Remove(uuid);
            }
            Payloads.Remove(LegacyLocalPreviewUuid);

            foreach (var descriptor in incoming)
            {
                MergeDescriptor(descriptor);
            }
            // Newest first by UpdatedUtcTicks. Anything merged after this sort, such as the
            // descriptor built below for the local account, lands at the end.
            DescriptorsInternal.Sort((a, b) => b.UpdatedUtcTicks.CompareTo(a.UpdatedUtcTicks));

            // Sets _localAccountUuid when the server id passes IsSafeUuid, and returns that
            // account's descriptor if the list had one.
            var authoritativeLocalDescriptor = ResolveLocalAccount(localAccountUuid);
            if (authoritativeLocalDescriptor != null)
            {
                LocalClientStorage.AcceptServerIdentity(authoritativeLocalDescriptor);
            }
            // Rerun because the personal layer can only be captured once the local account id is
            // known.
            RefreshLocalPersonalLayer();

            var available = new HashSet<string>(
                incoming.Select(x => x.AccountUuid),
                StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrEmpty(_localAccountUuid))
            {
                available.Add(_localAccountUuid);
                // The server sent no layer for this account, so a descriptor is built from the
                // local character name and the preferred colour and emblem; the player's own layer
                // can then still be listed and selected.
                if (authoritativeLocalDescriptor == null)
                {
                    MergeDescriptor(new LayerDescriptor
                    {
                        AccountUuid = _localAccountUuid,
                        CharacterName = AccountIdentity.LocalCharacterName(),
                        ColorHex = Plugin.PreferredColor.Value,
                        Emblem = Plugin.PreferredEmblem.Value
                    });
                }
            }
            if (Payloads.ContainsKey(TablePreviewUuid))
            {
                available.Add(TablePreviewUuid);
            }

            // Selected ids that no longer exist are dropped; the file is rewritten only when
            // something was removed.
            if (Selected.RemoveWhere(x => !available.Contains(x)) > 0)
            {
                SaveSelection();
            }

            RefreshMapColors();
            SetStatus("layers_refreshed");
            // If a selected layer lost its payload, for example because MergeDescriptor saw a new
            // fingerprint, PreviewSelected queues the downloads; otherwise an active preview only
            // needs its tint redrawn.
            if (Selected.Count > 0 && Selected.Any(x => !HasLayerPayload(x)))
            {
                PreviewSelected();
            }
            else if (IsPreviewing)
            {
                RefreshExplorationTint();
            }
        }

        internal static void ReceiveLayer(StoredLayer layer)
        {
            if (layer == null || layer.Descriptor == null)
            {
                return;
            }

            // Merging first matters: MergeDescriptor removes the cached payload when the
            // fingerprint changes, so storing before it would lose the new layer. A queued action
            // picks the layer up on the next Tick.
            MergeDescriptor(layer.Descriptor);
            Payloads[layer.Descriptor.AccountUuid] = layer;
            SetStatus("layer_received", layer.Descriptor.CharacterName);
        }

        internal static bool IsSelected(string uuid) => Selected.Contains(uuid);

        internal static void ToggleSelected(string uuid)
        {
            // Toggles membership and saves, then previews what is left or returns to the normal
            // view when nothing is selected.
            if (Selected.Contains(uuid)) Selected.Remove(uuid);
            else Selected.Add(uuid);
            SaveSelection();

            if (Selected.Count > 0) PreviewSelected();
            else RestoreNormalView();
        }

        internal static void Isolate(string uuid)
        {
            // Replaces the selection with one layer; the log shows the character name when a
            // descriptor is known, else the raw id.
            Selected.Clear();
            Selected.Add(uuid);
            SaveSelection();
            var descriptor = DescriptorsInternal.FirstOrDefault(x =>
                string.Equals(x.AccountUuid, uuid, StringComparison.OrdinalIgnoreCase));
            Plugin.Log.LogInfo("Isolating layer " +
                (descriptor == null ? uuid : descriptor.CharacterName) + ".");
            PreviewSelected();
        }

        internal static byte[] CapturePersonalLayerForUpload() => MapBridge.CapturePersonalLayer();

        internal static void PreviewSelected()
        {
            QueueOrRun(PendingAction.Preview);
        }

        internal static void SelectPersonalAndTable()
        {
            if (!CanSelectPersonalAndTable)
            {
                return;
            }

            Selected.Clear();
            Selected.Add(_localAccountUuid);
            Selected.Add(TablePreviewUuid);
            SaveSelection();
            PreviewSelected();
        }

        internal static void SelectAllLayers()
        {
            // Selects every listed descriptor, including the table layer and the local account's;
            // with no descriptors it behaves like ClearLayerSelection.
            Selected.Clear();
            foreach (var descriptor in DescriptorsInternal)
            {
                Selected.Add(descriptor.AccountUuid);
            }
            SaveSelection();

            if (Selected.Count > 0)
            {
                PreviewSelected();
            }
            else
            {
                RestoreNormalView();
            }
        }

        internal static void ClearLayerSelection()
        {
            Selected.Clear();
            // Saving an empty selection still writes the file, so RestoreSelection later finds it
            // and does not add its fallback.
            SaveSelection();
            RestoreNormalView();
        }

        internal static void ApplySelected()
        {
            QueueOrRun(PendingAction.Apply);
        }

        internal static void CancelPreview()
        {
            // Unlike RestoreNormalView, this leaves the selection and any queued action in place,
            // so Tick may still start a queued preview.
            MapBridge.EndPreview();
            IsPreviewing = false;
            ExplorationTintOverlay.Clear();
            SetStatus("preview_cancelled");
        }

        internal static bool IsLocalLayer(string uuid)
        {
            // False for every id until the server has supplied the local account id.
            return !string.IsNullOrEmpty(_localAccountUuid) &&
                string.Equals(uuid, _localAccountUuid, StringComparison.OrdinalIgnoreCase);
        }

        internal static void UndoLastImport()
        {
            if (!CanUndo)
            {
                return;
            }

            // The undo point is written just before the import records its layers, so the records
            // made since then are the ones undone.
            var undoneSince = File.GetLastWriteTimeUtc(UndoPath()).Ticks;
            // The map is rolled back with the stored delta; only when that succeeds are the undo
            // file, the in-memory undo point and the newer import records removed.
            if (MapBridge.UndoImport(_undoExploration))
            {
                MapBridge.EndPreview();
                _undoExploration = null;
                IsPreviewing = false;
                ExplorationTintOverlay.Clear();
                DeleteUndoFile();
                foreach (var record in Imports.Values.Where(x => x.ImportedUtcTicks >= undoneSince).ToList())
                {
                    Imports.Remove(record.AccountUuid);
                }
                // As after an import, the panel's baseline moves to the state now on the map.
                _explorationBeforePanel = MapBridge.CaptureExplorationState();
                SaveImports();
                SetStatus("import_undone");
            }
        }

        internal static bool IsAlreadyApplied(LayerDescriptor descriptor)
        {
            // Example: a record with revision 3 and fingerprint F matches a descriptor with
            // revision 2 or 3 and fingerprint F, but not one with fingerprint G at any revision.
            // The table layer is never reported as applied.
            if (descriptor == null || IsSyntheticLayer(descriptor.AccountUuid))
            {
                return false;
            }

            return Imports.TryGetValue(descriptor.AccountUuid, out var record) &&
                record.Revision >= descriptor.Revision &&
                string.Equals(record.Fingerprint, descriptor.Fingerprint, StringComparison.Ordinal);
        }

        internal static void SetStatus(string key, string playerName = null, string reason = null)
        {
            // Only the key is stored; Status localises it on each read.
            _status = key;
            _statusPlayer = playerName;
            _statusReason = reason;
        }

        internal static void RefreshPins()
        {
            if (!NavigationSettings.HasSharing)
            {
                return;
            }

            // Recaptures the shareable local pins and carries each pin's chosen display icon over
            // by PinId, taking the first of any duplicates, so a recapture does not reset icon
            // choices; then asks the server for the pin list.
            var previousById = LocalPinsInternal
                .GroupBy(x => x.PinId)
                .ToDictionary(x => x.Key, x => x.First(), StringComparer.Ordinal);
            LocalPinsInternal.Clear();
            LocalPinsInternal.AddRange(PinBridge.CaptureShareableLocalPins());
            foreach (var pin in LocalPinsInternal)
            {
                if (previousById.TryGetValue(pin.PinId, out var previous))
                {
                    pin.DisplayTypeName = previous.DisplayTypeName;
                    pin.DisplayTypeValue = previous.DisplayTypeValue;
                }
            }
            NetworkHub.RequestPins();
        }

        internal static void ReceivePins(IEnumerable<SharedPin> pins)
        {
            // Replaces the remote pin list with the server's, ignoring nulls, then reconciles the
            // local shared flags, icons and owner filter with it.
            PinsReceived = true;
            RemotePinsInternal.Clear();
            RemotePinsInternal.AddRange((pins ?? Enumerable.Empty<SharedPin>()).Where(x => x != null));
            // The server's entries marked IsMine define which local pins count as shared.
            SharedLocalPinIds.Clear();
            var returnedById = RemotePinsInternal
                .Where(x => x.IsMine)
                .GroupBy(x => x.PinId)
                .ToDictionary(x => x.Key, x => x.First(), StringComparer.Ordinal);
            foreach (var pin in returnedById.Values)
            {
                SharedLocalPinIds.Add(pin.PinId);
            }
            // PendingPinChecks holds toggles not yet confirmed. When the server's state matches
            // the wanted one the entry is dropped; otherwise the wanted state overrides the
            // server's until a later reply agrees.
            foreach (var pending in PendingPinChecks.ToArray())
            {
                if (SharedLocalPinIds.Contains(pending.Key) == pending.Value)
                {
                    PendingPinChecks.Remove(pending.Key);
                }
                else if (pending.Value)
                {
                    SharedLocalPinIds.Add(pending.Key);
                }
                else
                {
                    SharedLocalPinIds.Remove(pending.Key);
                }
            }
            // For pins the server returned, the server's icon is adopted unless the user changed
            // it locally; such a pin keeps its local icon until the server echoes the same value.
            foreach (var pin in LocalPinsInternal)
            {
                if (!returnedById.TryGetValue(pin.PinId, out var returned))
                {
                    continue;
                }
                if (PendingPinIcons.Contains(pin.PinId))
                {
                    if (pin.DisplayTypeValue == returned.DisplayTypeValue)
                    {
                        PendingPinIcons.Remove(pin.PinId);
                    }
                    continue;
                }

                pin.DisplayTypeName = returned.DisplayTypeName;
                pin.DisplayTypeValue = returned.DisplayTypeValue;
            }

            var currentOwners = new HashSet<string>(
                RemotePinsInternal.Where(x => !x.IsMine).Select(x => x.OwnerUuid),
                StringComparer.OrdinalIgnoreCase);
            // The first batch selects every owner. Later batches drop owners that vanished and add
            // only owners absent from the previous batch, so a known owner the user deselected
            // stays off. Example: known {A,B} with B deselected and a new batch {B,C}: A is
            // dropped, B stays off and C is added.
            if (!_pinOwnersInitialized)
            {
                SelectedPinOwners.Clear();
                foreach (var owner in currentOwners)
                {
                    SelectedPinOwners.Add(owner);
                }
                _pinOwnersInitialized = true;
            }
            else
            {
                SelectedPinOwners.RemoveWhere(owner => !currentOwners.Contains(owner));
                foreach (var owner in currentOwners)
                {
                    if (!KnownPinOwners.Contains(owner))
                    {
                        SelectedPinOwners.Add(owner);
                    }
                }
            }
            KnownPinOwners.Clear();
            foreach (var owner in currentOwners)
            {
                KnownPinOwners.Add(owner);
            }

            // Forces the overlay to resync on the next Tick.
            _nextPinOverlayRefresh = 0f;
            RefreshMapColors();
            SetStatus("pins_refreshed");
        }

        internal static bool IsLocalPinShared(string pinId)
        {
            return SharedLocalPinIds.Contains(pinId ?? "");
        }

        internal static void ToggleLocalPinShared(string pinId)
        {
            if (string.IsNullOrEmpty(pinId))
            {
                return;
            }

            // HashSet.Add returns false when the id is already there, which turns the call into a
            // toggle. The wanted state goes into PendingPinChecks so ReceivePins does not undo it;
            // nothing is sent until SubmitSharedPins.
            if (!SharedLocalPinIds.Add(pinId))
            {
                SharedLocalPinIds.Remove(pinId);
            }
            PendingPinChecks[pinId] = SharedLocalPinIds.Contains(pinId);
        }

        internal static void CycleLocalPinIcon(string pinId, int direction)
        {
            // Unknown pin ids and pins with no icon choices are ignored.
            var pin = LocalPinsInternal.FirstOrDefault(x =>
                string.Equals(x.PinId, pinId, StringComparison.Ordinal));
            if (pin == null)
            {
                return;
            }

            var choices = PinBridge.AvailableIconChoices(pin);
            if (choices.Count == 0)
            {
                return;
            }

            // A pin without a display name has no chosen icon yet, so its own type is the current
            // one; an unknown current value starts from index 0.
            var currentValue = string.IsNullOrWhiteSpace(pin.DisplayTypeName)
                ? pin.TypeValue
                : pin.DisplayTypeValue;
            var index = choices.FindIndex(x => x.TypeValue == currentValue);
            if (index < 0)
            {
                index = 0;
            }
            // Adding Count keeps the sum non-negative for steps down to -Count. Example: with 5
            // choices, index 0 and direction -1, (0 - 1 + 5) % 5 = 4, the last choice.
            var next = choices[(index + direction + choices.Count) % choices.Count];
            // Marked pending so that ReceivePins keeps this icon until the server reports the same
            // value.
            PendingPinIcons.Add(pinId);
            pin.DisplayTypeName = next.TypeName;
            pin.DisplayTypeValue = next.TypeValue;
        }

        internal static string LocalPinIconLabel(SharedPin pin)
        {
            return PinBridge.SelectedIconLabel(pin);
        }

        internal static void SubmitSharedPins()
        {
            // Nothing is sent before the first pin list arrives, because until then the shared set
            // has not been seeded from the server's copy.
            if (!PinsReceived || !NavigationSettings.HasSharing)
            {
                return;
            }

            NetworkHub.SubmitPins(
                LocalPinsInternal.Where(x => SharedLocalPinIds.Contains(x.PinId)).ToList());
        }

        internal static bool IsPinOwnerSelected(string ownerUuid)
        {
            return SelectedPinOwners.Contains(ownerUuid ?? "");
        }

        internal static void TogglePinOwner(string ownerUuid)
        {
            // Toggles an owner for the SelectedPlayers filter and forces the overlay to redraw.
            if (string.IsNullOrEmpty(ownerUuid))
            {
                return;
            }

            if (!SelectedPinOwners.Add(ownerUuid))
            {
                SelectedPinOwners.Remove(ownerUuid);
            }
            _nextPinOverlayRefresh = 0f;
            PinBridge.Invalidate();
        }

        internal static bool SharedPinsMasterEnabled() => PinBridge.SharedPinsMasterEnabled();

        internal static void RefreshExplorationTint()
        {
            // The tint shows only while a preview is active, coloured by the selected layers in
            // preview order.
            if (!IsPreviewing)
            {
                ExplorationTintOverlay.Clear();
                return;
            }

            ExplorationTintOverlay.SetLayers(OrderedSelectedLayers());
        }

        private static IEnumerable<SharedPin> FilteredRemotePins()
        {
            // The player's own pins are always left out; with the SelectedPlayers setting, only
            // owners ticked in SelectedPinOwners remain.
            if (PinVisibility == RemotePinVisibility.None)
            {
                return Enumerable.Empty<SharedPin>();
            }

            var pins = RemotePinsInternal.Where(x => !x.IsMine);
            return PinVisibility == RemotePinVisibility.SelectedPlayers
                ? pins.Where(x => SelectedPinOwners.Contains(x.OwnerUuid))
                : pins;
        }

        private static void QueueOrRun(PendingAction action)
        {
            // With nothing selected, only the status is set.
            if (Selected.Count == 0)
            {
                SetStatus("select_layer");
                return;
            }
            var missing = Selected.Where(id => !HasLayerPayload(id)).ToList();
            if (missing.Count > 0)
            {
                // Only the latest action is kept, so a Preview queued after an Apply replaces it.
                // Every missing layer is requested at once, and Tick runs the action when the last
                // one arrives.
                _pendingAction = action;
                foreach (var uuid in missing)
                {
                    NetworkHub.RequestLayer(uuid);
                }
                SetStatus("downloading_layers");
                return;
            }

            if (action == PendingAction.Preview) PreviewNow();
            else ApplyNow();
        }

        private static void PreviewNow(bool updateStatus = true)
        {
            // Nothing happens for an empty ordered list, which occurs when every selected id lacks
            // a payload.
            var ordered = OrderedSelectedLayers();
            if (ordered.Count == 0)
            {
                return;
            }

            // IsPreviewing follows the bridge's result, so a failed preview leaves the tint
            // cleared and reports preview_failed.
            var canPreview = MapBridge.PreviewLayers(ordered.Select(layer => layer.MapData));
            IsPreviewing = canPreview;
            if (canPreview)
            {
                ExplorationTintOverlay.SetLayers(ordered);
            }
            else
            {
                ExplorationTintOverlay.Clear();
            }
            if (updateStatus)
            {
                SetStatus(canPreview ? "preview_active" : "preview_failed");
            }
        }

        private static void ApplyNow()
        {
            // Merges the selected shared layers into the real map, records imports and an undo
            // point, then re-previews the selection.
            var ordered = OrderedSelectedLayers();
            if (ordered.Count == 0)
            {
                return;
            }

            // Without a captured state there is nothing to compare or roll back to, so the import
            // is not attempted.
            var before = MapBridge.CaptureExplorationState();
            if (before == null)
            {
                return;
            }
            // Ends the preview first so the merge works on the real map and the comparison uses
            // the state just captured.
            MapBridge.EndPreview();

            // The local account's own layer is never merged back into its map; the table layer is
            // merged but, being synthetic, gets no import record.
            var sharedOrdered = new List<StoredLayer>();
            foreach (var layer in ordered)
            {
                if (!IsLocalLayer(layer.Descriptor.AccountUuid))
                {
                    sharedOrdered.Add(layer);
                }
            }

            var merged = MapBridge.MergeLayers(sharedOrdered.Select(x => x.MapData));
            var after = merged ? MapBridge.CaptureExplorationState() : null;
            // Counts as changed only when the full state bytes differ; a merge that adds nothing
            // leaves the earlier undo point in place.
            var changed = merged && after != null &&
                !before.SequenceEqual(after);
            if (merged)
            {
                if (changed)
                {
                    // Stored before RecordImport stamps the records, so the undo file's write time
                    // precedes them; UndoLastImport depends on that order.
                    _undoExploration = MapBridge.ImportDelta(before, after);
                    SaveUndoFile(_undoExploration);
                }

                foreach (var stored in sharedOrdered)
                {
                    if (!IsSyntheticLayer(stored.Descriptor.AccountUuid))
                    {
                        RecordImport(stored.Descriptor);
                    }
                }
            }
            else
            {
                // On a failed merge the captured state is written back so that a partial merge
                // does not remain.
                MapBridge.RestoreExplorationState(before);
            }

            IsPreviewing = false;
            ExplorationTintOverlay.Clear();
            // The baseline moves to the merged state, so the personal layer and later previews
            // start from it; on failure it stays the pre-merge state.
            _explorationBeforePanel = merged && after != null ? after : before;
            SaveImports();
            if (merged)
            {
                // Re-previews the selection over the new state but keeps the import status.
                PreviewNow(false);
                SetStatus(changed ? "import_applied" : "import_no_change");
            }
            else
            {
                SetStatus("import_failed");
            }
        }

        private static void RestoreNormalView()
        {
            MapBridge.EndPreview();
            IsPreviewing = false;
            // Also drops any queued action, so Tick cannot restart a preview after the selection
            // was cleared.
            _pendingAction = PendingAction.None;
            ExplorationTintOverlay.Clear();
            SetStatus("normal_view");
        }

        private static List<StoredLayer> OrderedSelectedLayers()
        {
            // Ids without a payload are skipped. The table layer comes first, then the local
            // account, then the others by character name; for example, a selection of players B
            // and A plus the local account and the table gives table, local, A, B.
            return Selected
                .Select(GetLayerPayload)
                .Where(layer => layer != null)
                .OrderBy(layer => layer.Descriptor.AccountUuid == TablePreviewUuid ? 0 : 1)
                .ThenBy(layer => string.Equals(layer.Descriptor.AccountUuid, _localAccountUuid, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .ThenBy(layer => layer.Descriptor.CharacterName)
                .ToList();
        }

        private static bool IsSyntheticLayer(string uuid)
        {
            return string.Equals(uuid, TablePreviewUuid, StringComparison.OrdinalIgnoreCase);
        }

        private static bool HasLayerPayload(string uuid)
        {
            // The local account counts as present when its personal layer was captured, even
            // though it is not in Payloads.
            if (string.IsNullOrEmpty(uuid))
            {
                return false;
            }
            return string.Equals(uuid, _localAccountUuid, StringComparison.OrdinalIgnoreCase) && _localPersonalMapData != null
                || Payloads.ContainsKey(uuid);
        }

        private static StoredLayer GetLayerPayload(string uuid)
        {
            // For the local account the layer is built on each call from its descriptor and the
            // captured personal data, using that data's fingerprint and byte count; without a
            // descriptor it falls back to Payloads. A null id is looked up as an empty string
            // because Dictionary rejects null keys.
            if (string.Equals(uuid, _localAccountUuid, StringComparison.OrdinalIgnoreCase) && _localPersonalMapData != null)
            {
                var descriptor = DescriptorsInternal.FirstOrDefault(x => string.Equals(x.AccountUuid, uuid, StringComparison.OrdinalIgnoreCase));
                if (descriptor != null)
                {
                    var clone = descriptor.CloneWithoutPayload();
                    clone.Fingerprint = BinaryProtocol.Fingerprint(_localPersonalMapData);
                    clone.PayloadBytes = _localPersonalMapData.Length;
                    return new StoredLayer { Descriptor = clone, MapData = _localPersonalMapData };
                }
            }
            return Payloads.TryGetValue(uuid ?? "", out var layer) ? layer : null;
        }

        private static LayerDescriptor ResolveLocalAccount(string serverAccountUuid)
        {
            // An id that fails IsSafeUuid leaves the current local account id as it was and
            // returns null.
            if (!IdentityOptions.IsSafeUuid(serverAccountUuid))
            {
                return null;
            }
            _localAccountUuid = serverAccountUuid;
            return DescriptorsInternal.FirstOrDefault(layer => IsLocalLayer(layer.AccountUuid));
        }

        private static void RefreshLocalPersonalLayer()
        {
            // Captured from the baseline taken when the panel opened, not from the live map, so an
            // active preview cannot leak into it; an empty or null capture counts as no layer.
            if (string.IsNullOrEmpty(_localAccountUuid) || _explorationBeforePanel == null)
            {
                _localPersonalMapData = null;
                return;
            }

            var captured = MapBridge.CapturePersonalLayerFromState(_explorationBeforePanel);
            _localPersonalMapData = captured != null && captured.Length > 0 ? captured : null;
        }

        private static void UpsertTableLayer(byte[] tableData, long updatedUtcTicks)
        {
            // Empty or null data leaves the table layer as it was. Revision is fixed at 1, and a
            // non-positive timestamp is replaced by now.
            if (tableData == null || tableData.Length == 0)
            {
                return;
            }

            var descriptor = new LayerDescriptor
            {
                AccountUuid = TablePreviewUuid,
                CharacterName = L10n.T("shared_table"),
                ColorHex = "#B0BEC5",
                Emblem = "Compass",
                Revision = 1,
                UpdatedUtcTicks = updatedUtcTicks > 0 ? updatedUtcTicks : DateTime.UtcNow.Ticks,
                Fingerprint = BinaryProtocol.Fingerprint(tableData),
                PayloadBytes = tableData.Length
            };
            MergeDescriptor(descriptor);
            // The data is copied so later changes to the caller's array do not reach the stored
            // payload. The descriptor is merged first so that a changed fingerprint drops the old
            // payload before the new one is stored.
            Payloads[TablePreviewUuid] = new StoredLayer { Descriptor = descriptor, MapData = (byte[])tableData.Clone() };
        }

        private static void MergeDescriptor(LayerDescriptor descriptor)
        {
            // Replaces an existing descriptor for the same account, matched case-insensitively, or
            // appends a new one, always storing a payload-free clone. A changed fingerprint
            // discards the cached payload so it is fetched again; an unchanged one refreshes the
            // cached layer's descriptor.
            var index = DescriptorsInternal.FindIndex(x =>
                string.Equals(x.AccountUuid, descriptor.AccountUuid, StringComparison.OrdinalIgnoreCase));
            if (index >= 0)
            {
                if (!string.Equals(DescriptorsInternal[index].Fingerprint, descriptor.Fingerprint, StringComparison.Ordinal))
                {
                    Payloads.Remove(descriptor.AccountUuid);
                }
                else if (Payloads.TryGetValue(descriptor.AccountUuid, out var cachedLayer) && cachedLayer != null)
                {
                    cachedLayer.Descriptor = descriptor.CloneWithoutPayload();
                }
                DescriptorsInternal[index] = descriptor.CloneWithoutPayload();
            }
            else
            {
                DescriptorsInternal.Add(descriptor.CloneWithoutPayload());
            }
        }

        private static void RecordImport(LayerDescriptor descriptor)
        {
            // One record per account; a later import replaces the earlier one.
            Imports[descriptor.AccountUuid] = new ImportRecord
            {
                AccountUuid = descriptor.AccountUuid,
                Revision = descriptor.Revision,
                Fingerprint = descriptor.Fingerprint,
                ImportedUtcTicks = DateTime.UtcNow.Ticks
            };
        }

        private static string ClientDirectory()
        {
            return LocalClientStorage.ClientWorldDirectory();
        }

        private static string ImportsPath()
        {
            // Falls back to player id 0 when there is no local player or reading the id throws.
            long playerId = 0;
            try { if (Player.m_localPlayer != null) playerId = Player.m_localPlayer.GetPlayerID(); }
            catch { }
            return Path.Combine(ClientDirectory(), "imports_v4_" + playerId + ".txt");
        }

        private static string UndoPath() => Path.Combine(ClientDirectory(), "last-import-v4_" + Player.m_localPlayer.GetPlayerID() + ".undo");

        internal static void MigrateUndo(string directory, long playerId)
        {
            string legacyPath = Path.Combine(directory, "last-import-v4.undo");
            string scopedPath = Path.Combine(directory, "last-import-v4_" + playerId + ".undo");
            string backupPath = legacyPath + ".before-0.3.0.bak";
            // Copies the unscoped undo file to this player's name and to a backup name, only if
            // the unscoped file exists and neither copy does.
            if (!File.Exists(legacyPath) || File.Exists(scopedPath) || File.Exists(backupPath))
            {
                return;
            }

            string[] importFiles = Directory.GetFiles(directory, "imports_v4_*.txt");
            // The unscoped undo file is attributed to this player only when the single imports
            // file in the directory is this player's; with none, several or another player's,
            // nothing is copied.
            if (importFiles.Length != 1 ||
                Path.GetFileName(importFiles[0]) != "imports_v4_" + playerId + ".txt")
            {
                return;
            }

            // Copies rather than moves. Once the backup exists, the first check returns, so the
            // copy happens once per directory.
            File.Copy(legacyPath, scopedPath);
            File.Copy(legacyPath, backupPath);
        }
        private static string SelectionPath()
        {
            long playerId = 0;
            try { if (Player.m_localPlayer != null) playerId = Player.m_localPlayer.GetPlayerID(); }
            catch { }
            return Path.Combine(ClientDirectory(), "last-selection-v1_" + playerId + ".txt");
        }

        private static string TableSnapshotPath()
        {
            long playerId = 0;
            try { if (Player.m_localPlayer != null) playerId = Player.m_localPlayer.GetPlayerID(); }
            catch { }
            return Path.Combine(ClientDirectory(), "last-shared-table-v1_" + playerId + ".pmlx");
        }

        private static void SaveTableSnapshot(byte[] data)
        {
            try
            {
                // Only data that ExplorationLayerData.Validate accepts is written; failures are
                // logged and otherwise ignored.
                if (data == null || !ExplorationLayerData.Validate(data, out _))
                {
                    return;
                }
                Directory.CreateDirectory(ClientDirectory());
                File.WriteAllBytes(TableSnapshotPath(), data);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not save the local shared-table snapshot: " + ex.Message);
            }
        }

        private static byte[] LoadTableSnapshot()
        {
            try
            {
                // Returns null for a missing, unreadable or invalid file, logging the last two
                // cases.
                var path = TableSnapshotPath();
                if (!File.Exists(path))
                {
                    return null;
                }
                var data = File.ReadAllBytes(path);
                if (ExplorationLayerData.Validate(data, out var error))
                {
                    return data;
                }
                Plugin.Log.LogWarning("Ignored invalid local shared-table snapshot: " + error);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not load the local shared-table snapshot: " + ex.Message);
            }
            return null;
        }

        private static long TableSnapshotTimestamp()
        {
            try
            {
                // The file's write time serves as the table layer's update time; without the file,
                // or on an error, now is used.
                var path = TableSnapshotPath();
                return File.Exists(path)
                    ? File.GetLastWriteTimeUtc(path).Ticks
                    : DateTime.UtcNow.Ticks;
            }
            catch
            {
                return DateTime.UtcNow.Ticks;
            }
        }

        private static void RestoreSelection(string fallbackUuid)
        {
            // Reads the saved ids, skipping lines that fail IsSafeUuid and the
            // LegacyLocalPreviewUuid id; a read error is logged and keeps what was read so far.
            Selected.Clear();
            try
            {
                var selectionPath = SelectionPath();
                if (File.Exists(selectionPath))
                {
                    foreach (var line in File.ReadAllLines(selectionPath))
                    {
                        var uuid = (line ?? "").Trim();
                        if (!IdentityOptions.IsSafeUuid(uuid) ||
                            string.Equals(uuid, LegacyLocalPreviewUuid, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        // A saved table choice is kept only when a table payload exists for this
                        // open.
                        if (string.Equals(uuid, TablePreviewUuid, StringComparison.OrdinalIgnoreCase) &&
                            !Payloads.ContainsKey(TablePreviewUuid))
                        {
                            continue;
                        }
                        Selected.Add(uuid);
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not restore the last layer selection: " + ex.Message);
            }

            // Example: with no selection file and the fallback TablePreviewUuid, the table is
            // selected; with a file whose ids were all skipped, or that held none, nothing is.
            if (Selected.Count == 0 && !string.IsNullOrWhiteSpace(fallbackUuid) &&
                !File.Exists(SelectionPath()))
            {
                Selected.Add(fallbackUuid);
            }
        }

        private static void SaveSelection()
        {
            try
            {
                // Writes the ids sorted, one per line, as UTF-8 without a byte-order mark to a
                // .tmp file, then swaps it in; if File.Replace throws, the old file is deleted and
                // the temp file moved into place. Errors are logged, not thrown.
                Directory.CreateDirectory(ClientDirectory());
                var path = SelectionPath();
                var temppath = path + ".tmp";
                File.WriteAllLines(
                    temppath,
                    Selected.OrderBy(x => x).ToArray(),
                    new UTF8Encoding(false));
                if (File.Exists(path))
                {
                    try
                    {
                        File.Replace(temppath, path, null);
                    }
                    catch
                    {
                        File.Delete(path);
                        File.Move(temppath, path);
                    }
                }
                else
                {
                    File.Move(temppath, path);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not save the layer selection: " + ex.Message);
            }
        }

        private static void LoadImports()
        {
            // Runs once per session, since CheckSession resets _importsLoaded; it also migrates
            // and loads this player's undo file.
            if (_importsLoaded)
            {
                return;
            }
            _importsLoaded = true;

            Imports.Clear();
            var path = ImportsPath();
            if (!File.Exists(path))
            {
                return;
            }

            // Each line is uuid|revision|fingerprint|ticks. Lines that do not split into four
            // parts, or whose numbers do not parse, are skipped, and a repeated uuid keeps the
            // last line.
            foreach (var line in File.ReadAllLines(path))
            {
                var parts = line.Split('|');
                if (parts.Length != 4 ||
                    !int.TryParse(parts[1], out var revision) ||
                    !long.TryParse(parts[3], out var ticks))
                {
                    continue;
                }
                Imports[parts[0]] = new ImportRecord
                {
                    AccountUuid = parts[0],
                    Revision = revision,
                    Fingerprint = parts[2],
                    ImportedUtcTicks = ticks
                };
            }

            try
            {
                MigrateUndo(ClientDirectory(), Player.m_localPlayer.GetPlayerID());
                if (File.Exists(UndoPath()))
                {
                    var data = File.ReadAllBytes(UndoPath());
                    string stateError, layerError;
                    // An undo file is accepted if it validates either as layer data or as
                    // exploration state.
                    if (ExplorationLayerData.Validate(data, out layerError) ||
                        ExplorationLayerData.ValidateState(data, out stateError))
                    {
                        _undoExploration = data;
                    }
                    else
                    {
                        Plugin.Log.LogWarning("Ignored invalid exploration-only undo file: " + stateError);
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not load exploration-only undo file: " + ex.Message);
            }
        }

        private static void SaveImports()
        {
            Directory.CreateDirectory(ClientDirectory());
            // One line per record, sorted by account id, in the format LoadImports reads.
            var lines = Imports.Values
                .OrderBy(x => x.AccountUuid)
                .Select(x => x.AccountUuid + "|" + x.Revision + "|" + x.Fingerprint + "|" + x.ImportedUtcTicks)
                .ToArray();
            File.WriteAllLines(ImportsPath(), lines, new UTF8Encoding(false));
        }

        private static void SaveUndoFile(byte[] data)
        {
            try
            {
                // Writes to a .tmp file first; an existing undo file is replaced, with its
                // previous content kept as .bak. Failures are logged and leave the in-memory undo
                // point in place.
                Directory.CreateDirectory(ClientDirectory());
                var path = UndoPath();
                File.WriteAllBytes(path + ".tmp", data);
                if (File.Exists(path))
                {
                    File.Replace(path + ".tmp", path, path + ".bak");
                }
                else
                {
                    File.Move(path + ".tmp", path);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not save import undo point: " + ex.Message);
            }
        }

        private static void DeleteUndoFile()
        {
            try
            {
                // Errors are swallowed; the caller has already cleared the in-memory undo point.
                if (File.Exists(UndoPath())) File.Delete(UndoPath());
            }
            catch { }
        }

        /// <summary>
        /// Descriptors without map data, newest first after SetDescriptors; account ids match
        /// case-insensitively throughout.
        /// </summary>
        private static readonly List<LayerDescriptor> DescriptorsInternal = new();
        /// <summary>
        /// Downloaded map data by account id, plus the table snapshot under TablePreviewUuid; the
        /// local account's personal layer is not stored here.
        /// </summary>
        private static readonly Dictionary<string, StoredLayer> Payloads =
            new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Account ids ticked in the panel, saved by SaveSelection.
        /// </summary>
        private static readonly HashSet<string> Selected = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Last import per account, loaded once per session and written by SaveImports.
        /// </summary>
        private static readonly Dictionary<string, ImportRecord> Imports =
            new(StringComparer.OrdinalIgnoreCase);
        private static readonly List<SharedPin> LocalPinsInternal = new();
        private static readonly List<SharedPin> RemotePinsInternal = new();
        /// <summary>
        /// Pin id to the shared state the user asked for, kept until a ReceivePins reply agrees.
        /// </summary>
        private static readonly Dictionary<string, bool> PendingPinChecks = new(StringComparer.Ordinal);
        /// <summary>
        /// Pins whose icon the user changed and the server has not echoed yet.
        /// </summary>
        private static readonly HashSet<string> PendingPinIcons = new(StringComparer.Ordinal);
        private static readonly HashSet<string> SharedLocalPinIds = new(StringComparer.Ordinal);
        private static readonly HashSet<string> SelectedPinOwners =
            new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Owners seen in the previous pin batch, used to tell new owners from ones the user
        /// deselected.
        /// </summary>
        private static readonly HashSet<string> KnownPinOwners =
            new(StringComparer.OrdinalIgnoreCase);

        private static string _status = "";
        private static string _localAccountUuid = "";
        /// <summary>
        /// Exploration state captured when the panel opened or after an import or undo; the source
        /// for the personal layer.
        /// </summary>
        private static byte[] _explorationBeforePanel;
        /// <summary>
        /// Delta from the last import that changed the map, mirrored in the undo file.
        /// </summary>
        private static byte[] _undoExploration;
        private static PendingAction _pendingAction;
        private static string _statusPlayer;
        private static string _statusReason;
        private static bool _importsLoaded;
        private static bool _largeMapSeen;
        /// <summary>
        /// Real time after which Tick closes the panel if the large map never appeared.
        /// </summary>
        private static float _mapOpenDeadline;
        /// <summary>
        /// Real time of the next pin overlay sync; 0 forces one on the next Tick.
        /// </summary>
        private static float _nextPinOverlayRefresh;
        private static Dictionary<string, string> _displayColors =
            new(StringComparer.OrdinalIgnoreCase);
        private static bool _pinOwnersInitialized;
        private static byte[] _localPersonalMapData;
        private static bool _openedFromTable;
        /// <summary>
        /// Map and player instances of the current session, which CheckSession compares by
        /// reference.
        /// </summary>
        private static Minimap _sessionMap;
        private static Player _sessionPlayer;
    }

    /// <summary>
    /// The names are the config's text.
    /// </summary>
    internal enum RemotePinVisibility { All, SelectedPlayers, None }

    /// <summary>
    /// Action that QueueOrRun leaves for Tick while selected layers are still downloading.
    /// </summary>
    internal enum PendingAction { None, Preview, Apply }
}
