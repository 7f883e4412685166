/*
 * Drives the mod through scripted game sessions: each test builds a Game, feeds it commands such
 * as key presses, clicks, presses on named UI paths and frame advances, and then asserts on the
 * dumped UI, on settings values, on inventories and on the message log. The helpers at the top
 * open a workbench, drag with the mouse, read the recipe list and the crafting panel's texts, and
 * fill the craft list from hearted recipes. Most tests end by requiring that the engine logged no
 * errors. One test starts a second process as a dedicated server and plays the client against it.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using StandIn;
using UnityEngine;
using Xunit;

namespace PlayerMapLayers.Tests {
    /// <summary>The character sheet and the crafting panel: search, filters, craft list, craft all, nearby chests, drags.</summary>
    public class CraftingTests {
        /// <summary>
        /// The name the character sheet's window carries in the Show dump; tests look for it to
        /// tell whether the sheet is open.
        /// </summary>
        const string Sheet = "Window of CharacterWindow";

        /// <summary>Another mod's IMGUI text field, for typing.</summary>
        sealed class OtherField : MonoBehaviour {
            string _text = "";
            /// <summary>
            /// Draws the field each GUI pass at (10, 300), 200 by 24, and keeps whatever is typed;
            /// the sheet-key test clicks at (20, 310) to focus it.
            /// </summary>
            void OnGUI() => _text = GUI.TextField(new Rect(10f, 300f, 200f, 24f), _text);
        }

        /// <summary>
        /// Sets the Chests setting both ways before using the bench, so each test starts with the
        /// choice it asks for rather than whatever was set last; five frames let the crafting panel
        /// come up.
        /// </summary>
        static Game Bench(bool chests = false) {
            var game = new Game();
            CraftProjects.Chests.Value = chests;
            game.Run("use workbench", "frame 5");
            return game;
        }

        /// <summary>
        /// Drags from (x, y) by (dx, dy), then lets two frames pass so the moved window is drawn at
        /// its new place before the caller reads it.
        /// </summary>
        static void Drag(Game game, float x, float y, float dx, float dy) {
            game.Drag(new Vector2(x, y), new Vector2(x + dx, y + dy));
            game.Run("frame 2");
        }

        /// <summary>
        /// The scene's one Container; Single throws when there are none or several, so tests that
        /// use it need exactly one chest.
        /// </summary>
        static Container Chest => UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None).Single();

        /// <summary>
        /// Drops the command's first line (the tab header, as in "craft tab"), skips blank lines
        /// and keeps each row's first word after its two-character marker, giving for example
        /// "Recipe_Hammer,Recipe_AxeFlint".
        /// </summary>
        static string Recipes(Game game) => string.Join(",", game.Run("recipes").Split('\n').Skip(1).Where(l => l.Length > 0).Select(l => l.Substring(2).Split(' ')[0]));

        static string Messages(Game game) => game.Run("messages");

        /// <summary>The craft list for the selected recipes, open on its tab.</summary>
        static void List(Game game, params string[] recipes) {
            // Each recipe is selected in the list and then hearted with the search bar's Favorite
            // button, so the craft list takes them in the order given.
            foreach (var recipe in recipes) game.Run("press ListRoot/" + recipe, "press PML Recipe search/Favorite");
            // Opens the projects tab by clicking the centre of where its caption was drawn; the 40
            // frames give the list time to rebuild.
            game.Click(Game.Drawn(game.Show(), "PML Projects tab/Caption").center);
            game.Run("frame 40");
        }

        [Fact]
        public void SheetOpensWithItsKeyOrTheInventoryTabDocksOrIsPlacedAndListsEquippedSkills() {
            using var game = new Game();
            // While the sheet holds C, the walk toggle starts on J.
            Assert.Equal("ToggleWalk = <Keyboard>/j", game.Run("binding ToggleWalk"));
            game.Run("key C");
            var show = game.Show();
            Assert.Contains(Sheet, show);
            Assert.Contains("Label \"Ragnar\"", show);
            Assert.Contains("Label \"Bronze sword\"", show);
            Assert.Contains("Label \"    Swords · Level 23\"", show);
            Assert.Contains("Label \"    Blocking · Level 15\"", show);
            // A status effect adding 5 to Swords must show as (+5) after the base level of 23 once
            // a frame has passed.
            var bonus = ScriptableObject.CreateInstance<SE_Stats>();
            bonus.name = "Sword bonus";
            bonus.m_skillLevel = Skills.SkillType.Swords;
            bonus.m_skillLevelModifier = 5f;
            Player.m_localPlayer.GetSEMan().AddStatusEffect(bonus, true);
            game.Run("frame");
            Assert.Contains("Label \"    Swords · Level 23 (+5)\"", game.Show());
            // The gear button opens the sheet's settings: the button holding its key, the dock
            // toggle and the walk key.
            game.Run("click PML_Gear");
            show = game.Show();
            Assert.Contains("Button \"C\"", show);
            Assert.Contains("Toggle \"Dock beside inventory\" on", show);
            Assert.Contains("Label \"Walk: J\"", show);
            // Turning equipped-item skills off drops the skill rows; the next click turns them
            // back on before the settings and the sheet are closed.
            game.Run("click Equipped item skills");
            Assert.DoesNotContain("Swords · Level", game.Show());
            game.Run("click Equipped item skills", "click PML_Gear", "key C");
            Assert.DoesNotContain(Sheet, game.Show());

            // Opened from the inventory's button, the sheet docks to the right: its left edge lies
            // past the x of the inventory panel's top-right corner (corner 2).
            game.Run("key Tab");
            game.Click(Game.On(InventoryGui.instance.m_info.Find("PML Character sheet")).center);
            var docked = Game.Drawn(game.Show(), Sheet);
            var corners = new Vector3[4];
            InventoryGui.instance.m_player.GetWorldCorners(corners);
            Assert.True(docked.x > corners[2].x, $"docked at {docked.x}, inventory ends at {corners[2].x}");
            // Dragging the title bar (grabbed 90 right of and 10 below the window's corner) by
            // (-400, 200) undocks it; reopened, the window sits at the docked spot moved by that
            // much, within 1 pixel.
            Drag(game, docked.x + 90f, docked.y + 10f, -400f, 200f);
            Assert.False(NavigationSettings.DockSheet.Value);
            game.Run("key Escape", "key Escape", "key Tab", "press PML Character sheet");
            var placed = Game.Drawn(game.Show(), Sheet);
            Assert.Equal(docked.x - 400f, placed.x, 1f);
            Assert.Equal(docked.y + 200f, placed.y, 1f);
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void SheetKeyIsHeldBackWhileTypingOrRebindingAndClosingKeysDoNotReachTheInventory() {
            using var game = new Game();
            var field = new GameObject("Other mod", typeof(OtherField));
            // The click at (20, 310) focuses the other mod's field, so C goes there and the sheet
            // stays shut; a click at (900, 900) drops that focus and C opens the sheet.
            game.Run("mouse 20 310", "down 0", "up 0", "key C");
            Assert.DoesNotContain(Sheet, game.Show());
            game.Run("mouse 900 900", "down 0", "up 0", "key C");
            Assert.Contains(Sheet, game.Show());
            UnityEngine.Object.Destroy(field);
            // With the field gone, C closes the sheet; while a rebind is active the next C is
            // ignored, so the sheet stays closed.
            game.Run("key C");
            ZInput.s_IsRebindActive = true;
            game.Run("key C");
            ZInput.s_IsRebindActive = false;
            Assert.DoesNotContain(Sheet, game.Show());

            // Escape closes the sheet only; the inventory stays until the next Escape.
            game.Run("key Tab", "press PML Character sheet", "key Escape");
            Assert.DoesNotContain(Sheet, game.Show());
            Assert.True(InventoryGui.IsVisible());
            game.Run("key Escape");
            Assert.False(InventoryGui.IsVisible());

            // Closing the sheet while it waits for a key ends the capture and keeps the old key.
            game.Run("key C", "click PML_Gear", "click C", "key Escape", "key C");
            // The sheet's key button still reads C after the capture was closed.
            Assert.Contains("Button \"C\"", game.Show());
            // A sheet key the inventory also reads opens the sheet, not the inventory.
            game.Run("click C", "key Tab", "key Escape", "key Escape");
            Assert.Equal(KeyCode.Tab, NavigationSettings.SheetKey.Value);
            Assert.False(InventoryGui.IsVisible());
            game.Run("key Tab");
            Assert.Contains(Sheet, game.Show());
            Assert.False(InventoryGui.IsVisible());
            // Backspace while the key button waits clears the key to None, after which Tab opens
            // the inventory again.
            game.Run("click Tab", "key Backspace", "key Tab");
            Assert.Equal(KeyCode.None, NavigationSettings.SheetKey.Value);
            Assert.True(InventoryGui.IsVisible());
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void WalkMovesOffCToAFreeKeyUnlessReboundByHand() {
            using var game = new Game();
            Assert.Equal("<Keyboard>/j", NavigationSettings.AutoWalkPath.Value);
            // Binding Sit to J pushes the walk toggle to the next free key, U.
            game.Run("rebind Sit", "key J");
            Assert.Equal("ToggleWalk = <Keyboard>/u", game.Run("binding ToggleWalk"));
            // A hand-made walk binding is marked as kept and stays on Y; resetting it to default
            // clears the mark and puts it back on the free key U.
            game.Run("rebind ToggleWalk", "key Y", "frame 2");
            Assert.True(NavigationSettings.KeepManualWalk.Value);
            Assert.Equal("ToggleWalk = <Keyboard>/y", game.Run("binding ToggleWalk"));
            ZInput.instance.ResetToDefault("ToggleWalk");
            game.Run("frame 2");
            Assert.False(NavigationSettings.KeepManualWalk.Value);
            Assert.Equal("ToggleWalk = <Keyboard>/u", game.Run("binding ToggleWalk"));
            // Once the sheet's key is K, C is free and a reset puts the walk toggle back on it.
            NavigationSettings.SheetKey.Value = KeyCode.K;
            ZInput.instance.ResetToDefault("ToggleWalk");
            game.Run("frame 2");
            Assert.Equal("ToggleWalk = <Keyboard>/c", game.Run("binding ToggleWalk"));
        }

        /// <summary>The crafting panel's shown texts whose path ends with this suffix, in order.</summary>
        static string Texts(string suffix) => string.Join("|", InventoryGui.instance.m_crafting.GetComponentsInChildren<TMPro.TMP_Text>()
            .Where(t => t.enabled && t.text.Length > 0 && PathOf(t.transform).EndsWith("/" + suffix)).Select(t => t.text));

        /// <summary>
        /// Builds the path from the root down, one name per level; Texts matches its end after a
        /// slash, so a suffix must begin at a name.
        /// </summary>
        static string PathOf(Transform t) => t.parent ? PathOf(t.parent) + "/" + t.name : t.name;

        /// <summary>
        /// Adds the stack sizes of every item whose drop prefab has that name, so two stacks of 4
        /// count as 8.
        /// </summary>
        static int Count(Inventory inventory, string prefab) => inventory.GetAllItems().Where(i => i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

        [Fact]
        public void SearchNarrowsTheRecipesAndTypingKeepsTheInventoryKeys() {
            using var game = Bench();
            // Typing BRONZE leaves only the bronze sword and selects it, as the "> " marker on its
            // row shows.
            game.Run("press PML Recipe search/Search", "type BRONZE", "frame 2");
            Assert.Equal("Recipe_SwordBronze", Recipes(game));
            Assert.StartsWith("craft tab\n> Recipe_SwordBronze", game.Run("recipes"));
            // With the field focused, E, Tab and Escape neither change its text nor close the
            // inventory; the next Escape does.
            game.Run("key E", "key Tab", "key Escape");
            Assert.True(InventoryGui.IsVisible());
            Assert.Equal("BRONZE", Texts("Search/Text Area/Text"));
            game.Run("key Escape");
            Assert.False(InventoryGui.IsVisible());
            // Reopening the bench clears the search, and all six recipes are back.
            game.Run("use workbench", "frame 2");
            Assert.Equal("", CraftingWindow.Search);
            Assert.Equal(6, Recipes(game).Split(',').Length);

            // Leaving the world destroys the inventory screen and the map; the next screen gets its
            // own strip, with the list moved down to make room for it.
            UnityEngine.Object.Destroy(GameUi.Root.gameObject);
            game.Run("frame 2");
            // GameUi is rebuilt and World's non-public static BuildMinimap is called through
            // reflection, as on entering a world again.
            GameUi.Build(game.Session.Options);
            typeof(World).GetMethod("BuildMinimap", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            game.Run("use workbench", "frame 2", "press PML Recipe search/Search", "type BRONZE", "frame 2");
            Assert.Equal("Recipe_SwordBronze", Recipes(game));
            // The recipe list's top edge is 88 below the panel's top on the new screen, leaving
            // the room its strip needs.
            Assert.Equal(-88f, ((RectTransform)InventoryGui.instance.m_crafting.Find("RecipeList")).offsetMax.y);
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void FiltersMenuOrdersTheRecipesAndKeepsOneItemType() {
            using var game = Bench();
            Assert.Equal("Recipe_Hammer,Recipe_AxeFlint,Recipe_ShieldWood,Recipe_Bow,Recipe_SwordBronze,Recipe_Torch", Recipes(game));
            // Name and Tier reorder the list; the menu marks the active order with a check at the
            // start of its caption.
            game.Run("press PML Recipe search/Filters", "press Choices/Name");
            Assert.Equal("Recipe_SwordBronze,Recipe_Bow,Recipe_AxeFlint,Recipe_Hammer,Recipe_Torch,Recipe_ShieldWood", Recipes(game));
            game.Run("press Choices/Tier");
            Assert.Equal("Recipe_Hammer,Recipe_Torch,Recipe_SwordBronze,Recipe_Bow,Recipe_AxeFlint,Recipe_ShieldWood", Recipes(game));
            Assert.Equal("✓ Station tier", Texts("Choices/Tier/Caption"));
            // Each item-type choice keeps only that type's recipes; Armour has none here, so its
            // expected list is empty, and as the last one pressed it is what the Group setting
            // holds.
            foreach (var (type, recipes) in new[] { ("Swords", "Recipe_SwordBronze"), ("Shields", "Recipe_ShieldWood"), ("Axes", "Recipe_AxeFlint"),
                         ("Ranged", "Recipe_Bow"), ("Tools", "Recipe_Hammer"), ("Armour", "") }) {
                game.Run("press Choices/" + type);
                Assert.Equal(recipes, Recipes(game));
            }
            Assert.Equal(RecipeGroup.Armour, CraftProjects.Group.Value);
            // Escape closes the filters menu, whose title text is then gone, but leaves the
            // inventory open.
            game.Run("key Escape");
            Assert.Equal("", Texts("PML Recipe Filters/Title bar/Title"));
            Assert.True(InventoryGui.IsVisible());
            // All lifts the type filter and a click outside at (1000, 900) closes the menu; the
            // Tier order stays and is written to the preferences file.
            game.Run("press PML Recipe search/Filters", "press Choices/All", "mouse 1000 900", "down 0", "up 0");
            Assert.Equal("", Texts("PML Recipe Filters/Title bar/Title"));
            Assert.Equal("Recipe_Hammer,Recipe_Torch,Recipe_SwordBronze,Recipe_Bow,Recipe_AxeFlint,Recipe_ShieldWood", Recipes(game));
            Assert.Contains("RecipeOrder = Tier", File.ReadAllText(Game.Preferences(game.Folder)));
        }

        [Fact]
        public void HeartedRecipesFillTheCraftListWithBatchesAndMaterialsHeldAndRequired() {
            using var game = Bench();
            var player = Player.m_localPlayer;
            List(game, "Recipe_Hammer", "Recipe_SwordBronze");
            Assert.Equal("Hammer|Bronze sword", Texts("Rows/Favorite/Name"));
            // Material rows sum the needs of every listed recipe and are sorted by name; Available
            // reads held / needed, as with 5 stone held against the hammer's 2.
            Assert.Equal("Wood ×3   ·   Stone ×2|Bronze ×8   ·   Wood ×2   ·   Leather scraps ×2", Texts("Rows/Favorite/Materials"));
            Assert.Equal("Bronze|Leather scraps|Stone|Wood", Texts("Rows/Material"));
            Assert.Equal("0 / 8|2 / 2|5 / 2|10 / 5", Texts("Rows/Available"));
            Assert.Equal("Missing materials · Bronze", Texts("Page/Status"));
            // Plus twice on the first row gives the hammer 3 batches: stone becomes 3 × 2 = 6 and
            // wood 3 × 3 + 2 for the sword = 11.
            game.Run("press Rows/Favorite/Plus", "press Rows/Favorite/Plus", "frame 40");
            Assert.Equal("3|1", Texts("Rows/Favorite/Count"));
            Assert.Equal("0 / 8|2 / 2|5 / 6|10 / 11", Texts("Rows/Available"));
            // Batch counts are kept in the player's custom data under craft-quantities; once the
            // hammer row is back to one batch and removed, that key is gone.
            Assert.Contains("craft-quantities", string.Join(",", player.m_customData.Keys));
            game.Run("press Rows/Favorite/Minus", "press Rows/Favorite/Minus", "press Rows/Favorite/Remove", "frame 40");
            Assert.DoesNotContain("craft-quantities", string.Join(",", player.m_customData.Keys));
            Assert.Equal("Bronze sword", Texts("Rows/Favorite/Name"));
            // The sword is still listed, so selecting it shows the filled heart; pressing it
            // un-hearts it, and the empty list shows its hint.
            game.Run("press Page/Close", "press ListRoot/Recipe_SwordBronze", "frame 2");
            Assert.Equal("♥", Texts("PML Recipe search/Favorite/Caption"));
            game.Run("press PML Recipe search/Favorite", "press PML Projects tab", "frame 40");
            Assert.Equal("Select a recipe and click the heart to save it here.", Texts("Rows/Empty"));
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void CraftAllMovesMissingMaterialsFromTheChestAndCraftsEveryBatch() {
            using var game = Bench(chests: true);
            // The chest, left for the workbench, is no longer in use.
            game.Run("chest Bronze 10", "use chest", "use workbench");
            List(game, "Recipe_SwordBronze", "Recipe_Hammer");
            game.Run("press Rows/Favorite/Plus", "frame 40");
            // With the chest counted, two sword batches need 16 bronze and wood 7, which is 2 × 2
            // for the sword plus 3 for the hammer.
            Assert.Equal("20 / 16|14 / 4|25 / 2|50 / 7", Texts("Rows/Available"));
            // Craft all queues three batches (two swords and a hammer) and turns the button into
            // Cancel while the queue is busy.
            game.Run("press Page/Craft all", "frame 5");
            Assert.True(CraftQueue.Busy);
            Assert.Equal("Crafted 0/3", Texts("Page/Status"));
            Assert.Equal("Cancel", Texts("Page/Craft all/Caption"));
            game.Run("frame 400");
            Assert.Contains("TopLeft: Crafted 3/3", Messages(game));
            Assert.Equal(3, Count(Player.m_localPlayer.GetInventory(), "SwordBronze"));
            Assert.Equal(2, Count(Player.m_localPlayer.GetInventory(), "Hammer"));
            // The player held no bronze (0 / 8 before), so all 16 came from the chest's 20,
            // leaving 4.
            Assert.Equal(4, Count(Chest.GetInventory(), "Bronze"));
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void CraftQueueStopsWithAReason() {
            using var game = Bench(chests: true);
            game.Run("chest Bronze 10");
            List(game, "Recipe_SwordBronze");
            // Going to (60, 60) mid-queue takes the player away from the bench, so after one of
            // the two batches the queue stops and gives the reason.
            game.Run("press Rows/Favorite/Plus", "frame 40", "press Page/Craft all", "frame 90", "goto 60 60", "frame 20");
            Assert.False(CraftQueue.Busy);
            Assert.Contains("TopLeft: Crafted 1/2 · Crafting interrupted", Messages(game));
            // Eight bronze, one sword's worth, is left in the player's inventory.
            Assert.Equal(8, Count(Player.m_localPlayer.GetInventory(), "Bronze"));

            // Back at the bench with a third batch, the needs (24 bronze, 6 leather, 6 wood)
            // outrun the stock, and the status keeps the last run's result ahead of the missing
            // material.
            game.Run("goto 0 0", "use workbench", "press PML Projects tab", "press Rows/Favorite/Plus", "frame 40");
            Assert.Equal("12 / 24|12 / 6|48 / 6", Texts("Rows/Available"));
            Assert.Equal("Crafted 1/2 · Crafting interrupted · Missing materials · Bronze", Texts("Page/Status"));
            // Craft all then starts nothing: CraftQueue.Start on the same orders returns false and
            // the message names the missing material.
            game.Run("press Page/Craft all");
            Assert.False(CraftQueue.Busy);
            Assert.False(CraftQueue.Start(CraftProjects.Entries(Player.m_localPlayer).Select(e => e.Order())));
            Assert.EndsWith("TopLeft: Missing materials · Bronze", Messages(game));

            // Minus brings the list back to two batches; stone is given until the inventory
            // reports no room, so the status ends with Inventory full.
            game.Run("press Rows/Favorite/Minus");
            while (!game.Run("give Stone 50").Contains("no room")) { }
            game.Run("frame 40");
            Assert.Equal("Inventory full", Texts("Page/Status").Split(" · ").Last());
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void NativeCraftButtonUsesChestsInTheRadiusThatTheDedicatedServerHandsToTheClientOrRefuses() {
            // Starts a dedicated server as a child process with detailed logging turned on in its
            // config, so its output carries the handoff lines checked at the end; the client then
            // joins on the same port.
            using var server = new Child("--server 27710", folder => {
                Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
                File.WriteAllText(Path.Combine(folder, "BepInEx", "config", "ellavex.playermaplayers.cfg"), "[Debug]\nDetailedLogging = true\n");
            });
            server.Pump();
            using (var game = new Game(new SessionOptions { JoinPort = 27710, Name = "Astrid" })) {
                var button = InventoryGui.instance.m_craftButton;
                game.Run("use workbench", "press ListRoot/Recipe_SwordBronze", "frame 40");
                // Without chests the sword cannot be crafted; with chests on it can, and the
                // button's tooltip says why, while a radius of 2 leaves the chest out.
                Assert.False(button.interactable);
                CraftProjects.Chests.Value = true;
                game.Run("frame 40");
                Assert.True(button.interactable);
                Assert.Equal("Use nearby chests", button.GetComponent<UITooltip>().m_text);
                CraftProjects.Radius.Value = 2;
                game.Run("frame 40");
                Assert.False(button.interactable);
                // A chest another player has open is left alone.
                CraftProjects.Radius.Value = 10;
                var view = Chest.GetComponent<ZNetView>();
                view.GetZDO().Set("inUse", true);
                game.Run("frame 40");
                Assert.False(button.interactable);
                view.GetZDO().Set("inUse", false);
                game.Run("frame 40");
                Assert.False(Chest.IsOwner());

                // The server owns the chest: it refuses while its plug-in is off (well before the 8 s the client waits), then hands it over.
                void Craft(string until, int frames) {
                    // Presses the native craft button and polls two frames at a time, sleeping 10
                    // ms per round so the server's replies can arrive, until the message shows or
                    // frames / 2 rounds have passed.
                    game.Run("press craftButton");
                    for (var i = 0; i < frames / 2 && !Messages(game).Contains(until); i++) { game.Run("frame 2"); Thread.Sleep(10); }
                    Assert.Contains("TopLeft: " + until, Messages(game));
                }
                server.Run("config [General] Enabled = false");
                // With the server's plug-in off the handoff is declined: nothing is crafted and no
                // bronze reaches the player.
                Craft("Crafted 0/1 · Chest unavailable", 300);
                Assert.Equal(0, Count(Player.m_localPlayer.GetInventory(), "Bronze"));
                server.Run("config [General] Enabled = true");
                // Once it is on, the server hands the chest over: the client owns it, and the
                // craft leaves 2 bronze in it.
                Craft("Crafted 1/1", 600);
                Assert.True(Chest.IsOwner());
                Assert.Equal(2, Count(Chest.GetInventory(), "Bronze"));
                Assert.Empty(Engine.Errors);
            }
            // The server's log must show a declined handoff before a granted one.
            Assert.Matches(@"Crafting chest \d+:\d+ handoff declined[\s\S]*Crafting chest \d+:\d+ handoff granted", server.Output);
        }

        [Fact]
        public void CraftingPanelDragsByItsTitleAndTheCraftListSettingsWindowMovesApart() {
            using var game = Bench();
            var crafting = InventoryGui.instance.m_crafting;
            var before = crafting.position;
            // The panel follows the pointer from the press, though the drag begins past the threshold.
            Drag(game, 540f, 172f, 80f, 82f);
            // A pointer move of (80, 82) in the drag's coordinates moves the panel by (80, -82) in
            // world space, so those coordinates run down the screen; the new place is saved under
            // craft= in the preferences.
            var moved = before + new Vector3(80f, -82f, 0f);
            Assert.Equal(moved, crafting.position);
            var preferences = Game.Preferences(game.Folder);
            Assert.Contains("Positions = craft=", File.ReadAllText(preferences));

            game.Run("press PML Projects tab", "press Page/Settings", "frame 2");
            Assert.Contains("Label \"Edge softness\"", game.Show());
            var window = Game.Drawn(game.Show(), "Window of CraftingWindow");
            // ProjectsX holds -1 until the settings window is dragged and then holds its place.
            Assert.Equal(-1f, CraftProjects.ProjectsX.Value);
            // Dragging the settings window by (120, 125) moves only that window; the crafting
            // panel stays where it was dragged.
            Drag(game, window.x + 100f, window.y + 10f, 120f, 125f);
            Assert.Equal(window.position + new Vector2(120f, 125f), Game.Drawn(game.Show(), "Window of CraftingWindow").position);
            Assert.Equal(moved, crafting.position);
            Assert.NotEqual(-1f, CraftProjects.ProjectsX.Value);
            // Turning on nearby chests brings up the radius slider, which reads 10.
            game.Run("click Use nearby chests");
            Assert.True(CraftProjects.Chests.Value);
            Assert.Contains("Slider \"10\"", game.Show());
            // Escape closes the settings window while CraftingWindow.InBook still reports true.
            game.Run("key Escape");
            Assert.DoesNotContain("Window of CraftingWindow", game.Show());
            Assert.True(CraftingWindow.InBook(InventoryGui.instance));
            Assert.Empty(Engine.Errors);
        }
    }
}
