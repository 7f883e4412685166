/*
 * Tests plugin startup and shutdown, the Enabled switch, UI language choice, and the upgrade of
 * client preference files. Each test opens a Game harness on a folder, drives it with scripted
 * commands ("key", "frame", "config", "language", "explore", "table") and reads back its log, the
 * shown UI text and its files. Disposing the Game ends the session, so several tests reopen a Game
 * on the same folder to see what lasts between runs. Each test ends by checking that Engine.Errors
 * is empty, so any error logged along the way fails it.
 */
using System.IO;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HarmonyLib;
using StandIn;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace PlayerMapLayers.Tests {
    public class StartTests {
        /// <summary>
        /// Resolves the client preferences file inside the given game's folder, the file that the
        /// dedicated-server test expects never to be created.
        /// </summary>
        static string Preferences(Game game) => Game.Preferences(game.Folder);

        /// <summary>
        /// Returns null when the section or key is not registered, so a caller that reads .Value on
        /// a missing entry fails with an exception instead of writing to nothing.
        /// </summary>
        static ConfigEntry<string> Preference(string section, string key) =>
            LocalClientStorage.PreferencesFile.TryGetEntry<string>(section, key, out var entry) ? entry : null;

        [Fact]
        public void ChainloaderStartsThePluginWhichPatchesAddsItsPartsAndUndoesThemOnDestroy() {
            GameObject host;
            using (var game = new Game()) {
                // The count must start with a nonzero digit, so at least one patch group has to
                // apply and none may be skipped.
                Assert.Matches(new Regex(@"Harmony patch groups: [1-9]\d* applied, 0 skipped\."), game.Log);
                Assert.Contains("Player Map Layers 0.3.32 loaded.", game.Log);
                var config = game.ConfigFile("ellavex.playermaplayers.cfg");
                // These are the defaults of the synced config, which a fresh folder must contain
                // once the plugin has loaded.
                foreach (var line in new[] { "[General]", "Enabled = true", "[Server]", "AllowIdentityChanges = true", "EnableGroupSharing = false",
                                             "MaximumLayerSizeKb = 4096", "[Debug]", "DetailedLogging = false" })
                    Assert.Contains(line, config);
                Assert.True(File.Exists(Preferences(game)));
                // Kept as a reference so the same object can be tested after it is destroyed.
                host = Plugin.Instance.gameObject;
                Assert.NotNull(host.GetComponent<PlayerMapLayersUi>());
                Assert.NotNull(host.GetComponent<NavigationHud>());
                Assert.NotNull(host.GetComponent<HudLayoutEditor>());
                Assert.NotNull(host.GetComponent<HudStyleController>());
                Assert.NotNull(host.GetComponent<CharacterWindow>());
                Assert.NotNull(host.GetComponent<CraftingWindow>());
                Assert.NotNull(host.GetComponent<DangerPingHud>());
                Assert.True(Harmony.HasAnyPatches(Plugin.PluginGuid));
                // Update ticks: in the start's frame the hub asked the (local) server for its layer index,
                // and in each later frame the menus follow the theme.
                Assert.Contains("Received the server layer index", game.Log);
                // The theme is set before the pause menu opens, so the Fjord sprites ("PML Fjord "
                // plus the original name) are already on the continue button when it is checked.
                NavigationSettings.MenuTheme.Value = PanelTheme.Fjord;
                game.Run("key Escape");
                Assert.Contains("Arrange the HUD", game.Show());
                var menu = Menu.instance.m_continueButton.GetComponent<Image>();
                Assert.StartsWith("PML Fjord ", menu.sprite.name);
                // Object.Destroy is deferred to the end of the frame, so frames are run before
                // checking that patches, theme and the menu entry were removed.
                Object.Destroy(host);
                game.Run("frame 2");
                // A destroyed Unity object converts to false even though the C# reference is not
                // null, so this checks destruction, not nullness.
                Assert.False(host);
                Assert.False(Harmony.HasAnyPatches(Plugin.PluginGuid));
                Assert.DoesNotContain("PML", menu.sprite.name);
                Assert.DoesNotContain("Arrange the HUD", game.Show());
                Assert.Empty(Engine.Errors);
            }
            // Checked again after disposal so errors raised while the session shuts down are also
            // caught.
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void DedicatedServerStartsTheServerHalfOnly() {
            // A server port makes this a dedicated server: the server half registers its RPCs
            // while no UI components or preferences file appear, yet the synced config is still
            // written.
            using var game = new Game(new SessionOptions { ServerPort = 27100 });
            Assert.Matches(new Regex(@"Harmony patch groups: [1-9]\d* applied, 0 skipped\."), game.Log);
            Assert.Contains("network RPCs registered", game.Log);
            Assert.Null(Plugin.Instance.GetComponent<PlayerMapLayersUi>());
            Assert.Null(Plugin.Instance.GetComponent<NavigationHud>());
            Assert.False(File.Exists(Preferences(game)));
            Assert.Contains("MaximumLayerSizeKb = 4096", game.ConfigFile("ellavex.playermaplayers.cfg"));
            // Sixty frames exercise the server's update loop, which must log no errors.
            game.Run("frame 60");
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void TurningEnabledOffRestoresTheGameAndTurningItOnBringsThePluginBack() {
            using var game = new Game();
            NavigationSettings.MenuTheme.Value = PanelTheme.Fjord;
            var hotbar = (RectTransform)Hud.instance.m_rootObject.transform.Find("HotKeyBar");
            // The hotbar's starting position, captured before the layout preference
            // "hotbar=0.5,0.5" moves it.
            var home = hotbar.anchoredPosition;
            Preference("HUD layout", "Positions").Value = "hotbar=0.5,0.5";
            var menu = hotbar.GetComponent<Image>();
            // The original sprite name; the themed name is "PML Fjord " followed by it, so turning
            // the plugin off must restore this exact string.
            var art = menu.sprite.name;
            var fog = Minimap.instance.m_mapImageLarge.material;
            // Exploring two areas with a table write and then a table read between them leaves a
            // temporary preview on the large map, which replaces the map's fog texture.
            game.Run("explore 0 0 100", "table write", "explore 800 800 100", "table read", "frame 5");
            Assert.Contains("Temporary preview active", game.Show());
            Assert.Equal("PML_LargeMapPreview", fog.GetTexture("_FogTex").name);
            Assert.NotEqual(home, hotbar.anchoredPosition);
            Assert.Equal("PML Fjord " + art, menu.sprite.name);

            // Turning Enabled off must undo every change: the preview texture, the hotbar
            // position, the sprite, the open window and the pause-menu entry.
            game.Run("config [General] Enabled = false", "frame 3");
            var shown = game.Show();
            Assert.DoesNotContain("Player Map Layers", shown);
            Assert.DoesNotContain("PML Map pins", shown);
            Assert.False(ClientState.IsOpen);
            Assert.NotEqual("PML_LargeMapPreview", fog.GetTexture("_FogTex").name);
            Assert.Equal(home, hotbar.anchoredPosition);
            Assert.Equal(art, menu.sprite.name);
            game.Run("key M", "key Escape");
            Assert.Contains("Menu/Logout", game.Show());
            Assert.DoesNotContain("Arrange the HUD", game.Show());

            // Turning it back on brings the theme and layout back from the settings, which stayed
            // set while the plugin was off.
            game.Run("config [General] Enabled = true", "frame 3");
            Assert.Contains("PML HUD layout/Text \"Arrange the HUD\"", game.Show());
            Assert.Equal("PML Fjord " + art, menu.sprite.name);
            Assert.NotEqual(home, hotbar.anchoredPosition);
            game.Run("key Escape", "key M");
            Assert.Contains("Button \"Navigation\"", game.Show());
            Assert.Contains("PML Map pins", game.Show());
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void LanguageFollowsTheGameWithFrenchBuiltInAndTheCatalogForOthers() {
            var folder = Game.NewFolder();
            Directory.CreateDirectory(Path.Combine(folder, "persistent"));
            // Writing the language into PlatformPrefs.txt before start means French is active from
            // startup, so even the config descriptions come out translated.
            File.WriteAllText(Path.Combine(folder, "persistent", "PlatformPrefs.txt"), "language=French\n");
            using var game = new Game(null, folder);
            Assert.Contains("Activer Player Map Layers.", game.ConfigFile("ellavex.playermaplayers.cfg"));
            Assert.Contains("Organiser le HUD", game.Run("key Escape", "show"));
            game.Run("key Escape", "key M");
            Assert.Contains("Heading \"Repères\"", game.Show());
            game.Run("key M");
            (string Language, string Metre, char Glyph)[] cases = {
                ("Spanish", "4 m", ' '), ("Russian", "4 м", ' '), ("Chinese", "4 米", '矿'), ("zh-TW", "4 公尺", '礦'), ("English", "4 m", ' ') };
            // Each case gives the metre label expected in that language and a glyph the text font
            // must have; a space means no extra font should be loaded.
            foreach (var (language, metre, glyph) in cases) {
                game.Run("language " + language, "frame 2");
                Assert.Contains($"Label \"{metre}\"", game.Show());
                // No catalog row for the pause-menu entry: English.
                Assert.Contains("Arrange the HUD", game.Run("key Escape", "show"));
                game.Run("key Escape");
                // Languages with Latin or Cyrillic script use the game's own font, so
                // L10n.TextFont stays null.
                if (glyph == ' ') Assert.Null(L10n.TextFont);
                else Assert.True(L10n.TextFont.HasCharacter(glyph));
            }
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void LanguageNamesResolveAndMissingTranslationsFallBackToEnglish() {
            (string Name, UiLanguage Language)[] names = {
                (null, UiLanguage.English), ("--", UiLanguage.English), ("Klingon", UiLanguage.English), ("Français", UiLanguage.French),
                ("es-ES", UiLanguage.Spanish), ("Deutsch", UiLanguage.German), ("Русский", UiLanguage.Russian), ("zh", UiLanguage.Chinese),
                ("Chinese (Simplified)", UiLanguage.Chinese), ("zh-Hant-TW", UiLanguage.TraditionalChinese),
                ("Traditional Chinese", UiLanguage.TraditionalChinese), ("zh_HK", UiLanguage.TraditionalChinese), ("简体中文", UiLanguage.Chinese) };
            // Null, "--" and unknown names fall back to English; native names, culture codes with
            // "-" or "_", and script or region tags (Hant, TW, HK) pick the matching language.
            foreach (var (name, language) in names) Assert.Equal(language, L10n.Resolve(name));
            // German has no built-in text here and the French text is empty in the second call, so
            // both fall back to the English argument.
            Assert.Equal("Close", L10n.Translate(UiLanguage.German, "close", "Close", "Fermer"));
            Assert.Equal("Close", L10n.Translate(UiLanguage.French, "close", "Close", ""));
            // The French argument is returned for French whatever the key.
            Assert.Equal("Fermer", L10n.Translate(UiLanguage.French, "metre_unit", "Close", "Fermer"));
        }

        [Fact]
        public void ClientPreferencesAreCreatedWithDefaultsKeptBetweenRunsAndBackedUpBeforeAnUpgrade() {
            string folder, path;
            using (var game = new Game()) {
                folder = game.Folder;
                path = Preferences(game);
                var text = File.ReadAllText(path);
                // A first run writes these defaults into a new preferences file.
                foreach (var line in new[] { "[Navigation]", "Compass = true", "PreferredColor = #56B4E9", "AutomaticColor = true", "WindowTheme = Original" })
                    Assert.Contains(line, text);
            }
            // A hand edit must survive the next run and is read back as the setting's value.
            File.WriteAllText(path, File.ReadAllText(path).Replace("Compass = true", "Compass = false"));
            using (var game = new Game(null, folder)) {
                Assert.False(NavigationSettings.Compass.Value);
                Assert.DoesNotContain("Label \"N\"", game.Run("frame 2", "show"));
                Assert.Contains("Compass = false", File.ReadAllText(path));
                // A file that needs no upgrade gets no backup.
                Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(path), "*.bak"));
            }
            var old = "[Identity]\nPreferredColor = #112233\n\n[Old]\nHudScale = 1.2\n";
            // An old layout with HudScale under [Navigation] is upgraded: HudScale becomes
            // CompassScale 1.2, the [Identity] color moves to Plugin.PreferredColor, and missing
            // keys such as MinimapRouteLine are added.
            File.WriteAllText(path, old.Replace("[Old]", "[Navigation]"));
            using (var game = new Game(null, folder)) {
                // The exact text from before the run is kept in a .before-0.3.3.bak and a
                // .before-0.3.32.bak is written too, but a file with a [Navigation] section gets
                // no .before-0.3.0.bak.
                Assert.Equal(old.Replace("[Old]", "[Navigation]"), File.ReadAllText(path + ".before-0.3.3.bak"));
                Assert.True(File.Exists(path + ".before-0.3.32.bak"));
                Assert.False(File.Exists(path + ".before-0.3.0.bak"));
                Assert.Equal(1.2f, NavigationSettings.CompassScale.Value);
                Assert.False(NavigationSettings.AutomaticColor.Value);
                Assert.Equal("#112233", Plugin.PreferredColor.Value);
                Assert.Contains("MinimapRouteLine = false", File.ReadAllText(path));
            }
            // Without [Navigation] the file counts as older still, so a .before-0.3.0.bak is made
            // from the exact text.
            File.WriteAllText(path, old);
            using (var game = new Game(null, folder)) {
                Assert.Equal(old, File.ReadAllText(path + ".before-0.3.0.bak"));
                // The backups of the run before are never overwritten.
                Assert.Equal(old.Replace("[Old]", "[Navigation]"), File.ReadAllText(path + ".before-0.3.32.bak"));
            }
            Assert.Empty(Engine.Errors);
        }

        static string Legacy(string folder, string file) {
            // Builds a path under BepInEx/config and creates its directory so the caller can write
            // there at once.
            var path = Path.Combine(folder, "BepInEx", "config", file);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            return path;
        }

        /// <summary>
        /// An old synced config that still holds personal sections ([Identity], [Pins],
        /// [Synchronization]) next to [General].
        /// </summary>
        const string SyncedLegacy = "[General]\nEnabled = true\n\n[Identity]\nPreferredColor = #FF0000\nPreferredEmblem = Wolf\n\n" +
            "[Pins]\nRemotePinFilter = None\n\n[Synchronization]\nPreviewBeforeImport = false\nUploadOnCartographyWrite = false\n";

        [Fact]
        public void LegacySyncedPreferencesAndPerWorldFilesAreMigratedOnce() {
            var folder = Game.NewFolder();
            var synced = Legacy(folder, "ellavex.playermaplayers.cfg");
            File.WriteAllText(synced, SyncedLegacy);
            var options = new SessionOptions { World = "Migrated" };
            using (var game = new Game(options, folder)) {
                // The old file is backed up before its personal sections are taken out; [General]
                // stays in the synced file.
                Assert.Equal(SyncedLegacy, File.ReadAllText(synced + ".before-0.3.0.bak"));
                Assert.DoesNotContain("[Identity]", File.ReadAllText(synced));
                Assert.DoesNotContain("RemotePinFilter", File.ReadAllText(synced));
                Assert.Contains("Enabled = true", File.ReadAllText(synced));
                var player = Player.m_localPlayer.GetPlayerID();
                var world = "PlayerMapLayers/client/world_" + ZNet.instance.GetWorldUID() + "/";
                // Three legacy per-world files: this player's selection, the world-wide undo file
                // and the selection of player 1, another player.
                File.WriteAllText(Legacy(folder, world + "last-selection-v1_" + player + ".txt"), "");
                File.WriteAllText(Legacy(folder, world + "last-import-v4.undo"), "undo");
                File.WriteAllText(Legacy(folder, world + "last-selection-v1_1.txt"), "");
                // Opening the map starts the per-world migration, which moves this player's file
                // and the undo file but leaves the other player's behind.
                game.Run("key M", "frame 2");
                var target = LocalClientStorage.ClientWorldDirectory();
                Assert.True(File.Exists(Path.Combine(target, "last-selection-v1_" + player + ".txt")));
                Assert.Equal("undo", File.ReadAllText(Path.Combine(target, "last-import-v4.undo")));
                Assert.False(File.Exists(Path.Combine(target, "last-selection-v1_1.txt")));
                // The personal values from the legacy file now live in the client preferences
                // file.
                Assert.Equal(("#FF0000", "Wolf", "None"), (Plugin.PreferredColor.Value, Plugin.PreferredEmblem.Value, Plugin.RemotePinFilter.Value));
                Assert.False(NavigationSettings.AutomaticColor.Value);
                Assert.False(NavigationSettings.CartographyTable.Value);
                Assert.Contains("RemotePinFilter = None", File.ReadAllText(Preferences(game)));
                // Changed so the next run shows whether legacy values re-synced into the shared
                // file overwrite it.
                Plugin.RemotePinFilter.Value = "All";
            }
            // Legacy values synced back into that file never overwrite the personal one, though this player's files still move.
            File.WriteAllText(synced, SyncedLegacy);
            // A different world, so its own legacy folder is tried afresh.
            using (var game = new Game(new SessionOptions { World = "Kept" }, folder)) {
                var mine = "imports_v4_" + Player.m_localPlayer.GetPlayerID() + ".txt";
                File.WriteAllText(Legacy(folder, "PlayerMapLayers/client/world_" + ZNet.instance.GetWorldUID() + "/" + mine), "");
                game.Run("key M", "frame 2");
                Assert.True(File.Exists(Path.Combine(LocalClientStorage.ClientWorldDirectory(), mine)));
                Assert.Equal("All", Plugin.RemotePinFilter.Value);
            }
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void AWorldsLegacyFilesWaitForThisPlayersOwnAndTheWorldIsTriedOncePerSession() {
            using var game = new Game(new SessionOptions { World = "Untried" });
            var mine = "imports_v4_" + Player.m_localPlayer.GetPlayerID() + ".txt";
            var world = "PlayerMapLayers/client/world_" + ZNet.instance.GetWorldUID() + "/";
            var target = LocalClientStorage.ClientWorldDirectory();
            // Only the world-wide undo file and another player's file: nothing is migrated, and the
            // world is not tried again this session once this player's file appears.
            File.WriteAllText(Legacy(game.Folder, world + "last-import-v4.undo"), "undo");
            // Only the world-wide undo file and another player's file are present, which is not
            // enough to migrate anything.
            File.WriteAllText(Legacy(game.Folder, world + "imports_v4_1.txt"), "");
            game.Run("key M", "frame 2");
            Assert.False(File.Exists(Path.Combine(target, "last-import-v4.undo")));
            // This player's file shows up after the world was already tried this session.
            File.WriteAllText(Legacy(game.Folder, world + mine), "");
            // Reopening the map does not try the world again, so nothing moves and no migration
            // message is logged.
            game.Run("key M", "key M", "frame 2");
            Assert.False(File.Exists(Path.Combine(target, mine)));
            Assert.DoesNotContain("Migrated this player's", game.Log);
        }
    }
}
