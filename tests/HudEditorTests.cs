/*
 * Tests for the HUD layout editor, which can be opened from the pause menu, the map's settings or
 * the build menu. They cover moving and resizing its window, and dragging, scaling, grouping and
 * aligning HUD elements with snapping and screen limits. Helpers follow every drag or click with
 * one frame, so the editor has applied and saved a change before it is checked. Saved values are
 * read back from the preferences file on disk with a regex, so the assertions cover what was
 * actually written. Later tests check that the layout is reapplied every frame, that input is held
 * back while editing, and how placement strings are parsed.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using StandIn;
using UnityEngine;
using Xunit;

namespace PlayerMapLayers.Tests {
    public class HudEditorTests {
        /// <summary>
        /// Holding Alt during a drag turns off the five-pixel snap, as the snapping test shows.
        /// </summary>
        static void Drag(Game game, Vector2 from, Vector2 to, bool alt = false) {
            if (alt) game.Run("hold LeftAlt");
            game.Drag(from, to);
            game.Run("frame");
            if (alt) game.Run("release LeftAlt");
        }

        static void Click(Game game, Vector2 at) {
            game.Click(at);
            game.Run("frame");
        }

        /// <summary>A value of the client preferences file as saved on disk.</summary>
        static string Pref(string key) =>
            Regex.Match(File.ReadAllText(LocalClientStorage.PreferencesFile.ConfigFilePath), "(?m)^" + key + " = (.*)$").Groups[1].Value.Trim();

        /// <summary>
        /// Finds "id=x,y" inside a semicolon-separated list: x runs up to a comma or semicolon, y
        /// up to a semicolon. Both are parsed with the invariant culture. A missing id fails the
        /// test and shows the whole saved value.
        /// </summary>
        static float[] Pair(string key, string id) {
            var m = Regex.Match(Pref(key), Regex.Escape(id) + "=([^,;]+),([^;]+)");
            Assert.True(m.Success, key + " has no " + id + ": " + Pref(key));
            return new[] { float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) };
        }

        /// <summary>
        /// The PML HUD layout button in the pause menu opens the editor; two frames let it appear.
        /// </summary>
        static void OpenFromPauseMenu(Game game) => game.Run("key Escape", "press PML HUD layout", "frame 2");

        static Transform Health => Hud.instance.m_healthPanel;

        /// <summary>The player's and the controller's TakeInput, as the game asks them.</summary>
        static string Takes() =>
            AccessTools.Method(typeof(Player), "TakeInput").Invoke(Player.m_localPlayer, null) + " " +
            AccessTools.Method(typeof(PlayerController), "TakeInput").Invoke(Player.m_localPlayer.GetComponent<PlayerController>(), new object[] { true });

        /// <summary>
        /// Positions may differ by less than 0.05 px.
        /// </summary>
        static void Near(Vector2 expected, Vector2 actual) => Assert.True((expected - actual).magnitude < .05f, $"{expected} != {actual}");

        /// <summary>
        /// Feeds one upward scroll step and reads it through ZInput; 0 means the wheel is held
        /// back. The finally block clears the scroll so later frames never see it.
        /// </summary>
        static float Wheel() {
            InputState.Scroll = new Vector2(0f, 1f);
            try { return ZInput.GetMouseScrollWheel(); } finally { InputState.Scroll = Vector2.zero; }
        }

        [Fact]
        public void EditorOpensFromPauseMenuPanelAndBuildGearMovesResizesAndCloses() {
            using var game = new Game();
            game.Run("frame 5");
            OpenFromPauseMenu(game);
            Assert.True(HudLayoutEditor.Active);
            Assert.False(Menu.IsActive());
            var shown = game.Show();
            Assert.Contains("Window of HudLayoutEditor (x 56.6, y 134, w 304, h 410)", shown);
            Assert.Contains("Toggle \"Health\" on", shown);
            Assert.Contains("Toggle \"Inventory hotbar\" off", shown);
            // The title strip moves the window; the position is kept on release.
            Drag(game, new Vector2(150, 146), new Vector2(350, 246));
            Assert.Contains("Window of HudLayoutEditor (x 256.6, y 234, w 304, h 410)", game.Show());
            Assert.Equal(256.6f / (1920 - 304), float.Parse(Pref("LayoutEditorX"), CultureInfo.InvariantCulture), 3);
            // The grip grows the height alone, then a width pull stops at the 280 minimum.
            Drag(game, new Vector2(546, 630), new Vector2(546, 730));
            Assert.Equal("510", Pref("LayoutEditorHeight"));
            Drag(game, new Vector2(546, 730), new Vector2(246, 730));
            Assert.Equal("280", Pref("LayoutEditorWidth"));
            // The HUD themes tab shows the appearance page; the HUD layout tab and Done return and
            // close.
            game.Run("click HUD themes", "frame");
            Assert.Contains("Label \"Overall appearance\"", game.Show());
            game.Run("click HUD layout", "frame", "click Done", "frame");
            Assert.False(HudLayoutEditor.Active);

            // Reached through the map's settings, the editor opens with the map switched back to
            // small; Escape closes the editor without opening the pause menu.
            game.Run("key M", "click Navigation", "frame", "click Settings", "frame", "click HUD and themes", "frame", "click Arrange the HUD", "frame 2");
            Assert.True(HudLayoutEditor.Active);
            Assert.Equal(Minimap.MapMode.Small, Minimap.instance.m_mode);
            game.Run("key Escape", "frame");
            Assert.False(HudLayoutEditor.Active);
            Assert.False(Menu.IsActive());

            // Opened from the build menu's scale settings, the editor shows the Appearance page
            // and a Build menu entry; × closes it.
            game.Run("equip Hammer", "build", "press PML scale settings", "frame 2");
            shown = game.Show();
            Assert.Contains("Toggle \"Appearance\" on", shown);
            Assert.Contains("Label \"Build menu\"", shown);
            game.Run("click ×", "frame");
            Assert.False(HudLayoutEditor.Active);
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void ElementsAreDraggedScaledGroupedAndAlignedAndSavedToHudLayout() {
            using var game = new Game();
            game.Run("frame 5");
            OpenFromPauseMenu(game);
            var health = Game.On(Health);
            // An Alt drag by 300, -290 stores the health gauge's centre as a fraction of 1920 x
            // 1080.
            Drag(game, health.center, health.center + new Vector2(300, -290), alt: true);
            var moved = Pair("GaugeCenters", "health");
            Assert.Equal((health.center.x + 300) / 1920f, moved[0], 4);
            Assert.Equal((health.center.y - 290) / 1080f, moved[1], 4);
            Near(health.center + new Vector2(300, -290), Game.On(Health).center);
            // The top-right corner scales about the bottom-left one: (50, -28) on 250x140 is x1.2.
            health = Game.On(Health);
            Drag(game, new Vector2(health.xMax - 5, health.yMin + 5), new Vector2(health.xMax + 45, health.yMin - 23));
            // Appearance entries are stored as scale,opacity: scale 1.2 (250 to 300 px wide) and
            // opacity 1.
            Assert.Equal("health=1.2,1", Pref("ElementAppearance"));
            Assert.Equal(300f, Game.On(Health).width, 1);
            Assert.Equal(health.yMax, Game.On(Health).yMax, 1);
            // Left Ctrl adds the hotbar to the group; the column is centred on the hotbar.
            var hotbar = Game.On(Hud.instance.m_rootObject.transform.Find("HotKeyBar"));
            // A Left Ctrl click adds the hotbar to the selection instead of replacing it.
            game.Run("hold LeftControl");
            Click(game, hotbar.center);
            game.Run("release LeftControl");
            Assert.Contains("Box \"2 selected elements\"", game.Show());
            game.Run("click Align in a column", "frame");
            Assert.Equal(hotbar.center.x, Game.On(Health).center.x, 1);
            // Dragging either member moves both.
            health = Game.On(Health);
            Drag(game, hotbar.center, hotbar.center + new Vector2(100, 200), alt: true);
            Near(health.center + new Vector2(100, 200), Game.On(Health).center);
            Near(hotbar.position + new Vector2(100, 200), Game.On(Hud.instance.m_rootObject.transform.Find("HotKeyBar")).position);
            Assert.Equal((hotbar.center.x + 100) / 1920f, Pair("GaugeCenters", "health")[0], 4);
            // The hotbar's corner ends at 120, 220. It is stored as a fraction of the room its 560
            // x 70 size leaves: 120 / 1360 and 220 / 1010.
            Assert.Equal(new[] { 120f / (1920 - 560), 220f / (1080 - 70) }, Pair("Positions", "hotbar"), new FloatEq());
            // The side handle of the 20 px stamina bar widens it (+100 on 320) and leaves its scale.
            var stamina = Game.On(Hud.instance.m_rootObject.transform.Find("staminapanel"));
            Click(game, stamina.center);
            Drag(game, new Vector2(stamina.xMax - 5, stamina.center.y), new Vector2(stamina.xMax + 95, stamina.center.y));
            // Widening 320 by 100 gives 420 / 320 = 1.3125, stored in StaminaWidth rather than in
            // ElementAppearance.
            Assert.Equal(1.3125f, HudPlacement.StaminaWidth.Value, 4);
            Assert.DoesNotContain("stamina", Pref("ElementAppearance"));
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void MovesSnapWithinFivePixelsUnlessAltAndStayOnScreenAndScaleStopsAtTheLimit() {
            using var game = new Game();
            game.Run("frame 5");
            OpenFromPauseMenu(game);
            var start = Game.On(Health);
            // 17 px left puts the left edge 3 px from the screen edge: it snaps to 0.
            Drag(game, start.center, start.center - new Vector2(17, 0));
            Assert.Equal(0f, Game.On(Health).x, 2);
            // With Alt held, a 3 px move stays at 3 instead of snapping back to 0.
            Drag(game, Game.On(Health).center, Game.On(Health).center + new Vector2(3, 0), alt: true);
            Assert.Equal(3f, Game.On(Health).x, 2);
            // A gauge stops with its centre on the screen edge, another element with its edge.
            Drag(game, Game.On(Health).center, Game.On(Health).center - new Vector2(1000, 0), alt: true);
            Assert.Equal(0f, Game.On(Health).center.x, 2);
            // A gauge pushed off the left edge saves a centre of exactly 0; the hotbar pushed down
            // saves a y of exactly 0.
            Assert.Equal(0f, Pair("GaugeCenters", "health")[0]);
            var hotbar = Hud.instance.m_rootObject.transform.Find("HotKeyBar");
            Drag(game, Game.On(hotbar).center, Game.On(hotbar).center + new Vector2(0, -1000), alt: true);
            Assert.Equal(0f, Game.On(hotbar).y, 2);
            Assert.Equal(0f, Pair("Positions", "hotbar")[1]);
            // A corner pulled far scales to 2.5 at most.
            var health = Game.On(Health);
            Click(game, health.center);
            // A pull of 1000 on a 250 px width would give (250 + 1000) / 250 = 5, but the stored
            // scale stops at 2.5.
            Drag(game, new Vector2(health.xMax - 5, health.yMin + 5), new Vector2(health.xMax + 995, health.yMin - 555));
            Assert.Equal("health=2.5,1", Pref("ElementAppearance"));
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void SavedLayoutIsAppliedEveryFrameAndRestoredWhenTurnedOff() {
            // Both sessions share one folder, so the second one loads the preferences the first
            // saved.
            var folder = Game.NewFolder();
            Rect native;
            using (var game = new Game(folder: folder)) {
                game.Run("frame 5");
                native = Game.On(Health);
                OpenFromPauseMenu(game);
                Drag(game, native.center, native.center + new Vector2(400, -300), alt: true);
                // Opacity is set directly to 0.5 while the scale stays 1; Escape then closes the
                // editor.
                HudPlacement.SetAppearance("health", new Vector2(1f, .5f));
                game.Run("key Escape", "frame");
            }
            using (var game = new Game(folder: folder)) {
                game.Run("frame 3");
                var placed = native.center + new Vector2(400, -300);
                Near(placed, Game.On(Health).center);
                // The saved opacity is applied through a CanvasGroup on the panel.
                Assert.Equal(.5f, Health.GetComponent<CanvasGroup>().alpha);
                Assert.Contains($"healthText \"25\" (x {native.x + 460}", game.Show());
                // The game moving the panel is undone next frame, and becomes what is restored.
                ((RectTransform)Health).anchoredPosition = new Vector2(40, 40);
                game.Run("frame");
                Near(placed, Game.On(Health).center);
                NavigationSettings.HudLayout.Value = false;
                game.Run("frame");
                Assert.Equal(new Vector2(40, 40), ((RectTransform)Health).anchoredPosition);
                // Turning HudLayout off puts back the last position the game gave the panel and
                // removes the CanvasGroup. Turning it on places the panel again, and disabling the
                // plugin restores it the same way.
                Assert.False(Health.GetComponent<CanvasGroup>());
                NavigationSettings.HudLayout.Value = true;
                game.Run("frame");
                Near(placed, Game.On(Health).center);
                Plugin.Enabled.Value = false;
                game.Run("frame");
                Assert.Equal(new Vector2(40, 40), ((RectTransform)Health).anchoredPosition);
                Assert.Empty(Engine.Errors);
            }
        }

        [Fact]
        public void EditorAndSheetHoldBackInputWheelClicksAndPauseMenuAndFreeTheCursor() {
            using var game = new Game();
            game.Run("frame 5");
            // Before the editor opens, the player takes input and the cursor is locked.
            Assert.Equal("True True", Takes());
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            OpenFromPauseMenu(game);
            Assert.Equal("False False", Takes());
            Assert.Equal(0f, Wheel());
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            // The Escape that closes the editor does not open the pause menu.
            game.Run("key Escape", "frame");
            Assert.False(HudLayoutEditor.Active);
            Assert.False(Menu.IsActive());
            Assert.Equal("True True", Takes());
            Assert.Equal(1f, Wheel());
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);

            // The C key opens the character sheet, which blocks input, the wheel and the cursor
            // lock in the same way.
            game.Run("key C", "frame");
            Assert.True(CharacterWindow.Active);
            Assert.Equal("False False", Takes());
            Assert.Equal(0f, Wheel());
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            game.Run("key Escape", "frame");
            Assert.False(CharacterWindow.Active);
            Assert.False(Menu.IsActive());
            Assert.Equal("True True", Takes());

            // A click on a build piece does not reach it while the editor is open.
            game.Run("equip Hammer", "build", "press PML scale settings", "frame");
            var piece = Game.On(Hud.instance.m_buildUi.m_pieceContent.GetChild(0));
            Click(game, piece.center);
            Assert.Null(Hud.instance.m_buildUi.m_selectedPiece);
            game.Run("click Done", "frame");
            Click(game, piece.center);
            Assert.Equal("piece_workbench", Hud.instance.m_buildUi.m_selectedPiece.name);
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void OpeningIsRefusedAndTheEditorClosesWhenTheGameTakesOver() {
            using var game = new Game();
            // With the character sheet open, Open is refused. After Escape, one Ctrl+F3 makes Open
            // refuse again, and a second Ctrl+F3 lets it open.
            game.Run("frame 5", "key C", "frame");
            HudLayoutEditor.Open();
            Assert.False(HudLayoutEditor.Active);
            game.Run("key Escape", "frame");
            game.Run("hold LeftControl", "key F3", "release LeftControl");
            HudLayoutEditor.Open();
            Assert.False(HudLayoutEditor.Active);
            game.Run("hold LeftControl", "key F3", "release LeftControl");
            HudLayoutEditor.Open();
            Assert.True(HudLayoutEditor.Active);
            // Opening the map, or disabling the plugin, closes an open editor on the next frame.
            game.Run("key M", "frame");
            Assert.False(HudLayoutEditor.Active);
            game.Run("key M", "frame");
            HudLayoutEditor.Open();
            Plugin.Enabled.Value = false;
            game.Run("frame");
            Assert.False(HudLayoutEditor.Active);
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void PlacementStringsDropBadPairsAndShareTheMealsScale() {
            using var game = new Game();
            var file = LocalClientStorage.PreferencesFile;
            // Binding the same section and keys gives the test direct access to the raw stored
            // strings.
            var positions = file.Bind("HUD layout", "Positions", "");
            var looks = file.Bind("HUD layout", "ElementAppearance", "");
            // The potions entry, with a 3 outside the 0 to 1 range, is not returned, and the later
            // of the two hotbar entries wins. Save drops every hotbar entry and appends the new
            // one, leaving the other text, malformed parts included, as it was.
            positions.Value = "potions=3,0.5;hotbar=0.1,0.2;hotbar=0.3,0.4;bad;=0.5,0.5;hotbar2=0.6,0.6";
            Assert.False(HudPlacement.TryGet("potions", out _));
            Assert.True(HudPlacement.TryGet("hotbar", out var hotbar));
            Assert.Equal(new Vector2(.3f, .4f), hotbar);
            HudPlacement.Save("hotbar", new Vector2(.5f, .5f));
            Assert.Equal("potions=3,0.5;bad;=0.5,0.5;hotbar2=0.6,0.6;hotbar=0.5,0.5", positions.Value);
            // Potions take their scale from meals and keep their own opacity.
            looks.Value = "meals=1.5,0.8;potions=1,0.4";
            Assert.Equal(new Vector2(1.5f, .4f), HudPlacement.Appearance("potions"));
            // Setting the potions scale writes it into meals, while meals keeps its own 0.8
            // opacity.
            HudPlacement.SetAppearance("potions", new Vector2(2f, .4f));
            Assert.Equal(new Vector2(2f, .8f), HudPlacement.Appearance("meals"));
            // Meals set back to 1,1 is removed from the string, and the potions entry stays.
            HudPlacement.SetAppearance("meals", Vector2.one);
            Assert.Equal("potions=1,0.4", looks.Value);
            // A gauge is stored by its centre until a plain position replaces it.
            HudPlacement.SaveEdited("health", HudPlacement.EditedAnchor("health", new Rect(860, 520, 200, 40)));
            Assert.True(HudPlacement.UsesCenter("health"));
            Assert.True(HudPlacement.TryGet("health", out var centre));
            Assert.Equal(new Vector2(.5f, .5f), centre);
            // A plain Save replaces the centre form, so UsesCenter turns false.
            HudPlacement.Save("health", new Vector2(.1f, .1f));
            Assert.False(HudPlacement.UsesCenter("health"));
            // Saving null for the clock sets ClockX and ClockY to 0.87 and 0.25.
            HudPlacement.Save("clock", null);
            Assert.Equal(new Vector2(.87f, .25f), new Vector2(NavigationSettings.ClockX.Value, NavigationSettings.ClockY.Value));
        }

        /// <summary>
        /// Treats floats within 1e-4 as equal. GetHashCode returns 0 for every value so that nearly
        /// equal floats never land in different hash buckets.
        /// </summary>
        sealed class FloatEq : System.Collections.Generic.IEqualityComparer<float> {
            public bool Equals(float a, float b) => Mathf.Abs(a - b) < 1e-4f;
            public int GetHashCode(float value) => 0;
        }
    }
}
