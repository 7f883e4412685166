/*
 * Drives the plug-in inside scripted game sessions to check how the chosen palette themes its
 * IMGUI windows, the game's own uGUI menus, the hammer build menu and the optional mods' panels.
 * Each test sets config entries such as NavigationSettings.MenuTheme, HudThemeSet.Interface or
 * Plugin.Enabled, then advances frames with game.Run so the plug-in can react. It then reads the
 * resulting skins, sprites and colours through scene paths, or through reflection on private
 * statics. Switching back to the Original theme or disabling the plug-in must put back exactly
 * what the theme changed, and tests end by expecting no logged engine errors.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace PlayerMapLayers.Tests {
    public class MenuThemeTests {
        /// <summary>
        /// Public, non-public, static and instance together, so Get reaches private static caches
        /// as well as private instance fields.
        /// </summary>
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
        /// <summary>
        /// The palette id as an int, the key type that the skin cache and the WindowAppearance
        /// colour helpers take.
        /// </summary>
        const int Pine = (int)PanelTheme.Pine;

        /// <summary>
        /// Reads a field by name through reflection: when owner is a Type it reads a static field
        /// and passes null as the instance, otherwise it reads an instance field of owner's runtime
        /// type; a misspelled name makes GetField return null and the call throws.
        /// </summary>
        static object Get(object owner, string name) =>
            (owner as Type ?? owner.GetType()).GetField(name, Any).GetValue(owner is Type ? null : owner);

        /// <summary>The themed skin the plug-in built and cached for a palette id (200: the game's art).</summary>
        static GUISkin Cached(int id) =>
            ((Dictionary<int, GUISkin>)Get(typeof(WindowAppearance), "Skins")).TryGetValue(id, out var skin) ? skin : null;

        /// <summary>
        /// The parchment skin held in ParchmentSkin's private static _skin; the tests read null as
        /// "not built".
        /// </summary>
        static GUISkin Parchment => (GUISkin)Get(typeof(ParchmentSkin), "_skin");

        /// <summary>
        /// Looks up a transform below the game's UI root by slash-separated path; Transform.Find
        /// returns null for a missing path, which several tests assert on directly.
        /// </summary>
        static Transform Ui(string path) => GameUi.Root.Find(path);

        /// <summary>
        /// Used only for paths expected to exist, since it calls GetComponent on the found
        /// transform.
        /// </summary>
        static Image Img(string path) => Ui(path).GetComponent<Image>();

        /// <summary>
        /// Keeps a colour's red, green and blue and replaces its alpha, e.g. Rgb(Body(Pine), 0.97f)
        /// is the Pine body colour at 97% opacity.
        /// </summary>
        static Color Rgb(Color color, float alpha = 1f) => new Color(color.r, color.g, color.b, alpha);

        /// <summary>A game whose plug-in folder also holds the stand-ins of the optional mods.</summary>
        static Game WithMods() {
            // A fresh game folder for this session only.
            var folder = Game.NewFolder();
            // The BepInEx plugins folder is created first so the copy below has somewhere to land.
            var plugins = Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "plugins")).FullName;
            // Copies the assembly that defines BepInEx.BaseUnityPlugin into the plug-in folder,
            // which is what makes the compatibility checks report the optional mods as installed
            // in the tests that start with WithMods.
            File.Copy(typeof(BepInEx.BaseUnityPlugin).Assembly.Location, Path.Combine(plugins, "Stubs.dll"));
            // Null options give the default session, opened on the prepared folder.
            return new Game(null, folder);
        }

        /// <summary>
        /// Walks one session through the parchment skin, the game-art skin, a palette skin, the
        /// gauge-matched skin and a localized skin, then checks that disposing the game destroys
        /// the cached skins.
        /// </summary>
        [Fact]
        public void PluginWindowsTakeParchmentTheGamesArtOrThePaletteSkin() {
            GUISkin pine;
            using (var game = new Game()) {
                // Opens the map and its Navigation panel, then runs two frames so the window is
                // drawn and its skin built.
                game.Run("key M", "click Navigation", "frame 2");
                Assert.Equal("PML_Window", Parchment.window.normal.background.name);
                Assert.Equal(WindowAppearance.Foreground(1), Parchment.button.normal.textColor);

                // Closes the map and opens the HUD layout editor, whose window uses the skin
                // cached under id 200.
                game.Run("key M", "key Escape", "press PML HUD layout", "frame 2");
                Assert.True(HudLayoutEditor.Active);
                var art = Cached(200).window.normal.background;
                Assert.Equal("PML vanilla crafting_panel_bkg", art.name);
                // The centre pixel of the copied art carries the plug-in's tint with alpha 240.
                Assert.Equal(new Color32(90, 70, 50, 240), (Color32)art.GetPixel(16, 16));

                // Choosing Pine in the themes window builds and caches a skin under Pine's id.
                game.Run("click HUD themes", "click Windows", "click Pine", "frame");
                pine = Cached(Pine);
                Assert.Equal("PlayerMapLayers_Pine", pine.name);
                Assert.Equal(WindowAppearance.Ink(Pine), (Color32)pine.window.normal.textColor);
                // The corner pixel is the body colour while pixel (2, 24) is ink, so the
                // background texture carries both palette colours.
                Assert.Equal(WindowAppearance.Body(Pine), (Color32)pine.window.normal.background.GetPixel(0, 0));
                Assert.Equal(WindowAppearance.Ink(Pine), (Color32)pine.window.normal.background.GetPixel(2, 24));
                // Button hover and slider thumb share one active texture named after the palette.
                Assert.Equal("PML_Active_Pine", pine.button.hover.background.name);
                Assert.Equal("PML_Active_Pine", pine.horizontalSliderThumb.normal.background.name);

                // Matching the gauges caches the skin under 100 plus the current HUD theme index,
                // so index 3 would give id 103, named after that theme's key.
                game.Run("click Match gauges", "frame");
                Assert.Equal("PlayerMapLayers_" + HudThemeSet.Current.Key, Cached(100 + HudThemeSet.CurrentIndex).name);

                // Switching to Chinese makes exactly one entry in LocalSkins: a skin whose label
                // font is L10n.TextFont and whose window background is the very texture of the
                // cached skin, not a copy.
                game.Run("language Chinese", "frame 2");
                var local = ((IDictionary)Get(typeof(WindowAppearance), "LocalSkins")).Values.Cast<GUISkin>().Single();
                Assert.Same(L10n.TextFont, local.label.font);
                Assert.Same(Cached(100 + HudThemeSet.CurrentIndex).window.normal.background, local.window.normal.background);
                Assert.Empty(Engine.Errors);
            }
            // Unity's bool conversion is false for a destroyed object, so disposing the game must
            // destroy the Pine skin it cached.
            Assert.False(pine);
        }

        [Fact]
        public void ParchmentOptionThemeOneAndTheVanillaLookChooseTheSkin() {
            using var game = new Game();
            // With the parchment option off, the Navigation window never builds the parchment
            // skin, yet the game-art skin under id 200 is still cached.
            Plugin.UseParchmentTheme.Value = false;
            game.Run("key M", "click Navigation", "frame 2");
            Assert.Null(Parchment);
            Assert.NotNull(Cached(200));

            // Choosing the Parchment palette builds the parchment skin even while the option stays
            // off.
            NavigationSettings.MenuTheme.Value = PanelTheme.Parchment;
            game.Run("frame 2");
            Assert.NotNull(Parchment);

            // The Vanilla interface look keeps the Forge skin from being built; returning to
            // Personal builds it within two frames.
            NavigationSettings.MenuTheme.Value = PanelTheme.Forge;
            HudThemeSet.Interface.Value = InterfaceLook.Vanilla;
            game.Run("frame 2");
            Assert.Null(Cached((int)PanelTheme.Forge));
            HudThemeSet.Interface.Value = InterfaceLook.Personal;
            game.Run("frame 2");
            Assert.NotNull(Cached((int)PanelTheme.Forge));
        }

        [Fact]
        public void GameMenusArePaintedInThePaletteAndGetTheirArtBackAtPaletteZero() {
            using var game = new Game();
            // Pine is set before the first frame, and Escape then opens the game's main menu so
            // its panel is painted on display.
            NavigationSettings.MenuTheme.Value = PanelTheme.Pine;
            game.Run("frame", "key Escape");
            var panel = Img("Menu/MenuRoot/Menu");
            // Kept so the end of the test can check that the painted sprite was destroyed.
            var painted = panel.sprite;
            // Painted sprites are named "PML", the palette and the game's sprite name, and
            // OriginalSprite maps them back.
            Assert.Equal("PML Pine woodpanel_playerinventory", painted.name);
            Color32 pixel = painted.texture.GetPixel(16, 16);
            // A green-dominant centre pixel with alpha 240 shows the Pine tint was applied to the
            // copied art.
            Assert.True(pixel.g > pixel.r && pixel.g > pixel.b && pixel.a == 240, pixel.ToString());
            Assert.Equal("woodpanel_playerinventory", NativeMenuTheme.OriginalSprite(painted).name);
            var caption = Ui("Menu/MenuRoot/Menu/Continue/Text").GetComponent<TMP_Text>();
            // The caption is checked only after two further frames have run.
            game.Run("frame 2");
            Assert.Equal((Color)WindowAppearance.Ink(Pine), caption.color);

            // Escape closes the menu and Tab opens the inventory, whose crafting panel is themed
            // when shown.
            game.Run("key Escape", "key Tab");
            var scrollbar = "Inventory_screen/root/Crafting/RecipeList/scrollbar";
            // The scrollbar track takes the body colour and its handle the ink colour.
            Assert.Equal((Color)WindowAppearance.Body(Pine), Img(scrollbar).color);
            Assert.Equal((Color)WindowAppearance.Ink(Pine), Img(scrollbar + "/Sliding Area/Handle").color);
            Assert.Equal("PML Pine crafting_panel_bkg", Img("Inventory_screen/root/Crafting/Bkg").sprite.name);
            var craft = Ui("Inventory_screen/root/Crafting/craftButton/Text").GetComponent<TMP_Text>();
            Assert.Equal((Color)WindowAppearance.Ink(Pine), craft.color);

            // Switching to Original must restore every sprite and colour the theme set: the game
            // sprites, a white handle and the gold caption colour (1, .75, .3).
            NavigationSettings.MenuTheme.Value = PanelTheme.Original;
            game.Run("frame");
            Assert.Equal("woodpanel_playerinventory", panel.sprite.name);
            Assert.Equal("crafting_panel_bkg", Img("Inventory_screen/root/Crafting/Bkg").sprite.name);
            Assert.Equal(Color.white, Img(scrollbar + "/Sliding Area/Handle").color);
            Assert.Equal(new Color(1f, .75f, .3f), caption.color);
            Assert.Equal(new Color(1f, .75f, .3f), craft.color);
            // The painted copy is destroyed once nothing uses it.
            Assert.False(painted);
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void MenuThemeStopsWhenDisabledOrVanillaAndRestoresOnlyWhatItSet() {
            using var game = new Game();
            NavigationSettings.MenuTheme.Value = PanelTheme.Frost;
            game.Run("key Tab");
            var bkg = Img("Inventory_screen/root/Crafting/Bkg");
            var handle = Img("Inventory_screen/root/Crafting/RecipeList/scrollbar/Sliding Area/Handle");
            Assert.Equal("PML Frost crafting_panel_bkg", bkg.sprite.name);

            // Disabling the plug-in restores the open inventory panel within one frame.
            Plugin.Enabled.Value = false;
            game.Run("frame");
            Assert.Equal("crafting_panel_bkg", bkg.sprite.name);
            Plugin.Enabled.Value = true;
            // The Vanilla interface look restores it just like disabling does.
            HudThemeSet.Interface.Value = InterfaceLook.Vanilla;
            game.Run("frame");
            Assert.Equal("crafting_panel_bkg", bkg.sprite.name);
            HudThemeSet.Interface.Value = InterfaceLook.Personal;
            // After Personal is back, the panel is painted again once the inventory is closed and
            // reopened.
            game.Run("frame", "key Escape", "key Tab");
            Assert.Equal("PML Frost crafting_panel_bkg", bkg.sprite.name);

            // A sprite the game sets while themed is painted too; a colour it sets is left at restore.
            bkg.sprite = NativeMenuTheme.OriginalSprite(Img("Inventory_screen/root/Player/Bkg").sprite);
            // The sprite read straight back is already the painted Frost copy, with no frame run
            // in between.
            Assert.Equal("PML Frost woodpanel_playerinventory", bkg.sprite.name);
            // A colour assigned while themed, which restore must leave alone.
            handle.color = Color.red;
            NavigationSettings.MenuTheme.Value = PanelTheme.Original;
            game.Run("frame");
            // Restore yields the original of the sprite now shown, not the one that was painted
            // first.
            Assert.Equal("woodpanel_playerinventory", bkg.sprite.name);
            Assert.Equal(Color.red, handle.color);
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void HammerMenuHasAThemedTitleBarThatDragsAndAGearThatOpensTheEditor() {
            using var game = new Game();
            // Reads the text colour of a build-menu tab label by tab name.
            Color Tab(string name) => Ui("Hud/hudroot/BuildUIV2/bar/SelectionWindow/TabContainer/Tabs/" + name + "/Text").GetComponent<TMP_Text>().color;
            // The selected Misc tab takes the disabled colour, the others the idle one, with no click.
            void Tabs(Color idle, Color selected) {
                Assert.Equal(selected, Tab("Misc"));
                foreach (var name in new[] { "Crafting", "Building", "Furniture" }) Assert.Equal(idle, Tab(name));
            }
            // The idle and disabled tab colours expected under the Original theme.
            var (gold, grey) = (new Color(1f, .75f, .3f), new Color(.5f, .5f, .5f));

            // Pine kept from an earlier session, before the menu first opens.
            NavigationSettings.MenuTheme.Value = PanelTheme.Pine;
            // Equipping the hammer and entering build mode opens the build menu for the first time
            // under Pine.
            game.Run("equip Hammer", "build", "frame");
            Tabs(WindowAppearance.Foreground(Pine), WindowAppearance.Ink(Pine));
            NavigationSettings.MenuTheme.Value = PanelTheme.Original;
            game.Run("frame 2");
            Tabs(gold, grey);
            // The plug-in's title bar label sits at (608, 250) in the shown layout.
            Assert.Contains("SelectionWindow/PML hammer title/Label \"Hammer\" (x 608, y 250", game.Show());
            var title = Ui("Hud/hudroot/BuildUIV2/bar/SelectionWindow/PML hammer title");

            // Pressing at (700, 265) and releasing at (800, 300) drags by (100, 35), so the label
            // moves from (608, 250) to (708, 285).
            game.Run("mouse 700 265", "down 0", "mouse 720 275", "mouse 800 300", "up 0", "frame 3");
            Assert.Contains("SelectionWindow/PML hammer title/Label \"Hammer\" (x 708, y 285", game.Show());

            NavigationSettings.MenuTheme.Value = PanelTheme.Pine;
            game.Run("frame 2");
            // Under Pine the title bar is the body colour at 0.97 alpha.
            Assert.Equal(Rgb(WindowAppearance.Body(Pine), 0.97f), title.GetComponent<Image>().color);
            Tabs(WindowAppearance.Foreground(Pine), WindowAppearance.Ink(Pine));

            // The gear button on the title bar opens the HUD layout editor, which then shows a
            // "Build menu" box.
            game.Run("press PML scale settings", "frame");
            Assert.True(HudLayoutEditor.Active);
            Assert.Contains("Box \"Build menu\"", game.Show());

            NavigationSettings.MenuTheme.Value = PanelTheme.Original;
            game.Run("frame 2");
            // Under Original the title bar takes a fixed dark brown at the same 0.97 alpha.
            Assert.Equal(new Color(.115f, .1f, .085f, .97f), title.GetComponent<Image>().color);
            Tabs(gold, grey);
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void HammerTitleFollowsTheHudLayoutSettingAndThePlugin() {
            using var game = new Game();
            // The hammer title exists once the build menu has opened.
            game.Run("equip Hammer", "build", "frame");
            var title = Ui("Hud/hudroot/BuildUIV2/bar/SelectionWindow/PML hammer title").gameObject;
            Assert.True(title.activeSelf);
            // The title is shown only while the HUD layout option is on, and is hidden when the
            // plug-in is disabled.
            NavigationSettings.HudLayout.Value = false;
            game.Run("frame");
            Assert.False(title.activeSelf);
            NavigationSettings.HudLayout.Value = true;
            game.Run("frame");
            Assert.True(title.activeSelf);
            Plugin.Enabled.Value = false;
            game.Run("frame");
            Assert.False(title.activeSelf);
        }

        [Fact]
        public void WithoutTheOptionalModsNoneIsDetectedOrUsed() {
            // Without the optional mods the compatibility log line reports every one as false.
            using var game = new Game();
            Assert.Contains("Compatibility: BetterMap=False, TargetPortal=False, SimpleAccessControl=False.", game.Log);
            Assert.False(RunicStorage.Installed);
            // With chest crafting on, the workbench finds exactly one nearby chest through
            // CraftChests itself.
            CraftProjects.Chests.Value = true;
            game.Run("use workbench", "frame");
            Assert.Single(CraftChests.Nearby(Player.m_localPlayer));
            // No recycle bin is added to the player inventory.
            Assert.Null(Ui("Inventory_screen/root/Player/Trash"));
            // Without BetterMap an Icon0 pin is offered a single icon choice.
            var pin = new SharedPin { TypeName = "Icon0", TypeValue = 0 };
            Assert.Single(PinBridge.AvailableIconChoices(pin));
            // GetPatchInfo returns null for a method never patched; either way no postfix is
            // attached to the piece requirements update.
            var badge = HarmonyLib.Harmony.GetPatchInfo(typeof(BuildUiPieceButton).GetMethod("UpdateRequirements"));
            Assert.True(badge == null || badge.Postfixes.Count == 0);
        }

        [Fact]
        public void RunicStorageAndTheRecycleBinAreUsedWhenInstalled() {
            // Starts with the optional mods present, so RunicStorage reports installed.
            using var game = WithMods();
            Assert.True(RunicStorage.Installed);
            CraftProjects.Chests.Value = true;
            NavigationSettings.MenuTheme.Value = PanelTheme.Pine;
            game.Run("use workbench", "frame");
            var player = Player.m_localPlayer;
            // While RunicStorage is active, CraftChests.Nearby returns no chests, yet the bronze
            // sword plan is ready and counts 10 bronze owned.
            Assert.Empty(CraftChests.Nearby(player));
            var plan = new CraftPlan(player, ObjectDB.instance.m_recipes.Where(r => r.name == "Recipe_SwordBronze"), CraftChests.Nearby(player));
            Assert.True(plan.Ready, plan.Problem);
            Assert.Equal(10, plan.Owned["$item_bronze"]);
            // The first requirement's amount text takes the Pine ink colour.
            var amount = Ui("Inventory_screen/root/Crafting/Decription/requirements").GetChild(0).Find("res_amount").GetComponent<TMP_Text>();
            Assert.Equal((Color)WindowAppearance.Ink(Pine), amount.color);
            ((BepInEx.Configuration.ConfigEntry<bool>)Get(typeof(RunicStorage), "_enabled")).Value = false;
            // Turning off RunicStorage's private _enabled entry makes Nearby return the workbench
            // chest again.
            Assert.Single(CraftChests.Nearby(player));

            // The recycle bin's label takes the ink colour and its button sprite is painted in
            // Pine.
            var label = Ui("Inventory_screen/root/Player/Trash/ac_text").GetComponent<TMP_Text>();
            Assert.Equal((Color)WindowAppearance.Ink(Pine), label.color);
            Assert.Equal("PML Pine RecyclePlus bin", Img("Inventory_screen/root/Player/Trash/ButtonCanvas").sprite.name);
            var clicks = 0;
            // Counts invocations of the bin button's listener.
            Ui("Inventory_screen/root/Player/Trash/ButtonCanvas").GetComponent<Button>().onClick.AddListener(() => clicks++);
            // A press on the themed bin still reaches the button exactly once.
            game.Run("press Player/Trash");
            Assert.Equal(1, clicks);
            NavigationSettings.MenuTheme.Value = PanelTheme.Original;
            game.Run("frame");
            // Original restores the label's own colour (1, 0.55, 0.4).
            Assert.Equal(new Color(1f, 0.55f, 0.4f), label.color);
            // After the plug-in is disabled, pressing at Player/Trash no longer invokes the
            // listener, so the count stays 1.
            Plugin.Enabled.Value = false;
            game.Run("frame", "press Player/Trash");
            Assert.Equal(1, clicks);
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void BetterMapIconsAndTheCompanionAndChestMenusFollowThePalette() {
            using var game = WithMods();
            Assert.Contains("Compatibility: BetterMap=True, TargetPortal=False, SimpleAccessControl=False.", game.Log);
            // Opens the Pin appearance page for an Icon0 pin and pages forward once, where
            // BetterMap's "Pickaxe / ore" icon is listed.
            game.Run("pin 10 10 Icon0 Camp", "key M", "click Navigation", "click Sharing", "click Pin appearance", "click >");
            Assert.Contains("Label \"Pickaxe / ore\"", game.Show());
            game.Run("key M");

            // The companion theme and first chest palette as they were before any palette was
            // applied.
            var ownColours = Ellavex.SagaCompanions.CompanionTheme.For();
            var chestColours = ContainerCustomizer.VikingSkin.Palettes[0];
            NavigationSettings.MenuTheme.Value = PanelTheme.Pine;
            game.Run("frame 2");
            var themed = Ellavex.SagaCompanions.CompanionTheme.For();
            Assert.Equal(WindowAppearance.Body(Pine), themed.Body);
            Assert.Equal(WindowAppearance.Ink(Pine), themed.Ink);
            // Reads the Dialogue's private tradePanel and then its appliedTheme, which must
            // already carry the palette ink.
            Assert.Equal(themed.Ink, ((Ellavex.SagaCompanions.CompanionTheme?)Get(Get(typeof(Ellavex.SagaCompanions.Dialogue), "tradePanel"), "appliedTheme")).Value.Ink);
            var body = WindowAppearance.Body(Pine);
            // Each chest palette's Body is the Pine body packed as 0xRRGGBB, e.g. (30, 60, 40)
            // packs to 0x1E3C28.
            Assert.All(ContainerCustomizer.VikingSkin.Palettes, p => Assert.Equal((uint)(body.r << 16 | body.g << 8 | body.b), p.Body));

            game.Run("use chest", "frame");
            // The menu scale control of the chest window stays hidden until its gear is clicked.
            Assert.DoesNotContain("Menu scale", game.Show());
            game.Run("click ⚙", "frame");
            Assert.Contains("Label \"Menu scale\"", game.Show());

            // Under the Vanilla look the companion body is a fixed (64, 39, 23) and every chest
            // palette equals palette 0 as it was before theming.
            HudThemeSet.Interface.Value = InterfaceLook.Vanilla;
            game.Run("frame");
            Assert.Equal(new Color32(64, 39, 23, 255), Ellavex.SagaCompanions.CompanionTheme.For().Body);
            Assert.All(ContainerCustomizer.VikingSkin.Palettes, p => Assert.Equal(chestColours, p));
            HudThemeSet.Interface.Value = InterfaceLook.Personal;
            // Original restores the companion's own ink and each chest palette's own shadow, which
            // differs between palettes 0 and 1.
            NavigationSettings.MenuTheme.Value = PanelTheme.Original;
            game.Run("frame");
            Assert.Equal(ownColours.Ink, Ellavex.SagaCompanions.CompanionTheme.For().Ink);
            Assert.Equal(0x1E140Cu, ContainerCustomizer.VikingSkin.Palettes[0].Shadow);
            Assert.Equal(0x10181Eu, ContainerCustomizer.VikingSkin.Palettes[1].Shadow);
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void WorldcraftTitleBarGetsTheGearAndItsBadgeAndReasonTakeThePalette() {
            using var game = WithMods();
            // Selecting the cartography table in build mode brings up the Worldcraft title bar.
            game.Run("equip Hammer", "build", "press Content/piece_cartographytable", "frame");
            const string bar = "Hud/hudroot/BuildUIV2/bar/SelectionWindow/Worldcraft title bar";
            // The bar's own Scale and Caption start hidden, and no separate hammer title is
            // created while this bar exists.
            Assert.False(Ui(bar + "/Scale").gameObject.activeSelf);
            Assert.False(Ui(bar + "/Caption").gameObject.activeSelf);
            Assert.Null(Ui("Hud/hudroot/BuildUIV2/bar/SelectionWindow/PML hammer title"));
            // The gear added to the Worldcraft bar shows its Scale control.
            game.Run("press Worldcraft title bar/PML scale settings");
            Assert.True(Ui(bar + "/Scale").gameObject.activeSelf);

            NavigationSettings.MenuTheme.Value = PanelTheme.Pine;
            game.Run("frame 2");
            var badge = Ui("Hud/hudroot/BuildUIV2/bar/SelectionWindow/Scroll View/Viewport/Content/piece_cartographytable/Worldcraft lock");
            // The lock badge on the piece takes the body colour at 0.9 alpha and its label the
            // foreground, while the bar takes the body colour at 0.95.
            Assert.Equal(Rgb(WindowAppearance.Body(Pine), 0.9f), badge.GetComponent<Image>().color);
            Assert.Equal(WindowAppearance.Foreground(Pine), badge.Find("Label").GetComponent<TMP_Text>().color);
            Assert.Equal(Rgb(WindowAppearance.Body(Pine), 0.95f), Img(bar).color);
            // The lock reason in the piece description is wrapped in a colour tag for the palette.
            Assert.Equal("\n<color=#93C98C>Locked by the world's progression</color>", Hud.instance.m_pieceDescription.text);

            NavigationSettings.MenuTheme.Value = PanelTheme.Original;
            game.Run("frame");
            // Original puts back the badge's fixed brown and the reason's own colour tag.
            Assert.Equal(new Color(0.2f, 0.15f, 0.1f, 0.9f), badge.GetComponent<Image>().color);
            Assert.Contains("<color=#e6bb73>", Hud.instance.m_pieceDescription.text);
            // Disabling the plug-in hides the gear but leaves the Scale control it had shown.
            Plugin.Enabled.Value = false;
            game.Run("frame");
            Assert.True(Ui(bar + "/Scale").gameObject.activeSelf);
            Assert.False(Ui(bar + "/PML scale settings").gameObject.activeSelf);
            Assert.Empty(Engine.Errors);
        }
    }
}
