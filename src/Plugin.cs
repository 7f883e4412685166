/*
 * Entry point for both client and dedicated server. Awake decides whether this process is a client
 * and binds the shared settings. On clients only, it also binds local preferences, wires
 * setting-change handlers and adds the UI components. On every process it configures networking
 * and applies each Harmony patch class on its own. Update ticks networking and client state each
 * frame and runs the disable cleanup once when Enabled turns off. OnDestroy undoes the same setup
 * in reverse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PlayerMapLayers {
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    // Optional compatibility dependencies: they define deterministic initialization
    // order without making any adjacent mod mandatory. Each subsystem additionally
    // detects its optional peers individually before use.
    [BepInDependency("zephyrfit.simpleaccesscontrol", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("chazman.RunicCrafting", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("TastyChickenLegs.RecyclePlus", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(RelatedMenuThemes.Vikings, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(RelatedMenuThemes.Containers, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(HammerMenuTheme.ValhAllCraft, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Azumatt.FirstPersonMode", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin {
        public const string PluginGuid = "ellavex.playermaplayers", PluginName = "Player Map Layers", PluginVersion = "0.3.32";

        /// <summary>
        /// Assigned in Awake; Debug checks it for null, so early calls before Awake are silently
        /// dropped.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;
        internal static Plugin Instance;
        internal static ConfigEntry<bool> Enabled, PreviewBeforeImport, UploadOnCartographyWrite, AllowIdentityChanges, EnableGroupSharing, UseParchmentTheme, DetailedLogging;
        internal static ConfigEntry<int> MaximumLayerSizeKb;
        internal static ConfigEntry<string> PreferredColor, PreferredEmblem, RemotePinFilter;
        internal static ConfigEntry<bool> AuthorPinHalos, ExplorationTintEnabled;
        internal static ConfigEntry<float> SinglePlayerTintOpacity, SharedTableTintOpacity, OverlapTintOpacity;
        internal static ConfigEntry<float> ExplorationTintSaturation, WindowScale;
        /// <summary>
        /// Before Awake binds Enabled the entry is null, and the plugin counts as enabled rather
        /// than disabled.
        /// </summary>
        internal static bool IsEnabled => Enabled == null || Enabled.Value;
        /// <summary>
        /// Returns bytes, with a floor of 512 KB even if the entry holds less, and 4096 KB when it
        /// is unbound: the default gives 4096 * 1024 = 4,194,304 bytes.
        /// </summary>
        internal static int MaxLayerBytes => Math.Max(512, MaximumLayerSizeKb?.Value ?? 4096) * 1024;

        bool _client;
        bool _wasEnabled;
        Harmony _harmony;

        void Awake() {
            Instance = this;
            Log = Logger;
            // A process counts as a client unless Unity runs headless or its process name contains
            // valheim_server, compared case-insensitively.
            _client = !Application.isBatchMode && Paths.ProcessName.IndexOf("valheim_server", StringComparison.OrdinalIgnoreCase) < 0;
            if (_client) L10n.Attach();

            // Keep server-authoritative policy out of purely cosmetic client preferences.
            LocalClientStorage.RemoveLegacySyncedPreferences(Config);

            // The General, Server and Debug entries are bound on every process, so a dedicated
            // server reads them from its own config file.
            Enabled = Config.Bind("General", "Enabled", true, L10n.Pick("Enable Player Map Layers.", "Activer Player Map Layers."));

            AllowIdentityChanges = Config.Bind("Server", "AllowIdentityChanges", true, L10n.Pick("Allow players to choose their own color and emblem. The server remains authoritative and records the accepted values.", "Autoriser le choix de la couleur et de l’emblème. Le serveur valide et enregistre ce choix."));
            EnableGroupSharing = Config.Bind("Server", "EnableGroupSharing", false, L10n.Pick("Enable the optional group-sharing provider. When disabled, every group-related control stays hidden.", "Activer le partage de groupe et afficher ses commandes."));
            MaximumLayerSizeKb = Config.Bind("Server", "MaximumLayerSizeKb", 4096, new ConfigDescription(L10n.Pick("Reject larger uploaded or downloaded layers.", "Taille maximale des calques envoyés ou reçus."), new AcceptableValueRange<int>(512, 16384)));
            DetailedLogging = Config.Bind("Debug", "DetailedLogging", false, L10n.Pick("Write detailed network, storage and compatibility messages to BepInEx/LogOutput.log.", "Consigner les détails du réseau, du stockage et de la compatibilité dans BepInEx/LogOutput.log."));

            // Client-only bindings and handlers; a server never creates UI preferences or reacts
            // to their changes.
            if (_client) {
                LocalClientStorage.BindClientPreferences();
                RunicStorage.Bind();
                RecycleAppearance.Bind();
                NavigationSettings.Landmarks.SettingChanged += (_, _) => Landmarks.RefreshAppearance();
                NavigationSettings.Layers.SettingChanged += (_, _) => ClientState.FeaturesChanged();
                NavigationSettings.CartographyTable.SettingChanged += (_, _) => ClientState.CartographySettingChanged();
                NavigationSettings.Sharing.SettingChanged += (_, _) => ClientState.FeaturesChanged();
                // Toggling Enabled refreshes landmarks, features and the pause menu at once;
                // Update separately detects the enabled-to-disabled transition to close client
                // state.
                Enabled.SettingChanged += (_, _) => { Landmarks.RefreshAppearance(); ClientState.FeaturesChanged(); HudPauseMenu.RefreshEnabled(); };
            }
            NetworkHub.Configure();

            // The Harmony id is the plugin GUID, so UnpatchSelf in OnDestroy removes both the
            // attribute patches and the manual patches made in RelatedMenuThemes.Bind.
            _harmony = new Harmony(PluginGuid);
            if (_client) RelatedMenuThemes.Bind(_harmony);
            PatchIndependently();
            // The check prevents a second set of UI components if one is already attached to this
            // object.
            if (_client && GetComponent<PlayerMapLayersUi>() == null) {
                gameObject.AddComponent<PlayerMapLayersUi>();
                gameObject.AddComponent<NavigationHud>();
                gameObject.AddComponent<HudLayoutEditor>();
                gameObject.AddComponent<HudStyleController>();
                gameObject.AddComponent<CharacterWindow>();
                gameObject.AddComponent<CraftingWindow>();
                gameObject.AddComponent<DangerPingHud>();
            }
            Log.LogInfo($"{PluginName} {PluginVersion} loaded.");
        }

        void Start() {
            if (_client) L10n.Refresh();
            Compatibility.Detect();
        }

        /// <summary>
        /// Compass, session and menu-theme ticks run even while disabled; only networking and
        /// ClientState.Tick stop.
        /// </summary>
        void Update() {
            if (_client) NativeMenuTheme.Tick();
            if (_client) ClientState.CheckSession();
            if (_client) CompassRoute.Tick();
            if (IsEnabled) { NetworkHub.Tick(); if (_client) ClientState.Tick(); }
            else if (_wasEnabled && _client) ClientState.CloseAndRestore();
            _wasEnabled = IsEnabled;
        }

        void OnDestroy() {
            if (_client) { HudPauseMenu.Remove(); NativeMenuTheme.Stop(); WindowControls.Dispose(); }
            if (_client) L10n.Detach();
            // Each teardown step is wrapped separately, so one throwing does not skip unpatching
            // and the network reset below.
            try { ClientState.CloseAndRestore(); } catch { }
            try { PinBridge.ClearRemoteOverlay(); } catch { }
            try { ExplorationTintOverlay.Clear(); } catch { }
            try { WindowAppearance.Dispose(); ParchmentSkin.Dispose(); } catch { }
            if (_harmony != null) _harmony.UnpatchSelf();
            NetworkHub.Reset();
            if (_client) NavigationArt.Dispose();
        }

        /// <summary>
        /// Patches each [HarmonyPatch] class separately, so a class whose target method is absent
        /// is logged and skipped while the others still apply.
        /// </summary>
        void PatchIndependently() {
            var applied = 0;
            var skipped = 0;
            Type[] types;
            try { types = Assembly.GetExecutingAssembly().GetTypes(); }
            catch (ReflectionTypeLoadException exception) { types = exception.Types.Where(x => x != null).ToArray(); }
            foreach (var type in types) {
                // Attributes are searched with inherit set to true, so a class whose base type
                // carries HarmonyPatch is processed too.
                if (type.GetCustomAttributes(typeof(HarmonyPatch), true).Length == 0) continue;
                try { _harmony.CreateClassProcessor(type).Patch(); applied++; }
                catch (Exception exception) { skipped++; Log.LogError($"Harmony patch group skipped ({type.Name}): {exception}"); }
            }
            Log.LogInfo($"Harmony patch groups: {applied} applied, {skipped} skipped.");
        }

        /// <summary>
        /// Writes only when DetailedLogging is bound and on, prefixed with [Debug] to mark it apart
        /// from normal info lines.
        /// </summary>
        internal static void Debug(string message) {
            if (DetailedLogging != null && DetailedLogging.Value && Log != null) Log.LogInfo($"[Debug] {message}");
        }
    }
}
