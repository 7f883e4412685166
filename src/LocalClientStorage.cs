/*
 * Keeps this mod's per-user client preferences in a BepInEx config file under the game's
 * persistent data folder, apart from the synchronized config. BindClientPreferences backs up an
 * older-layout file, binds every preference entry and lets other settings classes add their
 * sections to the same file. RemoveLegacySyncedPreferences reads the client-only values out of the
 * synchronized config into a static snapshot and deletes them there. MigrateLegacyClientState
 * later copies per-player files out of the old config-folder location and, only when it copied
 * from at least one of them, hands the snapshot to ApplyCapturedPreferences. That step writes the
 * snapshot only when preferences are already bound and no personal file existed when they were
 * bound.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace PlayerMapLayers
{
    internal static class LocalClientStorage
    {
        /// <summary>
        /// Holds "world|playerId" keys already handled in this process; when Add returns false,
        /// migration for that world and player is skipped.
        /// </summary>
        private static readonly HashSet<string> MigratedWorldPlayers =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Values captured from the synchronized config by RemoveLegacySyncedPreferences, kept
        /// until ApplyCapturedPreferences takes and clears them; null when nothing was captured.
        /// </summary>
        private static LegacyPreferences _legacyPreferences;
        /// <summary>
        /// Records whether client-preferences.cfg existed before binding; when true, captured
        /// legacy values are dropped so they never overwrite the player's existing personal file.
        /// </summary>
        private static bool _hadPersonalPreferences;

        /// <summary>
        /// Plain holder whose fields match the entries read out of the synchronized config, one
        /// field per migrated key.
        /// </summary>
        private sealed class LegacyPreferences
        {
            internal bool PreviewBeforeImport, UploadOnCartographyWrite, AuthorPinHalos, ExplorationTintEnabled, UseParchmentTheme;
            internal string RemotePinFilter, PreferredColor, PreferredEmblem;
            internal float SinglePlayerTintOpacity, SharedTableTintOpacity, OverlapTintOpacity, ExplorationTintSaturation, WindowScale;
        }

        internal static ConfigFile PreferencesFile { get; private set; }

        /// <summary>
        /// Uses LocalApplicationData/IronGate/Valheim when Unity reports an empty or whitespace
        /// persistent data path; either way the result ends in a PlayerMapLayers folder.
        /// </summary>
        internal static string RootDirectory
        {
            get
            {
                var baseDirectory = UnityEngine.Application.persistentDataPath;
                if (string.IsNullOrWhiteSpace(baseDirectory))
                    baseDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IronGate", "Valheim");
                return Path.Combine(baseDirectory, "PlayerMapLayers");
            }
        }

        /// <summary>
        /// Creates the root folder, notes whether a personal file already existed, backs up an
        /// existing file that has no [Navigation] section header, and then binds all entries to
        /// that path.
        /// </summary>
        internal static void BindClientPreferences()
        {
            Directory.CreateDirectory(RootDirectory);
            var path = Path.Combine(RootDirectory, "client-preferences.cfg");
            _hadPersonalPreferences = File.Exists(path);
            if (_hadPersonalPreferences)
            {
                var existing = File.ReadAllLines(path);
                // Matching is on the whole trimmed line, so an indented header still counts but a
                // header followed by any other text on the line does not.
                if (!Array.Exists(existing, line => line.Trim() == "[Navigation]"))
                    BackupBeforeUpgrade(path, "0.3.0");
            }
            BindPreferencesAt(path);
        }

        /// <summary>
        /// Writes a one-time copy named path + ".before-&lt;version&gt;.bak", e.g.
        /// client-preferences.cfg.before-0.3.0.bak. It returns early when the source is missing or
        /// the backup already exists, so the first backup is never replaced. The copy goes to a
        /// uniquely named temporary file first and is then moved, so the backup name only ever
        /// refers to a finished copy.
        /// </summary>
        internal static void BackupBeforeUpgrade(string path, string version = "0.3.0")
        {
            var backup = path + ".before-" + version + ".bak";
            if (!File.Exists(path) || File.Exists(backup)) return;
            var temporary = backup + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.Copy(path, temporary);
                // The IOException is swallowed only when the backup now exists, meaning another
                // writer created it first; any other move failure propagates after the finally
                // block runs.
                try { File.Move(temporary, backup); }
                catch (IOException) when (File.Exists(backup)) { }
            }
            finally { File.Delete(temporary); }
        }

        /// <summary>
        /// The file is opened without saving on init and with SaveOnConfigSet off, so the many Bind
        /// calls below do not each rewrite it; autosave is turned back on and one Save at the end
        /// writes all entries, including defaults for keys the file lacked.
        /// </summary>
        internal static void BindPreferencesAt(string path)
        {
            PreferencesFile = new ConfigFile(path, false) { SaveOnConfigSet = false };
            // Each description is given in English and French through L10n.Pick.
            Plugin.PreviewBeforeImport = PreferencesFile.Bind("Synchronization", "PreviewBeforeImport", true,
                L10n.Pick("Restore the player's map after reading a cartography table and require explicit confirmation before applying the received map.",
                          "Restaurer la carte après lecture de la table et demander confirmation avant d’importer les découvertes."));
            Plugin.UploadOnCartographyWrite = PreferencesFile.Bind("Synchronization", "UploadOnCartographyWrite", true,
                L10n.Pick("Upload the player's current map layer to the server after successfully recording discoveries at a cartography table.",
                          "Envoyer ton calque au serveur après avoir enregistré tes découvertes sur la table."));
            Plugin.PreferredColor = PreferencesFile.Bind("Identity", "PreferredColor", "#56B4E9",
                L10n.Pick("Preferred player color in #RRGGBB format. The server remains authoritative and returns the accepted value.",
                          "Couleur préférée au format #RRGGBB. Le serveur confirme la valeur retenue."));
            Plugin.PreferredEmblem = PreferencesFile.Bind("Identity", "PreferredEmblem", "Compass",
                L10n.Pick("Preferred built-in emblem: Compass, Raven, Wolf, Bear, Hammer, Axe, Shield, Rune, Tree, Mountain, Wave, Star, Skull, Ship or Flame.",
                          "Emblème personnel. Choisis l’un des identifiants anglais de la liste. Compass, Raven, Wolf, Bear, Hammer, Axe, Shield, Rune, Tree, Mountain, Wave, Star, Skull, Ship, Flame."));
            Plugin.RemotePinFilter = PreferencesFile.Bind("Pins", "RemotePinFilter", "All",
                L10n.Pick("Pins shared through Player Map Layers: All, SelectedPlayers or None. Valheim's native cartography-table switch remains the master on/off control.",
                          "Filtre des repères partagés : All, SelectedPlayers ou None. L’interrupteur de la table de cartographie reste prioritaire."));
            Plugin.AuthorPinHalos = PreferencesFile.Bind("Pins", "AuthorColorHalos", true,
                L10n.Pick("Draw a colored relief halo behind temporary shared pins to identify their author without recoloring the original icon.",
                          "Afficher un halo de la couleur de l’auteur derrière ses repères partagés."));
            Plugin.ExplorationTintEnabled = PreferencesFile.Bind("Exploration overlay", "Enabled", true,
                L10n.Pick("Display the selected players' accepted profile colors over an active exploration preview. This is local and never changes map data.",
                          "Colorer l’aperçu local avec les couleurs attribuées aux joueurs sélectionnés."));
            // Range-bound entries are clamped by BepInEx to their AcceptableValueRange, so a
            // stored SinglePlayerOpacity of 0.4 is read back as 0.25.
            Plugin.SinglePlayerTintOpacity = PreferencesFile.Bind("Exploration overlay", "SinglePlayerOpacity", 0.18f,
                new ConfigDescription(L10n.Pick("Opacity used where exactly one selected player explored.",
                                                "Opacité des zones explorées par un seul joueur sélectionné."),
                                      new AcceptableValueRange<float>(0.02f, 0.25f)));
            Plugin.SharedTableTintOpacity = PreferencesFile.Bind("Exploration overlay", "SharedTableOpacity", 0.03f,
                new ConfigDescription(L10n.Pick("Lower opacity used for the shared cartography-table exploration layer.",
                                                "Opacité du calque partagé de la table de cartographie."),
                                      new AcceptableValueRange<float>(0.01f, 0.15f)));
            Plugin.OverlapTintOpacity = PreferencesFile.Bind("Exploration overlay", "OverlapOpacity", 0.015f,
                new ConfigDescription(L10n.Pick("Neutral opacity used where several selected players overlap. Colors never stack.",
                                                "Opacité neutre des zones explorées en commun. Les couleurs ne se cumulent pas."),
                                      new AcceptableValueRange<float>(0f, 0.12f)));
            Plugin.ExplorationTintSaturation = PreferencesFile.Bind("Exploration overlay", "ColorSaturation", 1.8f,
                new ConfigDescription(L10n.Pick("Saturation multiplier for player exploration colors. Opacity remains controlled separately.",
                                                "Saturation des couleurs d’exploration. L’opacité se règle séparément."),
                                      new AcceptableValueRange<float>(1f, 2.5f)));
            Plugin.UseParchmentTheme = PreferencesFile.Bind("Interface", "ParchmentTheme", true,
                L10n.Pick("Use the compact Nordic parchment theme. Disable this setting to restore Valheim's classic IMGUI appearance.",
                          "Utiliser le thème parchemin nordique compact. Le désactiver rend l’apparence classique de Valheim."));
            Plugin.WindowScale = PreferencesFile.Bind("Interface", "WindowScale", 1f,
                new ConfigDescription(L10n.Pick("Scale of the cartography layer window.", "Échelle de la fenêtre des calques de carte."),
                                      new AcceptableValueRange<float>(0.75f, 1.5f)));
            // The remaining sections are bound into the same file before autosave is restored, so
            // their entries are included in the single Save below.
            NavigationSettings.Bind(PreferencesFile);
            HudPlacement.Bind(PreferencesFile);
            HudStyleSettings.Bind(PreferencesFile);
            WindowControls.Bind(PreferencesFile);
            CombatHud.Bind(PreferencesFile);
            CompassRoute.Bind(PreferencesFile);
            CraftProjects.Bind(PreferencesFile);
            PreferencesFile.SaveOnConfigSet = true;
            PreferencesFile.Save();
        }

        /// <summary>
        /// Returns without change when the config is null, its file is missing, or the file has
        /// none of the five client-only section headers. Otherwise it backs the file up, captures
        /// each value while removing its entry, and saves once. Any exception is only logged, and
        /// the finally block restores the caller's autosave setting whether or not the removal
        /// succeeded.
        /// </summary>
        internal static void RemoveLegacySyncedPreferences(ConfigFile syncedConfig)
        {
            if (syncedConfig == null || !File.Exists(syncedConfig.ConfigFilePath)) return;
            var previous = syncedConfig.SaveOnConfigSet;
            try
            {
                var lines = File.ReadAllLines(syncedConfig.ConfigFilePath);
                if (!Array.Exists(lines, line =>
                    {
                        var trimmed = line.Trim();
                        return trimmed == "[Identity]" || trimmed == "[Synchronization]"
                            || trimmed == "[Pins]" || trimmed == "[Interface]" || trimmed == "[Exploration overlay]";
                    }))
                    return;

                BackupBeforeUpgrade(syncedConfig.ConfigFilePath, "0.3.0");
                // Autosave is disabled so each Bind and Remove inside CaptureAndRemove does not
                // rewrite the file; the single Save after the snapshot writes the result.
                syncedConfig.SaveOnConfigSet = false;
                // A key absent from the file yields the default passed here, because Bind returns
                // the default for a new entry.
                _legacyPreferences = new LegacyPreferences
                {
                    PreviewBeforeImport = CaptureAndRemove(syncedConfig, "Synchronization", "PreviewBeforeImport", true),
                    UploadOnCartographyWrite = CaptureAndRemove(syncedConfig, "Synchronization", "UploadOnCartographyWrite", true),
                    RemotePinFilter = CaptureAndRemove(syncedConfig, "Pins", "RemotePinFilter", "All"),
                    AuthorPinHalos = CaptureAndRemove(syncedConfig, "Pins", "AuthorColorHalos", true),
                    ExplorationTintEnabled = CaptureAndRemove(syncedConfig, "Exploration overlay", "Enabled", true),
                    SinglePlayerTintOpacity = CaptureAndRemove(syncedConfig, "Exploration overlay", "SinglePlayerOpacity", 0.08f),
                    SharedTableTintOpacity = CaptureAndRemove(syncedConfig, "Exploration overlay", "SharedTableOpacity", 0.03f),
                    OverlapTintOpacity = CaptureAndRemove(syncedConfig, "Exploration overlay", "OverlapOpacity", 0.015f),
                    ExplorationTintSaturation = CaptureAndRemove(syncedConfig, "Exploration overlay", "ColorSaturation", 1.8f),
                    UseParchmentTheme = CaptureAndRemove(syncedConfig, "Interface", "ParchmentTheme", true),
                    WindowScale = CaptureAndRemove(syncedConfig, "Interface", "WindowScale", 1f)
                };
                _legacyPreferences.PreferredColor = CaptureAndRemove(syncedConfig, "Identity", "PreferredColor", "#56B4E9");
                _legacyPreferences.PreferredEmblem = CaptureAndRemove(syncedConfig, "Identity", "PreferredEmblem", "Compass");
                syncedConfig.Save();
            }
            catch (Exception ex) { Plugin.Log?.LogWarning("Could not remove legacy client preferences from the Gale-synchronized config: " + ex.Message); }
            finally { syncedConfig.SaveOnConfigSet = previous; }
        }

        /// <summary>
        /// Applies the identity the server accepted. Color goes through NormalizeColor with the
        /// server value, the current preference and the account id; the emblem through
        /// NormalizeEmblem. Each preference is assigned only when it differs ignoring case, so an
        /// equal value is left untouched. Returns early if the descriptor or either entry is null,
        /// i.e. before binding.
        /// </summary>
        internal static void AcceptServerIdentity(LayerDescriptor descriptor)
        {
            if (descriptor == null || Plugin.PreferredColor == null || Plugin.PreferredEmblem == null) return;
            var color = IdentityOptions.NormalizeColor(descriptor.ColorHex, Plugin.PreferredColor.Value, descriptor.AccountUuid);
            var emblem = IdentityOptions.NormalizeEmblem(descriptor.Emblem);
            if (!string.Equals(Plugin.PreferredColor.Value, color, StringComparison.OrdinalIgnoreCase))
                Plugin.PreferredColor.Value = color;
            if (!string.Equals(Plugin.PreferredEmblem.Value, emblem, StringComparison.OrdinalIgnoreCase))
                Plugin.PreferredEmblem.Value = emblem;
        }

        /// <summary>
        /// Yields RootDirectory/client/world_&lt;uid&gt;, for example
        /// .../PlayerMapLayers/client/world_12345.
        /// </summary>
        internal static string ClientWorldDirectory()
        {
            return Path.Combine(RootDirectory, "client", "world_" + LayerStore.CurrentWorldUid().ToString());
        }

        /// <summary>
        /// Copies this player's files from the older location under the BepInEx config folder into
        /// ClientWorldDirectory. Needs a nonzero world uid and player id; any error reading the
        /// local player leaves the id at 0 and stops here. Destination files that already exist are
        /// kept.
        /// </summary>
        internal static void MigrateLegacyClientState()
        {
            var world = LayerStore.CurrentWorldUid();
            var playerId = 0L;
            try { if (Player.m_localPlayer != null) playerId = Player.m_localPlayer.GetPlayerID(); }
            catch { }
            if (world == 0L || playerId == 0L) return;
            var playerKey = world + "|" + playerId;
            // The key is recorded before the legacy folder is checked, so a world and player with
            // no legacy folder is still not checked again in this process.
            if (!MigratedWorldPlayers.Add(playerKey)) return;
            var legacy = Path.Combine(Paths.ConfigPath, "PlayerMapLayers", "client", "world_" + world);
            if (!Directory.Exists(legacy)) return;
            var target = ClientWorldDirectory();
            // With playerId 42 these are imports_v4_42.txt, last-selection-v1_42.txt and
            // last-shared-table-v1_42.pmlx.
            var names = new[] { "imports_v4_" + playerId + ".txt", "last-selection-v1_" + playerId + ".txt", "last-shared-table-v1_" + playerId + ".pmlx" };
            var migrated = false;
            foreach (var name in names)
            {
                var source = Path.Combine(legacy, name);
                if (!File.Exists(source)) continue;
                migrated = true;
                CopyMissing(source, Path.Combine(target, name));
            }
            if (!migrated) return;
            // Captured preferences are applied only after at least one per-player file existed,
            // which ties their transfer to a real legacy install for this player.
            ApplyCapturedPreferences();
            // The undo file name carries no player id and does not count toward the migrated flag;
            // it is copied only when some per-player file was found.
            var undo = "last-import-v4.undo";
            var undoSource = Path.Combine(legacy, undo);
            if (File.Exists(undoSource)) CopyMissing(undoSource, Path.Combine(target, undo));
            if (Plugin.Log != null) Plugin.Log.LogInfo("Migrated this player's local Player Map Layers state outside the Gale profile.");
        }

        /// <summary>
        /// Binds the key to read its stored value, or the default when absent, then removes the
        /// definition from the config so the next Save no longer writes it. The description is what
        /// Bind attaches while the entry briefly exists.
        /// </summary>
        private static T CaptureAndRemove<T>(ConfigFile config, string section, string key, T defaultValue)
        {
            var definition = new ConfigDefinition(section, key);
            var value = config.Bind(definition, defaultValue,
                new ConfigDescription(L10n.Pick("Migrated to the per-user LocalLow settings file.",
                                                "Déplacé vers le fichier personnel dans LocalLow."))).Value;
            config.Remove(definition);
            return value;
        }

        /// <summary>
        /// Takes the snapshot and clears the field first, so it is applied at most once; later
        /// calls find null and do nothing. It writes values only when a snapshot exists, no
        /// personal file existed at bind time, and preferences are bound, then saves once.
        /// </summary>
        private static void ApplyCapturedPreferences()
        {
            var captured = _legacyPreferences;
            _legacyPreferences = null;
            if (captured != null && !_hadPersonalPreferences && PreferencesFile != null)
            {
                // AutomaticColor is turned off before the captured color is written.
                NavigationSettings.AutomaticColor.Value = false;
                Plugin.PreferredColor.Value = captured.PreferredColor;
                Plugin.PreferredEmblem.Value = captured.PreferredEmblem;
                Plugin.PreviewBeforeImport.Value = captured.PreviewBeforeImport;
                Plugin.UploadOnCartographyWrite.Value = captured.UploadOnCartographyWrite;
                // Enabled when either captured sync option was on: Preview false and Upload true
                // gives true; both false gives false.
                NavigationSettings.CartographyTable.Value = captured.PreviewBeforeImport || captured.UploadOnCartographyWrite;
                Plugin.RemotePinFilter.Value = captured.RemotePinFilter;
                Plugin.AuthorPinHalos.Value = captured.AuthorPinHalos;
                Plugin.ExplorationTintEnabled.Value = captured.ExplorationTintEnabled;
                Plugin.SinglePlayerTintOpacity.Value = captured.SinglePlayerTintOpacity;
                Plugin.SharedTableTintOpacity.Value = captured.SharedTableTintOpacity;
                Plugin.OverlapTintOpacity.Value = captured.OverlapTintOpacity;
                Plugin.ExplorationTintSaturation.Value = captured.ExplorationTintSaturation;
                Plugin.UseParchmentTheme.Value = captured.UseParchmentTheme;
                Plugin.WindowScale.Value = captured.WindowScale;
                PreferencesFile.Save();
            }
        }

        /// <summary>
        /// Creates the destination folder if needed and copies only when the destination is absent,
        /// so it never overwrites.
        /// </summary>
        private static void CopyMissing(string source, string destination)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            if (!File.Exists(destination)) File.Copy(source, destination);
        }
    }
}
