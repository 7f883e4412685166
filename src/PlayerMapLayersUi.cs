/*
 * Draws a scaled IMGUI panel over the large map and keeps the game map from reacting to clicks
 * aimed at it. Update watches the map opening and closing to start and end a map session, and
 * OnGUI draws either a compact open button or a draggable window with GPS, exploration, sharing
 * and settings pages. The static methods reach the live component through the shared instance, so
 * map code can ask whether the pointer is over this UI. Clicks handled here record the current
 * frame, and that frame number tells the input check to block the map for the rest of the frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.EventSystems;

namespace PlayerMapLayers;

/// <summary>
/// Single on-screen component; Awake registers it as the static instance that the static input and
/// display methods act on.
/// </summary>
internal sealed class PlayerMapLayersUi : MonoBehaviour
{
    /// <summary>
    /// Logical-space rectangle, before GUI scaling, for the collapsed button; the same rect is used
    /// both to draw it and to hit-test it in ShouldBlockMapMouseInput.
    /// </summary>
    private static readonly Rect CompactButtonRect = new Rect(28f, 80f, 155f, 30f);
    /// <summary>
    /// Only the starting size; OnGUI recomputes width, height and position every frame before
    /// drawing.
    /// </summary>
    private Rect _window = new Rect(28f, 80f, 480f, 735f);
    private float _layerListHeight = 210f;

    /// <summary>
    /// Owns map pin palette resources; synced every LateUpdate and released in OnDestroy.
    /// </summary>
    private readonly MapPinPalette _pinPalette = new MapPinPalette();
    private static PlayerMapLayersUi _instance;
    private Vector2 _contentScroll;
    private Vector2 _layerScroll;
    private Vector2 _localPinScroll;
    private Vector2 _ownerScroll;
    private GUIStyle _titleStyle;
    private GUIStyle _smallStyle;
    private GUIStyle _statusStyle;
    private GUIStyle _centerStyle;
    /// <summary>
    /// These two fields are cache keys for BuildStyles; styles are rebuilt when either differs from
    /// the current frame.
    /// </summary>
    private bool _stylesUseParchment;
    private GUISkin _styledSkin;
    /// <summary>
    /// Which instrument's appearance settings are shown: "compass", "clock" or "altimeter".
    /// </summary>
    private string _appearance = "compass";
    /// <summary>
    /// Frame number in which a click here was consumed; -1 never equals a real frame count, so
    /// nothing is blocked at startup.
    /// </summary>
    private int _consumedClickFrame = -1;
    private Section _section;
    /// <summary>
    /// Unscaled time until which a large-map opening counts as caused by the map key; 0 means no
    /// pending key press.
    /// </summary>
    private float _mapKeyOpenDeadline;
    /// <summary>
    /// Large-map state from the previous Update, used to detect open and close edges.
    /// </summary>
    private bool _largeMapWasOpen;
    private bool _panelVisible;
    private Page _page;
    private MapRouteGraphic _routeGraphic;
    private MapRouteGraphic _miniRouteGraphic;
    /// <summary>
    /// True while the window sits where the user dragged it instead of at its saved anchor.
    /// </summary>
    private bool _draggedPanel;
    /// <summary>
    /// True while the current large-map opening belongs to this panel, either from the map key or
    /// from ShowPanel.
    /// </summary>
    private bool _mapSession;

    private enum Page
    {
        Route,
        Exploration,
        Sharing,
        Settings
    }

    private enum Section
    {
        Home,
        Map,
        Navigation,
        Hud,
        Character,
        Alerts
    }

    /// <summary>
    /// Parallel to ColorKeys: the entry at each index is the hex value for the localisation key at
    /// the same index, so both arrays must stay the same length and order.
    /// </summary>
    private static readonly string[] ColorValues =
    {
        "#56B4E9", "#E69F00", "#009E73", "#CC79A7", "#D55E00",
        "#0072B2", "#F0E442", "#8E5BD9", "#00B8A9", "#7CB342", "#E0E0E0"
    };

    private static readonly string[] ColorKeys =
    {
        "color_sky", "color_orange", "color_green", "color_pink", "color_red",
        "color_blue", "color_yellow", "color_purple", "color_turquoise", "color_lime", "color_white"
    };

    /// <summary>
    /// Logical window widths under 360 give two columns of theme choices; wider windows give three.
    /// </summary>
    private int MarkerColumns => _window.width < 360f ? 2 : 3;

    private void Awake()
    {
        _instance = this;
    }

    /// <summary>
    /// Lets other UI code mark this frame's click as handled, so ShouldBlockMapMouseInput blocks
    /// the map for the rest of the frame.
    /// </summary>
    internal static void ConsumeMapClick()
    {
        if (_instance) _instance._consumedClickFrame = Time.frameCount;
    }

    private void OnDestroy()
    {
        _pinPalette.Release();
        if (_routeGraphic) Destroy(_routeGraphic.gameObject);
        if (_miniRouteGraphic) Destroy(_miniRouteGraphic.gameObject);
        // Clears the static reference only if it still points here, so a newer instance is not
        // unregistered.
        if (_instance == this) _instance = null;
    }

    // Recomputed here as well: the native map frame can run before this script's Update.
    internal static bool ShouldBlockMapMouseInput()
    {
        if (!_instance || !Plugin.IsEnabled || !MapBridge.IsLargeMapOpen()) return false;
        // Converts the pointer from bottom-left screen origin to IMGUI's top-left origin by
        // flipping Y, e.g. y=100 on a 1080-pixel screen becomes 980.
        Vector3 pointer = ZInput.pointerPosition;
        var mouse = new Vector2(pointer.x, Screen.height - pointer.y);
        // The palette is checked against screen-space coordinates, before the scale division
        // applied to the panel below.
        if (_instance._pinPalette.Contains(mouse)) return true;
        // One captured mouse-down owns the whole drag. Automatic row scrolling can move
        // the pointer across lower UI, but must not retarget that drag to the native map.
        if (NavigationHud.Captures(mouse) || _instance._consumedClickFrame == Time.frameCount)
        {
            return true;
        }
        // Without a map session or an open browser the panel is not drawn, so its rect must not
        // block input.
        if (!_instance._mapSession && !ClientState.IsOpen) return false;

        Rect panel = _instance._panelVisible
            ? _instance._window
            : CompactButtonRect;
        // The panel is laid out under GUI.matrix scaling, so dividing the screen position by the
        // same scale gives its logical coordinates; at scale 2, screen (300, 400) tests as (150,
        // 200).
        var globalMouse = mouse / EffectiveScale();
        return panel.Contains(globalMouse);
    }

    /// <summary>
    /// Narrower check for pan and zoom: blocks only while a mouse button is held or the wheel
    /// moved, and only over this UI.
    /// </summary>
    internal static bool ShouldBlockMapMotionInput()
    {
        return ShouldBlockMapMouseInput()
            && (Input.GetMouseButton(0) || Input.GetMouseButton(1)
                || Mathf.Abs(Input.mouseScrollDelta.y) > 0.001f);
    }

    /// <summary>
    /// Caps the configured map window scale so a 320 by 250 logical area still fits; on 1920x1080
    /// the cap is min(6, 4.32) = 4.32, on 640x480 it is min(2, 1.92) = 1.92.
    /// </summary>
    private static float EffectiveScale()
    {
        float fit = Mathf.Min(
            Screen.width / 320f,
            Screen.height / 250f);
        return Mathf.Min(WindowControls.Map.Scale, fit);
    }

    /// <summary>
    /// Opens the panel on the exploration page and starts a map session, so OnGUI draws it while
    /// the large map is open.
    /// </summary>
    internal static void ShowPanel()
    {
        if (!_instance) return;
        _instance._mapSession = true;
        _instance._panelVisible = true;
        _instance._page = Page.Exploration;
    }

    /// <summary>
    /// Runs every frame even when the plugin is disabled, so the palette and both route overlays
    /// (large and mini map) follow the current map.
    /// </summary>
    private void LateUpdate()
    {
        Minimap map = Minimap.instance;
        _pinPalette.Sync(map);
        MapRouteGraphic.Sync(ref _routeGraphic, map, Minimap.MapMode.Large);
        MapRouteGraphic.Sync(ref _miniRouteGraphic, map, Minimap.MapMode.Small);
    }

    private void Update()
    {
        // Losing the local player or disabling the plugin ends the session and hides the panel
        // immediately.
        if (!Plugin.IsEnabled || !Player.m_localPlayer)
        {
            _mapSession = _panelVisible = false;
            return;
        }

        bool largeMapOpen = MapBridge.IsLargeMapOpen();
        // The game suppresses the map key while a text field has focus. Any map
        // opening observed shortly after that key is therefore this key session,
        // even if Guide already owns the modal for the same activation.
        if (!_largeMapWasOpen
            && (ZInput.GetButtonDown("Map") || ZInput.GetButtonDown("JoyMap")))
        {
            // Gives the game 0.4 seconds of unscaled time to actually open the map after the key
            // press.
            _mapKeyOpenDeadline = Time.unscaledTime + 0.4f;
        }
        // An opening inside that window starts this session once; clearing the deadline keeps a
        // later unrelated opening from matching.
        if (largeMapOpen && !_mapSession && _mapKeyOpenDeadline > Time.unscaledTime)
        {
            _mapSession = true;
            _mapKeyOpenDeadline = 0f;
            ClientState.OpenBrowser();
        }
        // On the closing edge the whole panel state is reset, so the next opening starts collapsed
        // at the home section, anchored and not dragged.
        if (!largeMapOpen && _largeMapWasOpen)
        {
            WindowControls.Map.Open = false;
            _section = Section.Home;
            _panelVisible = _mapSession = _draggedPanel = false;
            _mapKeyOpenDeadline = 0f;
            // The next page shown defaults to the GPS route when one exists, otherwise to
            // settings.
            _page = CompassRoute.Available ? Page.Route : Page.Settings;
        }
        _largeMapWasOpen = largeMapOpen;
    }

    private void OnGUI()
    {
        // Nothing is drawn unless the large map is open and either this session or the browser
        // state is active, matching the block condition in ShouldBlockMapMouseInput.
        if (!Plugin.IsEnabled || !MapBridge.IsLargeMapOpen()
            || (!_mapSession && !ClientState.IsOpen)) return;
        float uiScale = EffectiveScale();
        bool parchment = !HudThemeSet.Vanilla && !HudThemeSet.Matched && Plugin.UseParchmentTheme.Value;
        // Skin, matrix and background colour are global IMGUI state; they are saved here and
        // restored in finally so other GUI code is unaffected, even after an exception.
        GUISkin oldSkin = GUI.skin;
        Matrix4x4 oldMatrix = GUI.matrix;
        Color oldBackground = GUI.backgroundColor;
        try
        {
            GUI.skin = WindowAppearance.Skin(oldSkin, true);
            GUI.backgroundColor = WindowControls.Map.Background(oldBackground);
            BuildStyles(parchment);
            GUI.matrix = Matrix4x4.Scale(new Vector3(uiScale, uiScale, 1f));
            float logicalWidth = Screen.width / uiScale;
            float logicalHeight = Screen.height / uiScale;
            // Window width tracks the logical screen with a 12-unit margin, capped at 446.
            _window.width = Mathf.Min(446f, logicalWidth - 12f);
            // On the GPS page height grows 34 units per remaining route step: 3 steps give 218+102
            // = 320, none gives 218 which is raised to 253, and 10 give 558 which is capped at
            // 530.
            float routeHeight = _page == Page.Route ? Mathf.Clamp(218 + 34 * (CompassRoute.Count - CompassRoute.Next), 284 - 31, 530) : 530;
            _window.height = Mathf.Min(routeHeight, logicalHeight - 12f);
            // The layer list takes about a third of the window; at height 530 that is 169.6,
            // within the 88 to 180 range.
            _layerListHeight = Mathf.Clamp(_window.height * 0.32f, 88f, 180f);
            if (!_panelVisible)
            {
                // The map frame suppresses the modal cache during this same call.
                if (GUI.Button(CompactButtonRect, L10n.T("open_layers")))
                {
                    // Marking the frame stops the same click from reaching the native map.
                    _consumedClickFrame = Time.frameCount;
                    _panelVisible = true;
                    // Guide is modal and owns its own activation. Do not create a second
                    // read-only browser handoff behind it.
                    if (!ClientState.IsOpen) ClientState.OpenBrowser();
                }
                // While collapsed, only the button is drawn.
                return;
            }
            // Starting a map drag makes this window user-owned until placement is released.
            if (!_draggedPanel)
            {
                // Until dragged, position comes from the saved normalized anchors, so the window
                // follows resolution and scale changes.
                _window.x = NavigationMath.Anchored(NavigationSettings.PanelX.Value, logicalWidth, _window.width);
                _window.y = NavigationMath.Anchored(NavigationSettings.PanelY.Value, logicalHeight, _window.height);
            }
            Vector2 before = _window.position;
            // The window id comes from this component's instance id, keeping it stable across
            // frames.
            _window = GUI.Window(GetInstanceID(), _window, DrawWindow, "",
                WindowControls.Map.Frame(GUI.skin.window));
            // Clamping keeps the whole window on screen after a drag or a size change.
            _window.x = Mathf.Clamp(_window.x, 0f, logicalWidth - _window.width);
            _window.y = Mathf.Clamp(_window.y, 0f, logicalHeight - _window.height);
            // Any position change during GUI.Window means the user is dragging, so anchoring stops
            // overriding the position.
            if (before != _window.position) _draggedPanel = true;
            // Once the left button is released, the dragged position is stored as normalized
            // anchors and the window goes back to anchored mode.
            if (_draggedPanel && !Input.GetMouseButton(0))
            {
                NavigationSettings.PanelX.Value = NavigationMath.Normalized(_window.x, logicalWidth, _window.width);
                NavigationSettings.PanelY.Value = NavigationMath.Normalized(_window.y, logicalHeight, _window.height);
                _draggedPanel = false;
            }
        }
        finally
        {
            GUI.matrix = oldMatrix;
            GUI.skin = oldSkin;
            GUI.backgroundColor = oldBackground;
        }
    }

    private void DrawWindow(int id)
    {
        WindowControls controls = WindowControls.Map;
        // A true result from the header ends drawing for this frame; the header receives Collapse
        // as its callback.
        if (controls.Header(_window.width,
            controls.Open ? L10n.Pick("Window settings", "Réglages de cette fenêtre") : "Player Map Layers",
            Collapse, drag: true)) return;
        // While window settings are open they replace all page content until Back is pressed.
        if (controls.Open)
        {
            if (GUILayout.Button(L10n.Pick("Back", "Retour"))) controls.Open = false;
            controls.DrawOptions();
            WindowControls.Drag(_window.width);
            return;
        }
        // If the active page's feature was turned off, fall back to Settings, which is always
        // available.
        if (_page == Page.Exploration && !NavigationSettings.HasLayers
            || _page == Page.Sharing && !NavigationSettings.HasSharing
            || _page == Page.Route && !CompassRoute.Available)
            _page = Page.Settings;
        GUILayout.BeginHorizontal();
        if (CompassRoute.Available) DrawTab(Page.Route, "GPS");
        if (NavigationSettings.HasLayers) DrawTab(Page.Exploration, L10n.T("exploration_tab"));
        if (NavigationSettings.HasSharing) DrawTab(Page.Sharing, L10n.Pick("Sharing", "Partage"));
        DrawTab(Page.Settings, L10n.Pick("Settings", "Réglages"));
        GUILayout.EndHorizontal();

        // All page content shares one outer scroll view; switching tab or section resets its
        // position.
        _contentScroll = GUILayout.BeginScrollView(_contentScroll);
        switch (_page)
        {
            case Page.Route:
                CompassRoute.DrawPlanner();
                break;
            case Page.Exploration:
                DrawLayers();
                DrawActions();
                break;
            case Page.Sharing:
                DrawPins();
                break;
            case Page.Settings:
                DrawSettings();
                break;
        }
        // The client status line is shown only on the exploration and sharing pages.
        if ((_page == Page.Exploration || _page == Page.Sharing)
            && !string.IsNullOrEmpty(ClientState.Status))
            GUILayout.Label(ClientState.Status, _statusStyle);
        GUILayout.EndScrollView();
        WindowControls.Drag(_window.width);
    }

    private void DrawTab(Page page, string label)
    {
        // A toggle styled as a button acts as a tab; it only reacts when a different tab is
        // clicked, so clicking the active one changes nothing.
        if (!GUILayout.Toggle(_page == page, label, GUI.skin.button) || _page == page) return;
        _page = page;
        _section = Section.Home;
        _contentScroll = Vector2.zero;
        // Opening the sharing tab requests a fresh pin list.
        if (page == Page.Sharing) ClientState.RefreshPins();
    }

    /// <summary>
    /// Hides the window and consumes the click; the next OnGUI draws the compact button instead.
    /// </summary>
    private void Collapse()
    {
        _consumedClickFrame = Time.frameCount;
        _panelVisible = false;
    }

    private void DrawSettings()
    {
        // The home section lists categories, each opening its section via Category.
        if (_section == Section.Home)
        {
            Category(Section.Map, L10n.Pick("Map and pins", "Carte et repères"),
                L10n.Pick("Symbols, sharing and cartography table", "Pictogrammes, partage et table de cartographie"));
            Category(Section.Navigation, L10n.Pick("Navigation instruments", "Instruments de navigation"),
                L10n.Pick("Compass, GPS, clock and altimeter", "Boussole, GPS, horloge et altimètre"));
            Category(Section.Hud, L10n.Pick("HUD and themes", "HUD et thèmes"),
                L10n.Pick("Layout, gauges and combat visibility", "Disposition, jauges et visibilité en combat"));
            Category(Section.Character, L10n.Pick("Character and crafting", "Personnage et fabrication"),
                L10n.Pick("Character sheet, recipes and chests", "Caractéristiques, recettes et coffres"));
            Category(Section.Alerts, L10n.Pick("Danger alerts", "Alertes de danger"),
                L10n.Pick("Double Alt, targeting and sound", "Double Alt, ciblage et son"));
            return;
        }
        // In a section a back button returns to the category list and resets scrolling.
        if (GUILayout.Button("‹  " + L10n.Pick("Settings", "Réglages"),
            new[] { GUILayout.ExpandWidth(false) }))
        {
            _section = Section.Home;
            _contentScroll = Vector2.zero;
            return;
        }
        switch (_section)
        {
            case Section.Map:
                Toggle(NavigationSettings.Landmarks, L10n.Pick("Place custom pins", "Poser des repères personnalisés"));
                Toggle(NavigationSettings.Sharing, L10n.Pick("Shared pins", "Partage de repères"));
                DrawCartographySettings();
                // Identity settings appear only when exploration layers are enabled.
                if (NavigationSettings.HasLayers) DrawIdentity();
                break;
            case Section.Hud:
                Toggle(NavigationSettings.HudLayout, L10n.Pick("Personal HUD layout", "Disposition personnelle du HUD"));
                // The arrange button exists only while the personal HUD layout is on.
                if (NavigationSettings.HudLayout.Value
                    && GUILayout.Button(L10n.Pick("Arrange the HUD", "Organiser le HUD")))
                    HudLayoutEditor.Open(null);
                if (GUILayout.Button(L10n.Pick("HUD themes", "Thèmes du HUD"))) HudLayoutEditor.OpenThemes();
                CombatHud.Draw();
                break;
            case Section.Character:
                Toggle(NavigationSettings.CharacterSheet, L10n.Pick("Character sheet", "Fiche Caractéristiques"));
                if (NavigationSettings.CharacterSheet.Value) CharacterWindow.DrawBinding();
                CraftProjects.DrawSettings();
                break;
            case Section.Alerts:
                DrawDanger();
                break;
            case Section.Navigation:
                DrawInstruments();
                break;
        }
    }

    /// <summary>
    /// Draws a navigation button with a description under it; clicking it also consumes the click
    /// so it does not reach the map beneath.
    /// </summary>
    private void Category(Section section, string label, string detail)
    {
        if (GUILayout.Button(label + "   ›"))
        {
            _section = section;
            _contentScroll = Vector2.zero;
            ConsumeMapClick();
        }
        GUILayout.Label(detail, _smallStyle);
        GUILayout.Space(3f);
    }

    private static void DrawDanger()
    {
        Toggle(NavigationSettings.DangerPings, L10n.Pick("Danger pings (double Alt)", "Alertes de danger (double Alt)"));
        if (!NavigationSettings.DangerPings.Value) return;
        GUILayout.BeginHorizontal();
        GUILayout.Label(L10n.Pick("Targeting", "Ciblage"), GUILayout.Width(90f));
        ConfigEntry<DangerTargetStyle> target = NavigationSettings.TargetStyle;
        // These two toggles behave as radio buttons: clicking the unselected one sets it, clicking
        // the selected one returns false and leaves the value alone.
        if (GUILayout.Toggle(target.Value == DangerTargetStyle.Orbit,
                L10n.Pick("Triangles", "Triangles"), GUI.skin.button))
            target.Value = DangerTargetStyle.Orbit;
        if (GUILayout.Toggle(target.Value == DangerTargetStyle.Diamond,
                L10n.Pick("Diamond", "Losange"), GUI.skin.button))
            target.Value = DangerTargetStyle.Diamond;
        GUILayout.EndHorizontal();
        Toggle(NavigationSettings.TargetSound, L10n.Pick("Targeting sound", "Son de ciblage"));
    }

    private void DrawInstruments()
    {
        CompassRoute.DrawSettings();
        Toggle(NavigationSettings.Compass, L10n.Pick("Compass", "Boussole"));
        Toggle(NavigationSettings.Clock, L10n.Pick("Day/night clock", "Horloge du monde"));
        Toggle(NavigationSettings.Altimeter, L10n.Pick("Altimeter", "Altimètre"));
        bool compassEnabled = NavigationSettings.Compass.Value;
        bool clockEnabled = NavigationSettings.Clock.Value;
        bool altimeterEnabled = NavigationSettings.Altimeter.Value;
        // With all three instruments off there is no appearance to edit.
        if (!compassEnabled && !clockEnabled && !altimeterEnabled) return;

        GUILayout.Space(6f);
        // If the shown instrument was disabled, switch to the first enabled one in compass, clock,
        // altimeter order; with the compass off and the clock on it becomes "clock".
        if (_appearance == "compass" && !compassEnabled
            || _appearance == "clock" && !clockEnabled
            || _appearance == "altimeter" && !altimeterEnabled)
            _appearance = compassEnabled ? "compass" : clockEnabled ? "clock" : "altimeter";
        GUILayout.BeginHorizontal();
        if (compassEnabled) DrawAppearanceTab("compass", L10n.Pick("Compass", "Boussole"));
        if (clockEnabled) DrawAppearanceTab("clock", L10n.Pick("Clock", "Horloge"));
        if (altimeterEnabled) DrawAppearanceTab("altimeter", L10n.Pick("Altimeter", "Altimètre"));
        GUILayout.EndHorizontal();
        DrawAppearance();
    }

    private void DrawAppearanceTab(string id, string label)
    {
        if (GUILayout.Toggle(_appearance == id, label, GUI.skin.button)) _appearance = id;
    }

    private void DrawCartographySettings()
    {
        GUILayout.BeginVertical(GUI.skin.box);
        Toggle(NavigationSettings.Layers, L10n.Pick("Exploration layers", "Calques d’exploration"));
        if (NavigationSettings.HasLayers)
        {
            GUILayout.BeginHorizontal();
            // The old value is kept so the moment the table option turns on can be detected.
            bool previous = NavigationSettings.CartographyTable.Value;
            Toggle(NavigationSettings.CartographyTable,
                L10n.Pick("Individual maps at the table", "Cartes individuelles à la table"));
            // Turning the table option on with both table actions off expands the actions, so the
            // user sees they still need choosing.
            if (!previous && NavigationSettings.CartographyTable.Value
                && !Plugin.PreviewBeforeImport.Value && !Plugin.UploadOnCartographyWrite.Value)
                _tableActions = true;
            if (NavigationSettings.CartographyTable.Value)
                _tableActions = GUILayout.Toggle(_tableActions,
                    L10n.Pick("Actions", "Actions"), GUI.skin.button,
                    GUILayout.ExpandWidth(false));
            GUILayout.EndHorizontal();
            if (!NavigationSettings.CartographyTable.Value)
                GUILayout.Label(L10n.Pick(
                    "The cartography table uses Valheim’s normal sharing. You can still view individual layers on the map.",
                    "La table de cartographie utilise le partage de Valheim. Les calques individuels restent accessibles sur la carte."), _smallStyle);
            else if (_tableActions)
            {
                Toggle(Plugin.PreviewBeforeImport,
                    L10n.Pick("Preview discoveries when reading", "Prévisualiser les découvertes à la lecture"));
                Toggle(Plugin.UploadOnCartographyWrite,
                    L10n.Pick("Share my exploration when recording", "Partager mon exploration à l’enregistrement"));
            }
        }
        GUILayout.EndVertical();
    }

    /// <summary>
    /// Whether the cartography table action options are expanded.
    /// </summary>
    private bool _tableActions;

    private void DrawAppearance()
    {
        bool clock = _appearance == "clock";
        bool altimeter = _appearance == "altimeter";
        // The selected instrument picks the matching config entries; anything other than clock or
        // altimeter means the compass.
        ConfigEntry<float> scale = altimeter ? NavigationSettings.AltimeterScale
            : clock ? NavigationSettings.ClockScale : NavigationSettings.CompassScale;
        ConfigEntry<float> transparency = altimeter ? NavigationSettings.AltimeterTransparency
            : clock ? NavigationSettings.ClockTransparency : NavigationSettings.CompassTransparency;
        DrawScale(scale, L10n.Pick("Scale", "Échelle"), NavigationSettings.MinScale, NavigationSettings.MaxScale, null);
        DrawScale(transparency, L10n.Pick("Transparency", "Transparence"), 0f, 1f, null);
        if (altimeter)
        {
            WindowAppearance.DrawAltimeterView();
            Toggle(NavigationSettings.AltitudeMarkers, L10n.Pick("Resource elevations", "Altitudes des ressources"));
        }
        if (!clock && !altimeter)
        {
            Toggle(HudThemeSet.Horizon, L10n.Pick("Horizon compass band", "Bandeau Horizon"));
            // The percentage readout compares the compass span with the logical width minus a
            // 16-unit margin; Max(1, ...) avoids dividing by zero or a negative number on very
            // narrow screens.
            float logicalWidth = Screen.width / NavigationHud.EffectiveScale(NavigationSettings.CompassScale.Value);
            float availableSpan = Mathf.Max(1f, logicalWidth - 16f);
            var percentage = Mathf.RoundToInt(100f
                * NavigationMath.CompassSpan(logicalWidth, NavigationSettings.CompassExpansion.Value) / availableSpan);
            // The slider stores the expansion from -1 to 1, but its label shows the resulting
            // width as a percentage of the available span.
            DrawScale(NavigationSettings.CompassExpansion,
                L10n.Pick("Compass width", "Largeur boussole"), -1f, 1f, percentage + "%");
        }
        ConfigEntry<NavigationTheme> theme = altimeter ? NavigationSettings.AltimeterTheme
            : clock ? NavigationSettings.ClockTheme : NavigationSettings.CompassTheme;
        GUILayout.Label(L10n.Pick("Theme", "Thème"), _smallStyle);
        WindowAppearance.DrawInstrumentThemes(theme, MarkerColumns);
        string move = altimeter ? L10n.Pick("Move the altimeter", "Déplacer l’altimètre")
            : clock ? L10n.Pick("Move the clock", "Déplacer l’horloge")
            : L10n.Pick("Move the compass", "Déplacer la boussole");
        // Moving an instrument needs the personal HUD layout; the panel collapses first so the
        // layout editor opens on that instrument with the map unobstructed.
        if (NavigationSettings.HudLayout.Value && GUILayout.Button(move))
        {
            Collapse();
            HudLayoutEditor.Open(_appearance);
        }
    }

    /// <summary>
    /// Writes the toggle result back every frame, so any other change to the setting shows on the
    /// next draw.
    /// </summary>
    private static void Toggle(ConfigEntry<bool> setting, string label)
    {
        setting.Value = GUILayout.Toggle(setting.Value, label);
    }

    /// <summary>
    /// Writes only when the slider value really changed, so an untouched slider does not rewrite
    /// the setting each frame.
    /// </summary>
    internal static void DrawScale(ConfigEntry<float> setting, string label,
        float low, float high, string readout = null)
    {
        var value = Slider(setting.Value, label, low, high, readout);
        if (!Mathf.Approximately(value, setting.Value)) setting.Value = value;
    }

    /// <summary>
    /// Returns the current value unchanged when the slider didn't move, otherwise rounds to
    /// hundredths: dragging to 0.4567 returns 0.46, and the default readout shows "46%".
    /// </summary>
    internal static float Slider(float current, string label, float low, float high, string readout = null)
    {
        GUILayout.BeginHorizontal();
        GUILayout.Label(label, GUILayout.Width(106f));
        GUILayout.Space(4f);
        var value = GUILayout.HorizontalSlider(current, low, high);
        GUILayout.Label(readout ?? Mathf.RoundToInt(value * 100f) + "%", GUILayout.Width(40f));
        GUILayout.EndHorizontal();
        return Mathf.Approximately(value, current) ? current : Mathf.Round(value * 100f) / 100f;
    }

    private bool _identityExpanded;
    private bool _pinAppearanceExpanded;

    /// <summary>
    /// Collapsible box; both branches close the vertical group, since IMGUI layout begins and ends
    /// must pair up.
    /// </summary>
    private void DrawIdentity()
    {
        GUILayout.BeginVertical(GUI.skin.box);
        if (GUILayout.Button((_identityExpanded ? "▼  " : "▶  ") + L10n.T("identity"))) _identityExpanded = !_identityExpanded;
        if (!_identityExpanded)
        {
            GUILayout.EndVertical();
            return;
        }
        GUILayout.Label(L10n.T("color"), _smallStyle);
        DrawColorPalette();

        GUILayout.Label(L10n.T("emblem"), _smallStyle);
        GUILayout.BeginHorizontal();
        if (GUILayout.Button("<", GUILayout.Width(28f))) CycleEmblem(-1);
        GUILayout.Label(L10n.Emblem(Plugin.PreferredEmblem.Value), _centerStyle, GUILayout.ExpandWidth(true));
        if (GUILayout.Button(">", GUILayout.Width(28f))) CycleEmblem(1);
        GUILayout.EndHorizontal();

        if (GUILayout.Button(L10n.T("sync_profile")))
        {
            // A null capture means there is nothing to upload, so nothing is sent.
            byte[] bytes = ClientState.CapturePersonalLayerForUpload();
            if (bytes != null) NetworkHub.SubmitLayer(bytes);
        }
        GUILayout.Space(4f);
        DrawExplorationTintOption();
        GUILayout.EndVertical();
    }

    private void DrawLayers()
    {
        IReadOnlyList<LayerDescriptor> layers = ClientState.Descriptors;
        GUILayout.Label(L10n.Pick("Check explorers to combine their maps. Shared ground is neutral.", "Coche les explorateurs à afficher. Les zones explorées en commun restent neutres."), _smallStyle);
        // A fixed-height inner scroll view keeps long player lists from pushing the preset buttons
        // out of the window.
        _layerScroll = GUILayout.BeginScrollView(_layerScroll, GUI.skin.box, GUILayout.Height(_layerListHeight));
        if (layers.Count == 0) GUILayout.Label(L10n.T("empty"), _smallStyle);
        // Iterates a copy, so the loop is unaffected if the descriptor list changes during a click
        // callback.
        foreach (LayerDescriptor descriptor in layers.ToArray()) DrawLayer(descriptor);
        GUILayout.EndScrollView();
    }

    private void DrawLayer(LayerDescriptor descriptor)
    {
        GUILayout.BeginVertical(GUI.skin.box);
        GUILayout.BeginHorizontal();
        // Each layer shows the colour the client uses for that account, falling back to the
        // descriptor's own hex.
        DrawColorSwatch(ClientState.MapColor(descriptor.AccountUuid, descriptor.ColorHex));
        bool selected = ClientState.IsSelected(descriptor.AccountUuid);
        bool next = GUILayout.Toggle(selected, descriptor.CharacterName + "  [" +
            L10n.Emblem(descriptor.Emblem) + "]");
        // Toggles selection only on a user change, since ToggleSelected flips state and calling it
        // every frame would flicker.
        if (next != selected) ClientState.ToggleSelected(descriptor.AccountUuid);
        GUILayout.FlexibleSpace();
        if (GUILayout.Button(L10n.T("isolate"), GUILayout.Width(65f))) ClientState.Isolate(descriptor.AccountUuid);
        GUILayout.EndHorizontal();
        GUILayout.EndVertical();
    }

    private void DrawActions()
    {
        GUILayout.Label(L10n.T("selection_presets"), _smallStyle);
        GUILayout.BeginHorizontal();
        // GUI.enabled greys out the following controls; it is reset to true right after so later
        // buttons stay clickable.
        GUI.enabled = ClientState.CanSelectPersonalAndTable;
        if (GUILayout.Button(L10n.T("preset_personal_table"))) ClientState.SelectPersonalAndTable();
        GUI.enabled = true;
        if (GUILayout.Button(L10n.T("preset_all"))) ClientState.SelectAllLayers();
        if (GUILayout.Button(L10n.T("preset_none"))) ClientState.ClearLayerSelection();
        GUILayout.EndHorizontal();
        GUILayout.Label(L10n.T("selection_saved_help"), _smallStyle);
        if (GUILayout.Button((_importExpanded ? "▼  " : "▶  ") + L10n.T("permanent_import"))) _importExpanded = !_importExpanded;
        // Permanent import is hidden behind a foldout, apart from the selection presets.
        if (_importExpanded)
        {
            GUILayout.Label(L10n.T("permanent_import_help"), _smallStyle);
            if (GUILayout.Button(L10n.T("apply"))) ClientState.ApplySelected();
            GUI.enabled = ClientState.CanUndo;
            if (GUILayout.Button(L10n.T("undo"))) ClientState.UndoLastImport();
            GUI.enabled = true;
        }
    }
    
    private bool _importExpanded = false;
    private bool _tintSettingsExpanded = false;

    private void DrawExplorationTintOption()
    {
        // Without the tint config entry there is nothing to configure, so the whole box is
        // skipped.
        if (Plugin.ExplorationTintEnabled == null) return;

        GUILayout.BeginVertical(GUI.skin.box);
        bool enabled = Plugin.ExplorationTintEnabled.Value;
        if (GUILayout.Button((_tintSettingsExpanded ? "▼  " : "▶  ") + L10n.T("color_configuration") + (enabled ? "  ✓" : "")))
            _tintSettingsExpanded = !_tintSettingsExpanded;

        if (!_tintSettingsExpanded)
        {
            GUILayout.EndVertical();
            return;
        }

        bool nextEnabled = GUILayout.Toggle(enabled, L10n.T("enable_exploration_tint"));
        // The tint is refreshed only when the toggle changes, not on every frame.
        if (nextEnabled != enabled)
        {
            Plugin.ExplorationTintEnabled.Value = nextEnabled;
            ClientState.RefreshExplorationTint();
        }
        GUILayout.Label(L10n.T("exploration_tint_help"), GUI.skin.label);

        // The opacity and saturation controls are greyed out while the tint is off.
        GUI.enabled = nextEnabled;
        DrawPercentageControl(L10n.T("player_tint_opacity"), Plugin.SinglePlayerTintOpacity, 0.02f, 0.25f, 0.01f);
        DrawPercentageControl(L10n.T("table_tint_opacity"), Plugin.SharedTableTintOpacity, 0.01f, 0.15f, 0.01f);
        DrawPercentageControl(L10n.T("tint_saturation"), Plugin.ExplorationTintSaturation, 1.0f, 2.5f, 0.1f);
        GUI.enabled = true;
        GUILayout.EndVertical();
    }

    /// <summary>
    /// Steps the value and snaps it onto the step grid within [minimum, maximum], e.g. 0.073 minus
    /// 0.01 gives 6.3 steps, rounded to 6, so 0.06; saturation 1.0 plus 0.1 gives 1.1, shown as
    /// "110 %".
    /// </summary>
    private static void DrawPercentageControl(string label, ConfigEntry<float> entry, float minimum, float maximum, float step)
    {
        // Discrete buttons avoid a full-width native slider while retaining exact displayed values.
        if (entry == null) return;

        GUILayout.BeginHorizontal();
        GUILayout.Label(label + " : " + Mathf.RoundToInt(entry.Value * 100f) + " %");
        if (GUILayout.Button("-", GUILayout.Width(30f)))
        {
            entry.Value = Mathf.Clamp((float)Math.Round((entry.Value - step) / step) * step, minimum, maximum);
            ClientState.RefreshExplorationTint();
        }
        if (GUILayout.Button("+", GUILayout.Width(30f)))
        {
            entry.Value = Mathf.Clamp((float)Math.Round((entry.Value + step) / step) * step, minimum, maximum);
            ClientState.RefreshExplorationTint();
        }
        GUILayout.EndHorizontal();
    }

    private void DrawPins()
    {
        // Reports the game's own shared-pin master switch, shown as an info line above the
        // visibility modes.
        bool nativeMasterOn = ClientState.SharedPinsMasterEnabled();
        GUILayout.BeginVertical(GUI.skin.box);
        GUILayout.Label(L10n.T("shared_pins"), _titleStyle);
        GUILayout.Label(nativeMasterOn ? L10n.T("native_master_on") : L10n.T("native_master_off"), _smallStyle);
        GUILayout.BeginHorizontal();
        DrawPinModeButton(RemotePinVisibility.All, "pins_all");
        DrawPinModeButton(RemotePinVisibility.SelectedPlayers, "pins_selected_players");
        DrawPinModeButton(RemotePinVisibility.None, "pins_none");
        GUILayout.EndHorizontal();
        // The refresh button is shown only until a pin list has been received.
        if (!ClientState.PinsReceived && GUILayout.Button(L10n.T("refresh_pins"))) ClientState.RefreshPins();
        GUILayout.EndVertical();

        float pinListHeight;
        if (ClientState.PinVisibility == RemotePinVisibility.SelectedPlayers)
        {
            GUILayout.Label(L10n.T("visible_players"), _titleStyle);
            // The owner list takes 16 percent of window height within 78 to 105; at height 530
            // that is 84.8.
            float ownerListHeight = Mathf.Clamp(_window.height * 0.16f, 78f, 105f);
            _ownerScroll = GUILayout.BeginScrollView(_ownerScroll, GUI.skin.box, GUILayout.Height(ownerListHeight));
            // One entry per remote owner: pins are grouped by owner id, the first pin of each
            // group supplies name, colour and emblem, and entries are sorted by name.
            List<SharedPin> owners = ClientState.RemotePins.Where(x => !x.IsMine)
                .GroupBy(x => x.OwnerUuid).Select(x => x.First()).OrderBy(x => x.OwnerName).ToList();
            if (owners.Count == 0) GUILayout.Label(L10n.T("no_remote_pins"), _smallStyle);
            foreach (SharedPin owner in owners)
            {
                GUILayout.BeginHorizontal();
                DrawColorSwatch(ClientState.MapColor(owner.OwnerUuid, owner.OwnerColorHex));
                bool selected = ClientState.IsPinOwnerSelected(owner.OwnerUuid);
                bool next = GUILayout.Toggle(selected, owner.OwnerName + "  [" + L10n.Emblem(owner.OwnerEmblem) + "]");
                // Toggles only on a real change, since TogglePinOwner flips the owner's state.
                if (next != selected) ClientState.TogglePinOwner(owner.OwnerUuid);
                GUILayout.EndHorizontal();
            }
            GUILayout.EndScrollView();
        }

        GUILayout.Label(L10n.T("my_shareable_pins"), _titleStyle);
        GUILayout.Label(L10n.T("private_by_default"), _smallStyle);
        if (GUILayout.Button((_pinAppearanceExpanded ? "− " : "+ ") + L10n.Pick(
                "Pin appearance", "Apparence des repères")))
            _pinAppearanceExpanded = !_pinAppearanceExpanded;
        if (_pinAppearanceExpanded)
        {
            bool haloEnabled = GUILayout.Toggle(
                ClientState.ShowAuthorPinHalos, L10n.T("author_pin_halos"));
            if (haloEnabled != ClientState.ShowAuthorPinHalos)
                ClientState.ShowAuthorPinHalos = haloEnabled;
        }

        // Shared pins may use the dialog's lower half, not only its first third.
        pinListHeight = Mathf.Clamp(_window.height * 0.30f, 105f, 221f);
        // When the owner list is also shown, the pin list shrinks to 19 percent within 90 to 126,
        // e.g. 100.7 at height 530 instead of 159.
        if (ClientState.PinVisibility == RemotePinVisibility.SelectedPlayers)
            pinListHeight = Mathf.Clamp(_window.height * 0.19f, 90f, 126f);
        _localPinScroll = GUILayout.BeginScrollView(_localPinScroll, GUI.skin.box, GUILayout.Height(pinListHeight));
        if (ClientState.LocalPins.Count == 0) GUILayout.Label(L10n.T("no_shareable_pins"), _smallStyle);
        foreach (SharedPin pin in ClientState.LocalPins)
        {
            GUILayout.BeginHorizontal();
            // The pin type picks a landmark for its icon; a null result means no icon is drawn.
            Landmark landmark = Landmarks.Find((Minimap.PinType)pin.TypeValue);
            if (landmark != null) GUILayout.Label(NavigationArt.Texture(landmark.Art), GUILayout.Width(20f), GUILayout.Height(20f));
            // The label falls back from the pin's name to the landmark label, then to the
            // localised unnamed text.
            bool selected = ClientState.IsLocalPinShared(pin.PinId), next = GUILayout.Toggle(selected, string.IsNullOrWhiteSpace(pin.Name) ? landmark?.Label ?? L10n.T("unnamed_pin") : pin.Name, GUILayout.ExpandWidth(true));
            if (next != selected) ClientState.ToggleLocalPinShared(pin.PinId);
            if (_pinAppearanceExpanded)
            {
                if (GUILayout.Button("<", GUILayout.Width(26f))) ClientState.CycleLocalPinIcon(pin.PinId, -1);
                float iconLabelWidth = Mathf.Clamp(_window.width * 0.27f, 76f, 155f);
                GUILayout.Label(ClientState.LocalPinIconLabel(pin), _centerStyle, GUILayout.Width(iconLabelWidth));
                if (GUILayout.Button(">", GUILayout.Width(26f))) ClientState.CycleLocalPinIcon(pin.PinId, 1);
            }
            GUILayout.EndHorizontal();
        }
        GUILayout.EndScrollView();
        // Submitting is possible only after pins have been received.
        GUI.enabled = ClientState.PinsReceived;
        if (GUILayout.Button(L10n.T("sync_shared_pins"))) ClientState.SubmitSharedPins();
        GUI.enabled = true;
    }

    /// <summary>
    /// The active mode gets a blue tint and a check mark; the previous background colour is
    /// restored so later buttons are unaffected.
    /// </summary>
    private static void DrawPinModeButton(RemotePinVisibility mode, string labelKey)
    {
        bool selected = ClientState.PinVisibility == mode;
        Color previous = GUI.backgroundColor;
        if (selected) GUI.backgroundColor = new Color(.45f, .75f, 1f, 1f);
        if (GUILayout.Button((selected ? "✓ " : "") + L10n.T(labelKey))) ClientState.PinVisibility = mode;
        GUI.backgroundColor = previous;
    }

    /// <summary>
    /// Draws a 16 by 16 colour square in the current layout; an unparsable hex string is drawn
    /// white.
    /// </summary>
    private void DrawColorSwatch(string html)
    {
        if (!ColorUtility.TryParseHtmlString(html, out Color c)) c = Color.white;
        var previous = GUI.color;
        GUI.color = c;
        GUI.DrawTexture(GUILayoutUtility.GetRect(16f, 16f, GUILayout.Width(16f)), Texture2D.whiteTexture);
        GUI.color = previous;
    }
    /// <summary>
    /// Ignores indices outside the palette; a valid pick turns off the automatic colour and
    /// publishes the new identity at once.
    /// </summary>
    private static void SetColor(int index)
    {
        if (index >= 0 && index < ColorValues.Length)
        {
            NavigationSettings.AutomaticColor.Value = false;
            Plugin.PreferredColor.Value = ColorValues[index];
            SynchronizePreferredIdentity();
        }
    }

    private void DrawColorPalette()
    {
        Color previous = GUI.backgroundColor;
        const float columnGap = 48f;
        // Columns follow window width: under 410 gives 2, under 465 gives 3, otherwise 4; at width
        // 446 that is 3 columns of max(72, 398/3) ≈ 132.7 units.
        int columns = _window.width < 410f ? 2 : _window.width < 465f ? 3 : 4;
        float buttonWidth = Mathf.Max(72f, (_window.width - columnGap) / columns);
        // Ceiling division: 11 colours in 3 columns give 4 rows, the last holding 2 buttons.
        int rows = (ColorValues.Length + columns - 1) / columns;
        for (int row = 0; row < rows; row++)
        {
            GUILayout.BeginHorizontal();
            int start = row * columns;
            for (int i = start, end = Math.Min(start + columns, ColorValues.Length); i < end; i++)
            {
                // Each button's background is its own colour; the original background is restored
                // after the loop.
                if (!ColorUtility.TryParseHtmlString(ColorValues[i], out Color c)) c = Color.white;
                GUI.backgroundColor = c;
                // The check mark matches the stored colour case-insensitively, so "#56b4e9" still
                // marks the sky entry.
                if (GUILayout.Button((string.Equals(Plugin.PreferredColor.Value, ColorValues[i], StringComparison.OrdinalIgnoreCase) ? "✓ " : "") + L10n.T(ColorKeys[i]), GUILayout.Width(buttonWidth)))
                    SetColor(i);
            }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
        }
        GUI.backgroundColor = previous;
    }

    /// <summary>
    /// Moves through the emblem list with wraparound; if the stored emblem is not found, the index
    /// is -1, so "&gt;" chooses the first emblem and "&lt;" the second-to-last.
    /// </summary>
    private static void CycleEmblem(int direction)
    {
        int current = Array.FindIndex(IdentityOptions.Emblems,
            value => string.Equals(value, Plugin.PreferredEmblem.Value, StringComparison.OrdinalIgnoreCase));
        Plugin.PreferredEmblem.Value = IdentityOptions.Emblems[
            (current + direction + IdentityOptions.Emblems.Length) % IdentityOptions.Emblems.Length];
        SynchronizePreferredIdentity();
    }

    /// <summary>
    /// Captures the personal layer and submits it so other players see the new colour or emblem; a
    /// null capture sends nothing.
    /// </summary>
    private static void SynchronizePreferredIdentity()
    {
        byte[] bytes = ClientState.CapturePersonalLayerForUpload();
        if (bytes != null) NetworkHub.SubmitLayer(bytes);
    }

    /// <summary>
    /// Builds the label styles once and rebuilds them only when the skin object or theme flag
    /// changes, since they copy the current skin's label style.
    /// </summary>
    private void BuildStyles(bool parchment)
    {
        if (_titleStyle == null || _stylesUseParchment != parchment || _styledSkin != GUI.skin)
        {
            _styledSkin = GUI.skin;
            _stylesUseParchment = parchment;
            _titleStyle = new GUIStyle(GUI.skin.label) { fontSize = 14 };
            _smallStyle = new GUIStyle(GUI.skin.label) { fontSize = 11, wordWrap = true };
            _statusStyle = new GUIStyle(GUI.skin.label) { fontSize = 12, wordWrap = true };
            _centerStyle = new GUIStyle(GUI.skin.label) { fontSize = 12, alignment = TextAnchor.MiddleCenter };
        }
    }

}
