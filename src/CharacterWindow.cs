using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace PlayerMapLayers;

/// <summary>
/// The character sheet: the character's name and the skills the equipped items train, in an IMGUI
/// window opened with its key or the inventory's tab, docked beside the inventory or placed.
/// </summary>
internal sealed class CharacterWindow : MonoBehaviour
{
    private static CharacterWindow _instance;
    /// <summary>
    /// True while DrawBinding waits for the new shortcut key.
    /// </summary>
    private static bool _listening;
    private bool _open;
    private bool _settings;
    private bool _dragging;
    /// <summary>
    /// Frame in which the sheet closed. BlocksInput stays true for it so the closing key is not
    /// also handled by the game.
    /// </summary>
    private int _release = -1;
    private int _keyFrame = -1;
    private bool _keyTaken;
    private (bool, KeyCode, bool) _walkInputs;
    private Rect _window = new(0f, 0f, 300f, 200f);
    private Rect _screen;
    private CharacterTabGraphic _tab;
    private readonly List<(string Text, bool Item)> _rows = new();
    private readonly List<Skills.SkillType> _skills = new();

    internal static bool Active => _instance && _instance._open;
    internal static bool BlocksInput => _instance && (_instance._open || _instance._release == Time.frameCount);
    internal static bool CapturesPointer => Active &&
        _instance._screen.Contains(new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y));
    /// <summary>
    /// Only on frames the sheet takes a press that the inventory reads as Inventory, Use or Escape.
    /// </summary>
    internal static bool BlocksInventory => _instance && _instance.TakesKey() &&
        (ZInput.GetButtonDown("Inventory") || ZInput.GetButtonDown("Use") || ZInput.GetKeyDown(KeyCode.Escape));

    private static bool Usable => Plugin.IsEnabled && NavigationSettings.CharacterSheet.Value;

    private void Awake() => _instance = this;

    private void OnDestroy()
    {
        if (_tab) Destroy(_tab.gameObject);
        _listening = false;
        Show(false);
        if (_instance == this) _instance = null;
    }

    internal static void BeforePlayerInput(Player player)
    {
        if (_instance && player == Player.m_localPlayer && _instance.TakesKey()) _instance.Show(!_instance._open);
    }

    /// <summary>
    /// Decided once per frame, so the inventory's prefix and the player's see the same answer.
    /// Escape closes; the sheet key toggles while the player takes input, no text field or other
    /// window is busy and no rebind runs.
    /// </summary>
    private bool TakesKey()
    {
        if (_keyFrame == Time.frameCount) return _keyTaken;
        _keyFrame = Time.frameCount;
        Player player = Player.m_localPlayer;
        KeyCode key = Usable ? NavigationSettings.SheetKey.Value : KeyCode.None;
        _keyTaken = _open && ZInput.GetKeyDown(KeyCode.Escape) ||
            key != KeyCode.None && player && !_listening && ZInput.GetKeyDown(key) && !ShortcutGuiFocus.Busy &&
            !ZInput.s_IsRebindActive && HudEditorControls.AllowsSheetShortcut(player.GetComponent<PlayerController>());
        return _keyTaken;
    }

    private void Show(bool open)
    {
        if (_open == open) return;
        _open = open;
        _dragging = false;
        if (!open)
        {
            // Closing ends a key capture; the old key stays.
            _listening = false;
            _release = Time.frameCount;
            _screen = default;
        }
        if (GameCamera.instance) GameCamera.instance.UpdateMouseCapture();
    }

    private void Update()
    {
        // Walk is checked again whenever a setting it depends on changes.
        var walkInputs = (Usable, NavigationSettings.SheetKey.Value, NavigationSettings.KeepManualWalk.Value);
        if (!walkInputs.Equals(_walkInputs))
        {
            _walkInputs = walkInputs;
            WalkBinding.Refresh();
        }
        WalkBinding.Update();
        Player player = Player.m_localPlayer;
        if (_open && (!Usable || !player || player.IsDead())) Show(false);
        InventoryGui gui = InventoryGui.instance;
        bool tab = Usable && player && gui && InventoryGui.IsVisible();
        if (tab && !_tab) _tab = Tab(gui);
        if (_tab && _tab.gameObject.activeSelf != tab) _tab.gameObject.SetActive(tab);
        if (tab) _tab.Display(_open, HudThemeSet.Current.Metal);
    }

    /// <summary>
    /// A chevron tab just outside the top-right corner of the inventory's info panel, the rightmost,
    /// where no other panel covers it; the docked sheet opens past it.
    /// </summary>
    private CharacterTabGraphic Tab(InventoryGui gui)
    {
        var rect = (RectTransform)new GameObject("PML Character sheet", typeof(RectTransform)).transform;
        rect.SetParent(gui.m_info, false);
        rect.anchorMin = rect.anchorMax = Vector2.one;
        rect.pivot = new Vector2(0f, 1f);
        rect.anchoredPosition = new Vector2(2f, -10f);
        rect.sizeDelta = new Vector2(20f, 48f);
        var graphic = rect.gameObject.AddComponent<CharacterTabGraphic>();
        var button = rect.gameObject.AddComponent<Button>();
        button.targetGraphic = graphic;
        button.onClick.AddListener(() => Show(!_open));
        return graphic;
    }

    private void OnGUI()
    {
        Player player = Player.m_localPlayer;
        if (!_open || !player) return;
        // The GUI state is restored in finally, so other IMGUI code sees it unchanged.
        GUISkin skin = GUI.skin;
        Color background = GUI.backgroundColor;
        int depth = GUI.depth;
        try
        {
            GUI.depth = -110;
            GUI.skin = WindowAppearance.Skin(skin, false);
            GUI.backgroundColor = new Color(background.r, background.g, background.b,
                background.a * NavigationSettings.MenuOpacity.Value);
            if (Event.current.type == EventType.Layout) Collect(player);
            _window.height = Mathf.Min(Screen.height - 12f, 44f + 22f * _rows.Count + (_settings ? 214f : 0f));
            if (!_dragging)
                _window.position = NavigationSettings.DockSheet.Value && Dock(out Vector2 beside) ? beside
                    : HudPlacement.At(new Vector2(NavigationSettings.SheetX.Value, NavigationSettings.SheetY.Value), _window.size).position;
            Vector2 before = _window.position;
            _window = GUI.Window(GetInstanceID(), _window, DrawWindow, "", GUI.skin.window);
            if (before != _window.position) _dragging = true;
            _window.x = Mathf.Clamp(_window.x, 0f, Screen.width - _window.width);
            _window.y = Mathf.Clamp(_window.y, 0f, Screen.height - _window.height);
            if (_open) _screen = _window;
            // A moved sheet stays where it was dropped and no longer docks.
            if (_dragging && !Input.GetMouseButton(0))
            {
                NavigationSettings.DockSheet.Value = false;
                Vector2 anchor = HudPlacement.Anchor(_window);
                NavigationSettings.SheetX.Value = anchor.x;
                NavigationSettings.SheetY.Value = anchor.y;
                _dragging = false;
            }
        }
        finally
        {
            GUI.skin = skin;
            GUI.backgroundColor = background;
            GUI.depth = depth;
        }
    }

    /// <summary>
    /// One row per equipped item, each followed by the level lines of the skills it trains.
    /// </summary>
    private void Collect(Player player)
    {
        _rows.Clear();
        Inventory inventory = player.GetInventory();
        if (!NavigationSettings.ShowEquipmentSkills.Value || inventory == null) return;
        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
        {
            if (item == null || !item.m_equipped) continue;
            _rows.Add((Localization.instance.Localize(item.m_shared.m_name), true));
            EquipmentSkills.Collect(item, _skills);
            foreach (Skills.SkillType skill in _skills) _rows.Add((EquipmentSkills.LevelLine(player, skill), false));
        }
    }

    /// <summary>
    /// Right of the inventory's own panels, past the tab, or left of them when the screen ends
    /// first. False while the inventory is hidden.
    /// </summary>
    private bool Dock(out Vector2 position)
    {
        position = default;
        InventoryGui gui = InventoryGui.instance;
        if (!gui || !InventoryGui.IsVisible()) return false;
        Transform root = gui.m_inventoryRoot;
        var corners = new Vector3[4];
        float left = float.PositiveInfinity, right = float.NegativeInfinity, top = float.PositiveInfinity;
        foreach (Transform child in root)
        {
            if (!child.gameObject.activeSelf || child is not RectTransform panel ||
                !CharacterSheetInventoryInput.Owns(child, root)) continue;
            panel.GetWorldCorners(corners);
            left = Mathf.Min(left, corners[0].x);
            right = Mathf.Max(right, corners[2].x);
            // World corners count from the bottom, IMGUI from the top.
            top = Mathf.Min(top, Screen.height - corners[1].y);
        }
        if (right < left) return false;
        float x = right + 26f + _window.width <= Screen.width ? right + 26f : left - 8f - _window.width;
        position = new Vector2(Mathf.Max(0f, x), Mathf.Clamp(top, 0f, Screen.height - _window.height));
        return true;
    }

    private void DrawWindow(int id)
    {
        // The title strip matches the plug-in's other windows; a button press ends this event.
        if (WindowControls.Header(_window.width, Player.m_localPlayer.GetPlayerName(), ref _settings, () => Show(false))) return;
        foreach (var (text, item) in _rows) GUILayout.Label(item ? text : "    " + text);
        if (_settings)
        {
            WindowAppearance.CompactChoice();
            DrawBinding();
        }
        WindowControls.Drag(_window.width);
    }

    /// <summary>
    /// The sheet's settings row: its key, docking, equipment skills and where Walk went.
    /// </summary>
    internal static void DrawBinding()
    {
        KeyCode key = NavigationSettings.SheetKey.Value;
        GUILayout.BeginHorizontal();
        GUILayout.Label(L10n.Pick("Shortcut", "Raccourci"), GUILayout.Width(106f));
        if (GUILayout.Button(_listening ? L10n.Pick("Press a key…", "Appuie sur une touche…") : key.ToString()))
            _listening = !_listening;
        GUILayout.EndHorizontal();
        Event current = Event.current;
        if (_listening && current.type == EventType.KeyDown && current.keyCode != KeyCode.None)
        {
            // Escape cancels; Backspace or Delete leaves only the inventory tab.
            if (current.keyCode != KeyCode.Escape)
                NavigationSettings.SheetKey.Value = current.keyCode is KeyCode.Backspace or KeyCode.Delete
                    ? KeyCode.None : current.keyCode;
            _listening = false;
            current.Use();
        }
        NavigationSettings.DockSheet.Value = GUILayout.Toggle(NavigationSettings.DockSheet.Value,
            L10n.Pick("Dock beside inventory", "Ancrer à côté de l’inventaire"));
        NavigationSettings.ShowEquipmentSkills.Value = GUILayout.Toggle(NavigationSettings.ShowEquipmentSkills.Value,
            L10n.Pick("Equipped item skills", "Compétences de l’équipement"));
        GUILayout.Label(L10n.Pick("Walk: ", "Marche : ") + WalkBinding.DisplayName);
        if (key == KeyCode.C && WalkBinding.WalkKeepsC)
            GUILayout.Label(L10n.Pick("C also toggles walking.", "C bascule aussi la marche."));
        NavigationSettings.KeepManualWalk.Value = GUILayout.Toggle(NavigationSettings.KeepManualWalk.Value,
            L10n.Pick("Keep my own Walk key", "Garder ma touche de marche"));
    }
}
