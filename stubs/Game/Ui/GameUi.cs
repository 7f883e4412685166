// Stand-in for the game's GUI scene: builds the HUD, inventory, pause menu, build menu, enemy labels, messages and chat, and runs their host commands.
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace StandIn {
    public static class GameUi {
        public static readonly string[] Commands = { "build", "messages", "recipes", "binding NAME", "rebind NAME (then press a key)" };
        static TMP_FontAsset s_font;
        static Sprite s_button, s_panel, s_crafting, s_wood, s_track, s_handle;
        static readonly Vector4 Sliced = new Vector4(8, 8, 8, 8);

        /// <summary>The game's screen-covering canvas ("_GameMain"); the map and other screens may be put under it.</summary>
        public static RectTransform Root { get; private set; }

        /// <summary>Creates the game's input and GUI for the local player (not on a dedicated server).</summary>
        public static void Build(SessionOptions options) {
            if (options.Dedicated) return;
            ZInput.Initialize();
            // This font asset is only a named, empty ScriptableObject with no glyphs or atlas,
            // unlike the game's font, which is a loaded asset.
            if (!s_font) s_font = Asset<TMP_FontAsset>("AveriaSerifLibre-Bold SDF");
            if (!s_button) {
                s_button = Art("button", new Color32(120, 90, 60, 255), Sliced);
                s_panel = Art("panel_bkg", new Color32(40, 32, 26, 230), Sliced);
                s_crafting = Art("crafting_panel_bkg", new Color32(90, 70, 50, 240), Sliced);
                s_wood = Art("woodpanel_playerinventory", new Color32(100, 78, 55, 240), Sliced);
                s_track = Art("Background", new Color32(60, 50, 40, 255), Sliced);
                s_handle = Art("UISprite", new Color32(200, 170, 120, 255), Sliced);
            }
            if (!EventSystem.current) new GameObject("EventSystem", typeof(EventSystem));
            var main = new GameObject("_GameMain", typeof(RectTransform));
            main.SetActive(false);
            main.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            main.AddComponent<Console>();
            var audio = main.AddComponent<AudioMan>();
            audio.m_masterMixer = new AudioMixer("Master", "Master", "Music", "SFX", "GUI");
            audio.m_guiMixer = audio.m_masterMixer.FindMatchingGroups("GUI")[0];
            Root = (RectTransform)main.transform;
            BuildHud();
            BuildEnemyHud();
            BuildMessages();
            BuildInventory();
            BuildMenu();
            BuildChat();
            main.SetActive(true);
        }

        /// <summary>The UI commands; null for any other command.</summary>
        public static string Run(string command, string[] args) {
            switch (command) {
                case "build":
                    if (!Hud.instance) return "no HUD";
                    Hud.instance.m_buildUi.OpenBuildMenu();
                    return Hud.IsPieceSelectionVisible()
                        ? "build menu: " + string.Join(", ", Hud.instance.m_buildUi.m_pieceContent.GetComponentsInChildren<BuildUiPieceButton>().Select(b => b.name))
                        : "no build tool in hand";
                case "messages":
                    return !MessageHud.instance || MessageHud.instance.m_shown.Count == 0 ? "no messages" : string.Join("\n", MessageHud.instance.m_shown);
                case "recipes":
                    if (!InventoryGui.IsVisible()) return "the inventory is closed";
                    var list = InventoryGui.instance.m_recipeListRoot.Cast<Transform>().Where(t => t.gameObject.activeSelf)
                        .OrderByDescending(t => ((RectTransform)t).anchoredPosition.y)
                        .Select(t => (t.Find("selected").gameObject.activeSelf ? "> " : "  ") + t.name + " (" + t.Find("name").GetComponent<TMP_Text>().text + ")");
                    return (InventoryGui.instance.InCraftTab() ? "craft tab" : "upgrade tab") + "\n" + string.Join("\n", list);
                case "binding":
                    return args.Length == 1 && ZInput.instance?.GetButtonDef(args[0]) is { } def ? args[0] + " = " + def.GetActionPath(true) : "binding NAME (a ZInput button)";
                case "rebind":
                    if (args.Length != 1 || !(ZInput.instance?.GetButtonDef(args[0]) is { } button)) return "rebind NAME (a ZInput button)";
                    ZInput.s_IsRebindActive = true;
                    button.ButtonAction.PerformInteractiveRebinding(0).WithCancelingThrough("<Keyboard>/escape")
                        .OnComplete(op => { ZInput.instance.ApplyRebind(op); op.Dispose(); })
                        .OnCancel(op => { ZInput.s_IsRebindActive = false; op.Dispose(); }).Start();
                    return "rebinding " + args[0] + ": press a key";
                default:
                    return null;
            }
        }

        static T Asset<T>(string name) where T : ScriptableObject {
            var asset = ScriptableObject.CreateInstance<T>();
            asset.name = name;
            return asset;
        }

        /// <summary>A sprite of one colour named like the game's artwork; a border makes it sliced.</summary>
        internal static Sprite Art(string name, Color32 color, Vector4 border = default) {
            var texture = new Texture2D(32, 32) { name = name };
            texture.SetPixels32(Enumerable.Repeat(color, 32 * 32).ToArray());
            texture.Apply();
            var sprite = Sprite.Create(texture, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect, border);
            sprite.name = name;
            return sprite;
        }

        internal static RectTransform Rect(string name, Transform parent, Vector2 anchor, Vector2 pivot, Vector2 position, Vector2 size) {
            var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rect.SetParent(parent, false);
            rect.anchorMin = rect.anchorMax = anchor;
            rect.pivot = pivot;
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            return rect;
        }

        /// <summary>A rect filling its parent, inset by the margins; its pivot at the centre unless given.</summary>
        internal static RectTransform Stretch(string name, Transform parent, float left = 0, float bottom = 0, float right = 0, float top = 0, Vector2? pivot = null) {
            var rect = Rect(name, parent, Vector2.zero, pivot ?? new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
            rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(left, bottom);
            rect.offsetMax = new Vector2(-right, -top);
            return rect;
        }

        static Image Image(RectTransform rect, Sprite sprite, Color color) {
            var image = rect.gameObject.AddComponent<Image>();
            image.sprite = sprite;
            image.type = sprite ? UnityEngine.UI.Image.Type.Sliced : UnityEngine.UI.Image.Type.Simple;
            image.color = color;
            return image;
        }

        static TMP_Text Text(RectTransform rect, string text, float size, TextAlignmentOptions alignment = TextAlignmentOptions.MidlineLeft) {
            var label = rect.gameObject.AddComponent<TextMeshProUGUI>();
            label.font = s_font;
            label.fontSize = size;
            label.alignment = alignment;
            label.color = new Color(1f, 0.95f, 0.85f);
            label.text = text;
            return label;
        }

        /// <summary>An empty text of the game's font and colour on a new rect.</summary>
        internal static TMP_Text Label(string name, Transform parent, Vector2 anchor, Vector2 pivot, Vector2 position, Vector2 size, float fontSize,
            TextAlignmentOptions alignment = TextAlignmentOptions.MidlineLeft) =>
            Text(Rect(name, parent, anchor, pivot, position, size), "", fontSize, alignment);

        /// <summary>A game button: sliced image, label, text colour and sounds.</summary>
        static Button Button(string name, Transform parent, string caption, Vector2 anchor, Vector2 pivot, Vector2 position, Vector2 size) {
            var rect = Rect(name, parent, anchor, pivot, position, size);
            var button = rect.gameObject.AddComponent<Button>();
            button.targetGraphic = Image(rect, s_button, Color.white);
            Text(Stretch("Text", rect), caption, 18, TextAlignmentOptions.Center).color = new Color(1f, 0.75f, 0.3f);
            rect.gameObject.AddComponent<ButtonTextColor>();
            rect.gameObject.AddComponent<ButtonSfx>();
            return button;
        }

        /// <summary>A bar track (bkg, darken, slow and fast bars, border) with its value text.</summary>
        static void Track(RectTransform track, string id, Color color, out GuiBar fast, out GuiBar slow, out TMP_Text text) {
            Image(Stretch("bkg", track), s_panel, Color.white);
            Image(Stretch("darken", track), null, new Color(0f, 0f, 0f, 0.4f));
            slow = Bar(track, id + "_slow", new Color(1f, 1f, 1f, 0.5f), true);
            fast = Bar(track, id + "_fast", color, false);
            Image(Stretch("border", track), null, new Color(0f, 0f, 0f, 0.2f));
            text = Text(Stretch(id + "Text", track), "", 14, TextAlignmentOptions.Center);
        }

        static GuiBar Bar(RectTransform track, string name, Color color, bool smooth) {
            var rect = Stretch(name, track, 2, 2, 2, 2);
            var fill = Rect("bar", rect, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), Vector2.zero, track.sizeDelta - new Vector2(4, 4));
            Image(fill, null, color);
            var bar = rect.gameObject.AddComponent<GuiBar>();
            bar.m_bar = fill;
            bar.m_smoothDrain = smooth;
            return bar;
        }

        static RectTransform Panel(string name, Transform parent, Vector2 y, float height, out Animator animator) {
            var rect = Rect(name, parent, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), y, new Vector2(320, height));
            rect.gameObject.AddComponent<CanvasGroup>();
            animator = rect.gameObject.AddComponent<Animator>();
            return rect;
        }

        static void BuildHud() {
            var hudObject = Stretch("Hud", Root);
            var hud = hudObject.gameObject.AddComponent<Hud>();
            var root = Stretch("hudroot", hudObject);
            hud.m_rootObject = root.gameObject;

            var health = hud.m_healthPanel = Rect("healthpanel", root, Vector2.zero, Vector2.zero, new Vector2(20, 20), new Vector2(250, 140));
            var track = Rect("Health", health, Vector2.zero, Vector2.zero, new Vector2(60, 10), new Vector2(180, 26));
            Track(track, "health", new Color(0.8f, 0.1f, 0.1f), out hud.m_healthBarFast, out hud.m_healthBarSlow, out hud.m_healthText);
            Image(Rect("healthicon", health, Vector2.zero, Vector2.zero, new Vector2(10, 6), new Vector2(40, 40)), null, Color.red);
            Image(Rect("foodicon", health, Vector2.zero, Vector2.zero, new Vector2(10, 60), new Vector2(30, 30)), null, Color.white);
            Image(Rect("foodicon (1)", health, Vector2.zero, Vector2.zero, new Vector2(10, 95), new Vector2(30, 30)), null, Color.white);
            hud.m_foodIcons = new Image[3];
            hud.m_foodTime = new TMP_Text[3];
            for (var i = 0; i < 3; i++) {
                var row = Rect("food" + i, health, Vector2.zero, Vector2.zero, new Vector2(60 + i * 60, 50), new Vector2(54, 80));
                hud.m_foodIcons[i] = Image(Rect("foodicon", row, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), Vector2.zero, new Vector2(40, 40)), null, Color.white);
                hud.m_foodTime[i] = Label("time", row, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), Vector2.zero, new Vector2(54, 20), 14, TextAlignmentOptions.Center);
            }
            hud.m_staminaBar2Root = Panel("staminapanel", root, new Vector2(0, 110), 20, out hud.m_staminaAnimator);
            Track(hud.m_staminaBar2Root, "stamina", new Color(1f, 0.8f, 0.1f), out hud.m_staminaBar2Fast, out hud.m_staminaBar2Slow, out hud.m_staminaText);
            hud.m_eitrBarRoot = Panel("EitrPanel", root, new Vector2(0, 140), 20, out hud.m_eitrAnimator);
            Track(hud.m_eitrBarRoot, "eitr", new Color(0.6f, 0.3f, 1f), out hud.m_eitrBarFast, out hud.m_eitrBarSlow, out hud.m_eitrText);
            hud.m_adrenalineBarRoot = Panel("AdrenalinePanel", root, new Vector2(0, 170), 20, out hud.m_adrenalineAnimator);
            Track(hud.m_adrenalineBarRoot, "adrenaline", new Color(1f, 0.4f, 0.1f), out hud.m_adrenalineBarFast, out hud.m_adrenalineBarSlow, out hud.m_adrenalineText);
            hud.m_gpRoot = Rect("GuardianPower", root, Vector2.zero, Vector2.zero, new Vector2(280, 20), new Vector2(60, 60));
            Image(Rect("Icon", hud.m_gpRoot, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(50, 50)), null, Color.white).enabled = false;

            hud.m_statusEffectListRoot = Rect("StatusEffects", root, Vector2.one, Vector2.one, new Vector2(-250, -20), new Vector2(440, 70));
            var template = hud.m_statusEffectTemplate = Rect("SE_Template", hud.m_statusEffectListRoot, new Vector2(0, 1), new Vector2(0, 1), Vector2.zero, new Vector2(50, 70));
            template.gameObject.SetActive(false);
            Image(Rect("Icon", template, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), Vector2.zero, new Vector2(40, 40)), null, Color.white);
            Label("Name", template, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0, 14), new Vector2(80, 16), 12, TextAlignmentOptions.Center);
            Label("TimeText", template, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), Vector2.zero, new Vector2(60, 14), 12, TextAlignmentOptions.Center);

            // The hotkey bar is only a background image here, with no slots and no HotkeyBar
            // component as the game has.
            Image(Rect("HotKeyBar", root, new Vector2(0, 1), new Vector2(0, 1), new Vector2(20, -20), new Vector2(560, 70)), s_panel, Color.white);
            Image(Rect("crosshair", root, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(16, 16)), null, Color.white);
            Image(Rect("staggerbar", Stretch("staggerpanel", root), new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0, 200), new Vector2(200, 8)), null, Color.yellow);
            Label("KeyHints", root, new Vector2(1, 0), new Vector2(1, 0), new Vector2(-20, 20), new Vector2(300, 100), 14, TextAlignmentOptions.MidlineRight);
            Image(Rect("SaveIcon", root, Vector2.one, Vector2.one, new Vector2(-20, -110), new Vector2(40, 40)), null, Color.white).enabled = false;
            BuildBuildMenu(hud, root);
        }

        static void BuildBuildMenu(Hud hud, RectTransform root) {
            var menuObject = Stretch("BuildUIV2", root);
            var menu = hud.m_buildUi = menuObject.gameObject.AddComponent<BuildUi>();
            var bar = Rect("bar", menuObject, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(720, 520));
            menu.m_bar = bar.gameObject;
            var window = Stretch("SelectionWindow", bar);
            Image(Stretch("Bkg", window), s_wood, Color.white);
            var tabs = Stretch("Tabs", Rect("TabContainer", window, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), Vector2.zero, new Vector2(720, 44)));
            menu.m_tabs = new[] { "Misc", "Crafting", "Building", "Furniture" }.Select((name, i) =>
                Button(name, tabs, name, new Vector2(0, 1), new Vector2(0, 1), new Vector2(10 + i * 130, -6), new Vector2(124, 34))).ToArray();
            var view = Stretch("Scroll View", window, 10, 10, 34, 50);
            var scroll = view.gameObject.AddComponent<ScrollRect>();
            var viewport = Stretch("Viewport", view);
            viewport.gameObject.AddComponent<RectMask2D>();
            scroll.viewport = viewport;
            scroll.horizontal = false;
            scroll.content = menu.m_pieceContent = Rect("Content", viewport, new Vector2(0, 1), new Vector2(0, 1), Vector2.zero, new Vector2(676, 0));
            scroll.verticalScrollbar = Scrollbar(window, "Scrollbar Vertical", new Vector2(-10, -20), 440);
            var button = Rect("PieceButton", menuObject, new Vector2(0, 1), new Vector2(0, 1), Vector2.zero, new Vector2(60, 60));
            button.gameObject.SetActive(false);
            button.gameObject.AddComponent<Button>().targetGraphic = Image(button, s_button, Color.white);
            menu.m_pieceButtonPrefab = button.gameObject.AddComponent<BuildUiPieceButton>();
            menu.m_pieceButtonPrefab.m_icon = Image(Stretch("Piece Icon", button, 6, 6, 6, 6), null, Color.white);
            menu.m_pieceButtonPrefab.m_selected = Image(Stretch("Selected", button), null, new Color(1f, 0.8f, 0.3f, 0.4f)).gameObject;
            menu.m_pieceButtonPrefab.m_selected.SetActive(false);

            menuObject.gameObject.SetActive(false);

            hud.m_buildHud = Stretch("BuildHud", root).gameObject;
            var info = Rect("SelectedInfo", hud.m_buildHud.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0, -20), new Vector2(420, 110));
            Image(info, s_panel, Color.white);
            hud.m_buildIcon = Image(Rect("Icon", info, new Vector2(0, 1), new Vector2(0, 1), new Vector2(10, -10), new Vector2(50, 50)), null, Color.white);
            hud.m_buildSelection = Label("Name", info, new Vector2(0, 1), new Vector2(0, 1), new Vector2(70, -10), new Vector2(340, 30), 20);
            hud.m_pieceDescription = Label("Description", info, new Vector2(0, 1), new Vector2(0, 1), new Vector2(70, -44), new Vector2(340, 60), 14);
            hud.m_buildHud.SetActive(false);
        }

        static Scrollbar Scrollbar(RectTransform parent, string name, Vector2 position, float height) {
            var rect = Rect(name, parent, new Vector2(1f, 0.5f), new Vector2(1f, 0.5f), position, new Vector2(16, height));
            var scrollbar = rect.gameObject.AddComponent<Scrollbar>();
            scrollbar.targetGraphic = Image(rect, s_track, Color.white);
            scrollbar.direction = UnityEngine.UI.Scrollbar.Direction.BottomToTop;
            scrollbar.handleRect = Stretch("Handle", Stretch("Sliding Area", rect));
            Image(scrollbar.handleRect, s_handle, Color.white);
            return scrollbar;
        }

        static void BuildEnemyHud() {
            var enemy = Stretch("EnemyHud", Root).gameObject.AddComponent<EnemyHud>();
            enemy.m_hudRoot = Stretch("HudRoot", enemy.transform).gameObject;
            enemy.m_baseHud = Creature(enemy.transform, "BaseHud", 160);
            enemy.m_baseHudBoss = Creature(enemy.transform, "BaseHudBoss", 420);
        }

        static GameObject Creature(Transform parent, string name, float width) {
            var rect = Rect(name, parent, Vector2.zero, new Vector2(0.5f, 0f), Vector2.zero, new Vector2(width, 40));
            Label("Name", rect, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), Vector2.zero, new Vector2(width, 22), 16, TextAlignmentOptions.Center);
            Image(Rect("Health", rect, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), Vector2.zero, new Vector2(width - 20, 8)), null, Color.red);
            rect.gameObject.SetActive(false);
            return rect.gameObject;
        }

        static void BuildMessages() {
            var messages = Stretch("MessageHud", Root).gameObject.AddComponent<MessageHud>();
            var topLeft = Rect("TopLeft", messages.transform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(20, -110), new Vector2(520, 40));
            messages.m_messageText = Text(Stretch("Text", topLeft), "", 18);
            messages.m_messageCenterText = Label("CenterText", messages.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0, 200), new Vector2(900, 60), 28, TextAlignmentOptions.Center);
            messages.m_messageText.gameObject.SetActive(false);
            messages.m_messageCenterText.gameObject.SetActive(false);
        }

        static void BuildInventory() {
            var screen = Stretch("Inventory_screen", Root);
            var gui = screen.gameObject.AddComponent<InventoryGui>();
            var root = gui.m_inventoryRoot = Stretch("root", screen);
            root.gameObject.SetActive(false);
            var top = new Vector2(0.5f, 1f);
            gui.m_player = Rect("Player", root, top, top, new Vector2(150, -120), new Vector2(600, 320));
            Image(Stretch("Bkg", gui.m_player), s_wood, Color.white);
            // The player's and the container's items are each shown as one block of text in this
            // stub, unlike the game, which lays them out as grids of item slots.
            gui.m_playerItems = Text(Stretch("Items", gui.m_player, 16, 16, 16, 16), "", 16, TextAlignmentOptions.TopLeft);
            gui.m_info = Rect("Info", root, top, top, new Vector2(540, -120), new Vector2(160, 320));
            Image(Stretch("Bkg", gui.m_info), s_wood, Color.white);
            gui.m_container = Rect("Container", root, top, top, new Vector2(150, -460), new Vector2(600, 320));
            Image(Stretch("Bkg", gui.m_container), s_wood, Color.white);
            gui.m_containerName = Label("Name", gui.m_container, top, top, new Vector2(0, -8), new Vector2(560, 28), 20, TextAlignmentOptions.Center);
            gui.m_containerItems = Text(Stretch("Items", gui.m_container, 16, 16, 16, 40), "", 16, TextAlignmentOptions.TopLeft);
            gui.m_container.gameObject.SetActive(false);

            var crafting = gui.m_crafting = Rect("Crafting", root, new Vector2(0, 1), new Vector2(0, 1), new Vector2(60, -120), new Vector2(620, 680));
            Image(Stretch("Bkg", crafting), s_crafting, Color.white);
            var tabs = Rect("TabsButtons", crafting, new Vector2(0, 1), new Vector2(0, 0), new Vector2(16, 2), new Vector2(400, 40));
            gui.m_tabCraft = Button("Craft", tabs, "Craft", new Vector2(0, 1), new Vector2(0, 1), Vector2.zero, new Vector2(130, 40));
            gui.m_tabUpgrade = Button("Upgrade", tabs, "Upgrade", new Vector2(0, 1), new Vector2(0, 1), new Vector2(136, 0), new Vector2(130, 40));
            gui.m_tabCraft.interactable = false;
            var list = Stretch("RecipeList", crafting, 16, 80, 0, 56);
            list.anchorMax = new Vector2(0.45f, 1f);
            var recipes = Stretch("Recipes", list, 0, 0, 18, 0);
            recipes.gameObject.AddComponent<RectMask2D>();
            var recipeScroll = recipes.gameObject.AddComponent<ScrollRect>();
            recipeScroll.horizontal = false;
            recipeScroll.viewport = recipes;
            recipeScroll.content = gui.m_recipeListRoot = Rect("ListRoot", recipes, new Vector2(0, 1), new Vector2(0, 1), Vector2.zero, new Vector2(250, 0));
            gui.m_recipeListRoot.anchorMax = Vector2.one;
            gui.m_recipeListRoot.sizeDelta = Vector2.zero;
            recipeScroll.verticalScrollbar = gui.m_recipeListScroll = Scrollbar(list, "scrollbar", Vector2.zero, 540);
            gui.m_recipeListScroll.GetComponent<RectTransform>().anchorMin = new Vector2(1f, 0f);
            gui.m_recipeListScroll.GetComponent<RectTransform>().anchorMax = Vector2.one;
            gui.m_recipeListScroll.GetComponent<RectTransform>().sizeDelta = new Vector2(16, 0);

            var detail = Stretch("Decription", crafting, 0, 80, 16, 56);
            detail.anchorMin = new Vector2(0.47f, 0f);
            Image(detail, s_panel, Color.white);
            gui.m_recipeIcon = Image(Rect("Icon", detail, new Vector2(0, 1), new Vector2(0, 1), new Vector2(10, -10), new Vector2(64, 64)), null, Color.white);
            gui.m_recipeName = Label("Name", detail, new Vector2(0, 1), new Vector2(0, 1), new Vector2(84, -10), new Vector2(220, 30), 22);
            gui.m_recipeDecription = Label("Description", detail, new Vector2(0, 1), new Vector2(0, 1), new Vector2(10, -84), new Vector2(300, 200), 15);
            gui.m_recipeDecription.alignment = TextAlignmentOptions.TopLeft;
            var requirements = Rect("requirements", detail, new Vector2(0, 0), new Vector2(0, 0), new Vector2(10, 10), new Vector2(300, 100));
            gui.m_recipeRequirementList = Enumerable.Range(0, 4).Select(i => {
                var element = Rect("res_bkg", requirements, Vector2.zero, Vector2.zero, new Vector2(i * 75, 0), new Vector2(70, 100));
                Image(element, s_panel, Color.white);
                Image(Rect("res_icon", element, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0, -6), new Vector2(40, 40)), null, Color.white);
                Label("res_name", element, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0, 26), new Vector2(70, 24), 12, TextAlignmentOptions.Center);
                Label("res_amount", element, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0, 4), new Vector2(70, 22), 16, TextAlignmentOptions.Center).color = Color.white;
                return element.gameObject;
            }).ToArray();

            var tooltip = Rect("InventoryTooltip", screen, new Vector2(0.5f, 0.5f), new Vector2(0f, 1f), Vector2.zero, new Vector2(280, 90));
            Image(tooltip, s_panel, Color.white);
            Label("Topic", tooltip, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0, -6), new Vector2(260, 26), 18, TextAlignmentOptions.Center);
            Label("Text", tooltip, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0, 6), new Vector2(260, 54), 14);
            tooltip.gameObject.SetActive(false);
            gui.m_craftButton = Button("craftButton", crafting, "Craft", new Vector2(1, 0), new Vector2(1, 0), new Vector2(-16, 16), new Vector2(220, 52));
            gui.m_craftButton.gameObject.AddComponent<UITooltip>().m_tooltipPrefab = tooltip.gameObject;
            gui.m_variantButton = Button("VariantButton", crafting, "Variant", new Vector2(1, 0), new Vector2(1, 0), new Vector2(-246, 16), new Vector2(120, 52));
            gui.m_variantButton.gameObject.SetActive(false);

            var element = Rect("RecipeElement", screen, new Vector2(0, 1), new Vector2(0.5f, 1f), Vector2.zero, new Vector2(0, gui.m_recipeListSpace - 2));
            element.anchorMax = Vector2.one;
            element.gameObject.AddComponent<Button>().targetGraphic = Image(element, s_button, new Color(1f, 1f, 1f, 0.3f));
            Image(Rect("icon", element, new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(4, 0), new Vector2(24, 24)), null, Color.white);
            Text(Stretch("name", element, 34, 0, 4, 0), "", 16);
            Image(Stretch("selected", element), null, new Color(1f, 0.8f, 0.3f, 0.3f)).gameObject.SetActive(false);
            element.gameObject.SetActive(false);
            gui.m_recipeElementPrefab = element.gameObject;
        }

        static void BuildMenu() {
            var menu = Stretch("Menu", Root).gameObject.AddComponent<Menu>();
            var root = Stretch("MenuRoot", menu.transform);
            menu.m_root = root.gameObject;
            Image(root, null, new Color(0f, 0f, 0f, 0.5f));
            var panel = Rect("Menu", root, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(360, 320));
            Image(panel, s_wood, Color.white);
            var center = new Vector2(0.5f, 1f);
            menu.m_continueButton = Button("Continue", panel, "Continue", center, center, new Vector2(0, -30), new Vector2(300, 50));
            menu.m_settingsButton = Button("Settings", panel, "Settings", center, center, new Vector2(0, -90), new Vector2(300, 50));
            menu.m_logoutButton = Button("Logout", panel, "Logout", center, center, new Vector2(0, -150), new Vector2(300, 50));
            root.gameObject.SetActive(false);
        }

        static void BuildChat() {
            var chat = Stretch("Chat", Root).gameObject.AddComponent<Chat>();
            chat.m_chatWindow = Rect("Chat_box", chat.transform, Vector2.zero, Vector2.zero, new Vector2(20, 230), new Vector2(500, 300));
            // The chat here is only a window with a background, without the game's input field or
            // message text.
            Image(Stretch("bkg", chat.m_chatWindow), s_panel, new Color(1f, 1f, 1f, 0.3f));
        }
    }
}
