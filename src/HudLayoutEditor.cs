/*
 * Runs an IMGUI editor that lets the player pick HUD elements and instruments, drag them, scale
 * them from corner grips and stretch the compass or stamina bar from side grips, with snap guides,
 * then saves the result through HudPlacement and NavigationSettings. While a gesture is under way,
 * the static accessors (PositionFor, ScaleFor, CompassExpansion, StaminaWidth) hand the HUD code
 * live preview values, but only once the pointer has actually moved. LateUpdate discovers or
 * restores the native layout and closes the editor when play conditions forbid it, and
 * RenderLayout applies that layout just before canvases render. OnGUI first draws the selection
 * and handles HUD clicks in raw screen pixels, then draws the window under a scaled matrix. All
 * gesture state is shared across these methods and reset together by EndGesture.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.InputSystem;

namespace PlayerMapLayers;

/// <summary>
/// The high execution order makes Unity run this component's LateUpdate after components with lower
/// order values.
/// </summary>
[DefaultExecutionOrder(9000)]
internal sealed class HudLayoutEditor : MonoBehaviour
{
  /// <summary>
  /// Per-item snapshot for one gesture. Start and InitialScale stay fixed, so each update
  /// recomputes Rect and Scale from the origin instead of adding small steps together.
  /// </summary>
  private sealed class ItemDrag
  {
    internal readonly Rect Start;
    internal readonly float InitialScale;
    internal Rect Rect;
    internal float Scale;

    internal ItemDrag(Rect rect, float scale)
    {
      Start = Rect = rect;
      InitialScale = Scale = scale;
    }
  }

  /// <summary>
  /// Set in Awake and cleared in OnDestroy. Every static accessor reads through it and treats a
  /// missing instance as "editor closed".
  /// </summary>
  private static HudLayoutEditor _instance;
  private readonly NativeHudLayout _native = new();
  /// <summary>
  /// Primary selection. It is the alignment reference, the target of the appearance tab and the
  /// only item that side grips resize.
  /// </summary>
  private string _selected = "health";
  private Vector2 _scroll;
  private bool _themesTab;
  private int _themeSection;
  private int _themeInstrument;
  private bool _open;
  /// <summary>
  /// Frame number of the last Close. BlocksInput compares it with the current frame, and -1 never
  /// matches a frame.
  /// </summary>
  private int _release = -1;
  /// <summary>
  /// Enabled as seen on the previous LateUpdate, so the native layout is restored once when it
  /// turns off instead of every frame.
  /// </summary>
  private bool _wasEnabled;
  /// <summary>
  /// True after GUI.Window has moved the window. While set, the position is not reloaded from
  /// settings, and it is saved once the left button is up.
  /// </summary>
  private bool _movingWindow;
  /// <summary>
  /// Also caps the GUI scale, so the minimum window always fits on screen.
  /// </summary>
  private static readonly Vector2 MinimumWindow = new(280f, 220f);
  private static readonly string[] Instruments = ["compass", "clock", "altimeter"];
  private bool _appearanceTab;
  private Vector2 _appearanceScroll;
  /// <summary>
  /// Ordered selection. After a Ctrl toggle, its last entry becomes the primary selection.
  /// </summary>
  private readonly List<string> _selection = [];
  /// <summary>
  /// Control id that holds GUIUtility.hotControl during an element gesture. 0 means none is held.
  /// </summary>
  private int _hot;
  private Rect _window;
  private GUIStyle _caption;
  /// <summary>
  /// One ItemDrag per selected id for the current gesture. It is empty when no gesture is active.
  /// </summary>
  private readonly Dictionary<string, ItemDrag> _gesture = [];
  /// <summary>
  /// Snap targets for a move gesture: the whole screen plus visible, unselected items.
  /// </summary>
  private readonly List<Rect> _references = [];
  /// <summary>
  /// -1 means move. 0–3 are the corner grips and 4–5 the left and right side grips (see Grip).
  /// </summary>
  private int _grip = -1;
  /// <summary>
  /// Union of the selected bounds when the gesture began. Scaling pivots on it and snapping tests
  /// it.
  /// </summary>
  private Rect _groupStart;
  private Vector2 _press;
  private float _compassExpansion;
  private float _staminaWidth;
  private float _initialWidth;
  /// <summary>
  /// Sticky once the pointer has moved at least one pixel. Until then nothing is previewed or
  /// committed, so a plain click never rewrites a placement.
  /// </summary>
  private bool _changed;
  /// <summary>
  /// Screen coordinates of the current snap lines, or null when no snap is active on that axis.
  /// </summary>
  private float? _guideX;
  private float? _guideY;
  private Vector2 _resizePress;
  private Vector2 _resizeSize;
  private Vector2 _optionsScroll;
  private Rect _resizeStart;
  /// <summary>
  /// Nonzero while the window resize grip owns the mouse.
  /// </summary>
  private int _resizeControl;
  private ResizeAxis _resizeAxis;

  /// <summary>
  /// The axis is fixed once a resize drag has moved 4 px, and stays fixed until EndWindowResize.
  /// </summary>
  private enum ResizeAxis
  {
    Undecided,
    Width,
    Height,
    Proportional,
  }

  /// <summary>
  /// Non-finite sizes fall back to defaults, then the size is clamped up to the minimum and down to
  /// the desktop. Example: (100, NaN) on a 1920×1080 desktop gives (280, 410). The desktop bound is
  /// applied last, so it wins when the desktop is smaller than the minimum.
  /// </summary>
  private static Vector2 FitWindow(Vector2 size, Vector2 desktop)
  {
    if (!float.IsFinite(size.x)) size.x = 304f;
    if (!float.IsFinite(size.y)) size.y = 410f;
    return Vector2.Min(Vector2.Max(size, MinimumWindow), desktop);
  }

  private void EndWindowResize()
  {
    // Releases hotControl only if this grip still owns it, so another control's capture is left
    // alone.
    if (_resizeControl != 0 && GUIUtility.hotControl == _resizeControl) GUIUtility.hotControl = 0;
    _resizeControl = 0;
    _resizeAxis = ResizeAxis.Undecided;
  }

  private void WindowFooter()
  {
    // Reserves a 22 px strip, the height of the resize grip, so layout content ends above the grip
    // before the window drag control is added.
    GUILayout.Space(22f);
    WindowControls.Drag(_window.width);
  }

  /// <summary>
  /// A 22×22 square, 3 px in from the bottom-right corner, in the window's own coordinates.
  /// </summary>
  private static Rect ResizeGrip(Vector2 size) =>
    new(size.x - 25f, size.y - 25f, 22f, 22f);

  /// <summary>
  /// Called first in DrawWindow, so the grip sees MouseDown before the layout controls. It handles
  /// painting, the press, dragging and the release for resizing the window.
  /// </summary>
  private void WindowResizeGrip()
  {
    Rect rect = ResizeGrip(_window.size);
    Event current = Event.current;
    int id = GUIUtility.GetControlID(0x504D57, FocusType.Passive);
    EventType type = current.GetTypeForControl(id);
    if (type == EventType.Repaint)
    {
      GUI.skin.button.Draw(rect, GUIContent.none, rect.Contains(current.mousePosition), _resizeControl == id, false, false);
      Color save = GUI.color;
      GUI.color *= GUI.skin.button.normal.textColor;
      // Row r draws 2r+1 dots of 2 px along a diagonal that moves left and down from the corner
      // dot. The three rows give 9 dots, which form a hatched triangle.
      for (int row = 0; row < 3; ++row)
        for (int item = 0; item <= row * 2; ++item)
          GUI.DrawTexture(new Rect(rect.xMax - 5f - item * 2, rect.yMax - 5f - (row * 2 - item) * 2, 2f, 2f), Texture2D.whiteTexture);
      GUI.color = save;
      if (rect.Contains(current.mousePosition))
        GUI.Label(new Rect(8f, rect.y, _window.width - 38f, 22f), L10n.Pick("Drag to resize. Shift locks the proportions.", "Tire pour agrandir. Maj garde les proportions."));
    }
    if (type == EventType.MouseDown && current.button == 0 && rect.Contains(current.mousePosition))
    {
      _resizePress = current.mousePosition;
      _resizeStart = _window;
      _resizeSize = _window.size;
      GUIUtility.hotControl = _resizeControl = id;
      current.Use();
      return;
    }
    // Drag and release events count only for the control that started the resize.
    if (_resizeControl != id || type != EventType.MouseDrag && type != EventType.MouseUp)
      return;
    Vector2 delta = current.mousePosition - _resizePress;
    // The axis is chosen once the pointer has moved 4 px (sqrMagnitude 16). Example: delta (30,10)
    // gives Width, since 30 > 24. Delta (20,15) passes neither test and gives Proportional.
    if (_resizeAxis == ResizeAxis.Undecided && delta.sqrMagnitude >= 16f)
    {
      float x = Mathf.Abs(delta.x), y = Mathf.Abs(delta.y);
      _resizeAxis = x > 2.4f * y ? ResizeAxis.Width : y > 2.4f * x ? ResizeAxis.Height : ResizeAxis.Proportional;
    }
    // Uses the same scale formula as OnGUI, so desktop units match the window rectangle.
    float scale = Mathf.Min(WindowControls.Editor.Scale, Screen.width / MinimumWindow.x, Screen.height / MinimumWindow.y);
    Vector2 desktop = new(Screen.width / scale, Screen.height / scale);
    // available is the space from the window's top-left corner to the desktop edge, so a resize
    // never pushes the window off screen.
    Vector2 available = desktop - _resizeStart.position, start = _resizeStart.size;
    if (_resizeAxis != ResizeAxis.Undecided)
    {
      if (current.shift || Keyboard.current?.shiftKey.isPressed == true || _resizeAxis == ResizeAxis.Proportional)
      {
        // Proportional mode projects delta onto the starting diagonal. Example: start (300,400)
        // and delta (30,40) give 25000/250000 = 0.1, so the ratio is 1.1 and the size becomes
        // (330,440).
        float requested = _resizeAxis == ResizeAxis.Width ? delta.x / start.x : _resizeAxis == ResizeAxis.Height ? delta.y / start.y : Vector2.Dot(delta, start) / start.sqrMagnitude;
        // The ratio is clamped so both sides stay at least the minimum and at most the available
        // space.
        float ratio = Mathf.Clamp(1f + requested, Mathf.Max(MinimumWindow.x / start.x, MinimumWindow.y / start.y), Mathf.Min(available.x / start.x, available.y / start.y));
        _resizeSize = start * ratio;
      }
      else
        _resizeSize = FitWindow(start + (_resizeAxis == ResizeAxis.Width ? new Vector2(delta.x, 0f) : new Vector2(0f, delta.y)), available);
    }
    if (type == EventType.MouseUp)
    {
      // If the axis was never decided, _resizeSize still equals start and nothing is saved.
      if (_resizeSize != start)
        HudPlacement.Together(() =>
        {
          NavigationSettings.EditorWidth.Value = _resizeSize.x;
          NavigationSettings.EditorHeight.Value = _resizeSize.y;
          // The position is stored again against the new size because OnGUI anchors the saved X/Y
          // using the window's width and height.
          NavigationSettings.EditorX.Value = NavigationMath.Normalized(_resizeStart.x, desktop.x, _resizeSize.x);
          NavigationSettings.EditorY.Value = NavigationMath.Normalized(_resizeStart.y, desktop.y, _resizeSize.y);
        });
      EndWindowResize();
    }
    current.Use();
  }

  private void Awake()
  {
    _instance = this;
    // Runs RenderLayout before every canvas render. OnDestroy removes the handler.
    Canvas.preWillRenderCanvases += RenderLayout;
  }

  internal static bool Active => _instance && _instance._open;
  internal static bool Previewing(string id) => Active && _instance._selection.Contains(id);

  /// <summary>
  /// Also true on the frame Close ran, so the Escape press or click that closed the editor is kept
  /// from the game on that frame too.
  /// </summary>
  internal static bool BlocksInput =>
    CharacterWindow.BlocksInput || _instance && (_instance._open || _instance._release == Time.frameCount);

  private static bool Enabled => Plugin.IsEnabled && (NavigationSettings.HudLayout?.Value ?? false);

  /// <summary>
  /// Lookup order: the live gesture rectangle (only after movement), then a title-drag preview,
  /// then the saved placement. Returns false when none of them has a position.
  /// </summary>
  internal static bool PositionFor(string id, out Vector2 position)
  {
    if (Active && _instance._gesture.TryGetValue(id, out ItemDrag drag) && _instance._changed)
    {
      position = HudPlacement.EditedAnchor(id, drag.Rect);
      return true;
    }
    if (NativePanelTitleDrag.TryPreview(id, out position)) return true;
    return HudPlacement.TryGet(id, out position);
  }

  /// <summary>
  /// Only gauges can use centre anchoring. During a moved gesture, dragged gauges always preview by
  /// their centre.
  /// </summary>
  internal static bool UsesCenter(string id) =>
    HudPlacement.Gauge(id) && ((Active && _instance._changed && _instance._gesture.ContainsKey(id)) || HudPlacement.UsesCenter(id));

  /// <summary>
  /// Previews a scale only during a grip gesture that has moved. Meals and potions share a scale,
  /// so dragging either one previews the other. Side grips never change Scale, so they return
  /// InitialScale.
  /// </summary>
  internal static float ScaleFor(string id, float saved)
  {
    if (!Active || _instance._grip < 0 || !_instance._changed) return saved;
    if (_instance._gesture.TryGetValue(id, out ItemDrag drag)) return drag.Scale;
    if ((id == "meals" || id == "potions") &&
        _instance._gesture.TryGetValue(id == "meals" ? "potions" : "meals", out drag))
      return drag.Scale;
    return saved;
  }

  internal static float CompassExpansion =>
    Active && _instance._changed && _instance._gesture.ContainsKey("compass") ? _instance._compassExpansion : NavigationSettings.CompassExpansion.Value;

  /// <summary>
  /// The live stamina width applies only during a side-grip drag (grip 4 or 5) whose primary
  /// selection is a stamina element.
  /// </summary>
  internal static float StaminaWidth =>
    Active && _instance._changed && _instance._grip >= 4 && HudPlacement.Stamina(_instance._selected) ? _instance._staminaWidth : HudPlacement.StaminaWidth.Value;

  /// <summary>
  /// Returns null for non-instrument ids. Callers use ?. to fall back to HudPlacement.Appearance.
  /// </summary>
  internal static ConfigEntry<float> InstrumentScale(string id) => id switch
  {
    "compass" => NavigationSettings.CompassScale,
    "clock" => NavigationSettings.ClockScale,
    "altimeter" => NavigationSettings.AltimeterScale,
    _ => null
  };

  private void OnDestroy()
  {
    Canvas.preWillRenderCanvases -= RenderLayout;
    // Close runs before Restore, so any open gesture is dropped before the native layout is put
    // back.
    Close();
    _native.Restore();
    _instance = null;
  }

  private void LateUpdate()
  {
    // Without a player, a HUD or the plugin, the editor closes, and the native layout is restored
    // only if it had been enabled.
    if (!Plugin.IsEnabled || !Player.m_localPlayer || !Hud.instance)
    {
      Close();
      if (_wasEnabled) _native.Restore();
      _wasEnabled = false;
      return;
    }
    // Discover runs every frame while enabled. Restore runs only on the switch from enabled to
    // disabled.
    if (Enabled)
      _native.Discover();
    else if (_wasEnabled)
      _native.Restore();
    _wasEnabled = Enabled;
    if (!_open) return;
    // An open editor closes on death, cutscenes, the large map, menus, the console or a
    // user-hidden HUD.
    if (Player.m_localPlayer.IsDead() || Player.m_localPlayer.InCutscene() || MapBridge.IsLargeMapOpen() ||
        Menu.IsActive() || Console.IsVisible() || Hud.IsUserHidden())
      Close();
  }

  private void RenderLayout()
  {
    // Applies the layout just before canvases render, so positions set this frame show in this
    // frame.
    if (Enabled && Player.m_localPlayer) _native.Apply();
  }

  internal static void Open(string selected = null)
  {
    // Refuses to open in the same situations that make LateUpdate close the editor, or while the
    // character window is active.
    if (!Plugin.IsEnabled || !_instance || CharacterWindow.Active || !Player.m_localPlayer || !Hud.instance || Hud.IsUserHidden() || Player.m_localPlayer.IsDead() || Player.m_localPlayer.InCutscene()) return;
    _instance._native.Discover();
    if (MapBridge.IsLargeMapOpen()) Minimap.instance.SetMapMode(Minimap.MapMode.Small);
    // A null argument keeps the previous selection. The default "health" falls back to
    // "midgard.health" when only the latter part exists.
    _instance._selected = selected ?? _instance._selected;
    if (_instance._selected == "health" && !_instance._native.Parts.Exists(part => part.Id == "health") &&
        _instance._native.Parts.Exists(part => part.Id == "midgard.health"))
      _instance._selected = "midgard.health";
    _instance.SelectOne(_instance._selected);
    _instance._themesTab = false;
    _instance._open = true;
    // Lets the camera re-check mouse capture now that _open is set.
    GameCamera.instance?.UpdateMouseCapture();
  }

  internal void Close()
  {
    // Does nothing if already closed, so repeated calls don't move _release.
    if (!_open) return;
    WindowControls.Editor.Open = false;
    EndWindowResize();
    if (_hot != 0 && GUIUtility.hotControl == _hot) GUIUtility.hotControl = 0;
    _open = _movingWindow = false;
    EndGesture();
    _release = Time.frameCount;
    if (GameCamera.instance) GameCamera.instance.UpdateMouseCapture();
  }

  internal static void OpenAppearance(string id)
  {
    Open(id);
    // Only switches tabs if Open passed its checks.
    if (Active) _instance._appearanceTab = true;
  }

  internal static void OpenThemes()
  {
    Open(null);
    if (Active) _instance.ShowThemes();
  }

  private void ShowThemes()
  {
    // Ends any gesture because element handling is off on the themes tab.
    EndGesture();
    _themesTab = true;     _themeSection = 0;
    _appearanceScroll = Vector2.zero;
  }

  private static bool InstrumentOn(string id) => id switch
  {
    "compass" => NavigationSettings.Compass.Value,
    "clock" => NavigationSettings.Clock.Value,
    "altimeter" => NavigationSettings.Altimeter.Value,
    _ => false
  };

  private static string InstrumentName(string id) => id switch
  {
    "compass" => L10n.Pick("Compass", "Boussole"),
    "clock" => L10n.Pick("Clock", "Horloge"),
    _ => L10n.Pick("Altimeter", "Altimètre")
  };

  /// <summary>
  /// Instruments that are shown take priority. Otherwise the first part with this id and a live
  /// Target is used, and the result is false if neither exists.
  /// </summary>
  private bool Bounds(string id, out Rect rect, out string label)
  {
    if (InstrumentOn(id))
    {
      rect = NavigationHud.InstrumentRect(id);
      label = InstrumentName(id);
      return true;
    }
    foreach (HudPart part in _native.Parts)
    {
      if (part.Id != id || !part.Target) continue;
      rect = _native.EditorBounds(part);
      label = part.Label;
      // A hidden preview keeps its last visual size.
      if (!part.Target.gameObject.activeInHierarchy)
      {
        // Rebuilt from the previewed or saved anchor, centred for gauges that use it. With no
        // stored position, the anchor comes from the part's own bounds.
        if (PositionFor(id, out Vector2 position)) rect = UsesCenter(id) ? HudPlacement.Centered(position, rect.size) : HudPlacement.At(position, rect.size);
        else rect = HudPlacement.At(HudPlacement.Anchor(rect), rect.size);
      }
      return true;
    }
    rect = default;
    label = null;
    return false;
  }

  private void OnGUI()
  {
    if (!_open || !Plugin.IsEnabled) return;
    // Escape closes the editor and consumes the key before anything is drawn.
    if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape)
    {
      Close();
      Event.current.Use();
      return;
    }
    // GUI state is saved and restored in finally, so later OnGUI code sees the same matrix, skin,
    // colour and depth.
    Matrix4x4 matrix = GUI.matrix;
    GUISkin skin = GUI.skin;
    Color background = GUI.backgroundColor;
    int depth = GUI.depth;
    try
    {
      GUI.depth = -100;
      // The identity matrix keeps selection drawing and HUD hit-testing in real screen pixels. The
      // scaled matrix is set only for the window.
      GUI.matrix = Matrix4x4.identity;
      float scale = Mathf.Min(WindowControls.Editor.Scale, Mathf.Min(Screen.width / MinimumWindow.x, Screen.height / MinimumWindow.y));
      float desktopWidth = Screen.width / scale, desktopHeight = Screen.height / scale;
      // During a resize the live size is shown. Otherwise the saved size is fitted to the desktop.
      _window.size = _resizeControl != 0 ? _resizeSize :
        FitWindow(new Vector2(NavigationSettings.EditorWidth.Value, NavigationSettings.EditorHeight.Value), new Vector2(desktopWidth, desktopHeight));
      if (!_movingWindow && _resizeControl == 0)
        _window.position = new Vector2(NavigationMath.Anchored(NavigationSettings.EditorX.Value, desktopWidth, _window.width),
          NavigationMath.Anchored(NavigationSettings.EditorY.Value, desktopHeight, _window.height));
      // The window in screen pixels, so clicks on it are not taken as HUD clicks.
      Rect panel = new(_window.position * scale, _window.size * scale);
      // HUD interaction is off on the themes tab, while options are open and during a window
      // resize.
      if (Enabled && !_themesTab && !WindowControls.Editor.Open && _resizeControl == 0)
      {
        if (Event.current.type == EventType.Repaint) DrawSelection(scale);
        HandlePointer(panel, Event.current);
      }
      GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
      GUI.skin = WindowAppearance.Skin(skin, false);
      GUI.backgroundColor = WindowControls.Editor.Background(background);
      Vector2 previousPosition = _window.position;
      _window = GUI.Window(GetInstanceID(), _window, DrawWindow, "", WindowControls.Editor.Frame(GUI.skin.window));
      // Keeps the window inside the desktop after GUI.Window returns a moved rectangle.
      _window.x = Mathf.Clamp(_window.x, 0f, desktopWidth - _window.width);
      _window.y = Mathf.Clamp(_window.y, 0f, desktopHeight - _window.height);
      // Any movement marks the window as moving. The position is saved once the left mouse button
      // is up.
      if ((previousPosition - _window.position).sqrMagnitude > 0.0001f) _movingWindow = true;
      if (_movingWindow && !Input.GetMouseButton(0))
      {
        NavigationSettings.EditorX.Value = NavigationMath.Normalized(_window.x, desktopWidth, _window.width);
        NavigationSettings.EditorY.Value = NavigationMath.Normalized(_window.y, desktopHeight, _window.height);
        _movingWindow = false;
      }
    }
    finally
    {
      GUI.matrix = matrix;
      GUI.depth = depth;
      GUI.skin = skin;
      GUI.backgroundColor = background;
    }
  }

  private void DrawWindow(int windowId)
  {
    WindowResizeGrip();
    // A true result from the header ends drawing for this frame. The header also receives Close to
    // call.
    if (WindowControls.Editor.Header(_window.width, _themesTab ? L10n.Pick("HUD themes", "Thèmes du HUD") : L10n.Pick("HUD layout", "Disposition du HUD"), Close, false)) return;
    if (WindowControls.Editor.Open)
    {
      _optionsScroll = GUILayout.BeginScrollView(_optionsScroll);
      WindowControls.Editor.DrawOptions();
      GUILayout.EndScrollView();
      WindowFooter();
      return;
    }
    GUILayout.BeginHorizontal();
    if (GUILayout.Toggle(!_themesTab, L10n.Pick("HUD layout", "Disposition du HUD"), GUI.skin.button)) _themesTab = false;
    // ShowThemes runs only when switching into themes, which resets the section and the scroll.
    if (GUILayout.Toggle(_themesTab, L10n.Pick("HUD themes", "Thèmes du HUD"), GUI.skin.button) && !_themesTab) ShowThemes();
    GUILayout.EndHorizontal();

    if (_themesTab)
    {
      _appearanceScroll = GUILayout.BeginScrollView(_appearanceScroll);
      DrawThemes();
      GUILayout.EndScrollView();
      WindowFooter();
      return;
    }
    if (!Enabled)
    {
      // OnGUI has already returned if the plugin is disabled, so here the layout setting is off.
      // The box is drawn unchecked and writes back its state, so ticking it enables the layout.
      NavigationSettings.HudLayout.Value = GUILayout.Toggle(false, L10n.Pick("Personal HUD layout", "Disposition personnelle du HUD"));
      WindowFooter();
      return;
    }
    GUILayout.BeginHorizontal();
    if (GUILayout.Toggle(!_appearanceTab, L10n.Pick("Elements", "Éléments"), GUI.skin.button)) _appearanceTab = false;
    if (GUILayout.Toggle(_appearanceTab, L10n.Pick("Appearance", "Apparence"), GUI.skin.button)) _appearanceTab = true;
    GUILayout.EndHorizontal();
    if (_appearanceTab)
    {
      _appearanceScroll = GUILayout.BeginScrollView(_appearanceScroll);
      // The appearance page appears only when the primary selection still resolves to bounds.
      if (Bounds(_selected, out _, out string title))
      {
        GUILayout.Label(title);
        DrawSelectedAppearance();
      }
      GUILayout.EndScrollView();
    }
    else
    {
      GUILayout.Label(L10n.Pick("Drag to move. Left Ctrl-click to group. Pull a corner to resize.", "Glisse pour déplacer. Ctrl gauche + clic pour grouper. Tire un coin pour redimensionner."));
      if (_selection.Count > 1)
      {
        GUILayout.BeginHorizontal();
        if (GUILayout.Button(L10n.Pick("Align in a row", "Aligner en rangée"))) AlignSelection(true);
        if (GUILayout.Button(L10n.Pick("Align in a column", "Aligner en colonne"))) AlignSelection(false);
        GUILayout.EndHorizontal();
      }
      else if (HudPlacement.Stretchable(_selected))
        GUILayout.Label(L10n.Pick("Pull a side handle to change width.", "Tire une poignée latérale pour régler la largeur."));
      _scroll = GUILayout.BeginScrollView(_scroll);
      // Lists shown instruments first, then parts that have a live Target, in discovery order.
      foreach (string id in Instruments)
        if (InstrumentOn(id)) Row(id, InstrumentName(id));
      foreach (HudPart part in _native.Parts)
        if (part.Target) Row(part.Id, part.Label);
      GUILayout.EndScrollView();
    }
    GUILayout.BeginHorizontal();
    if (GUILayout.Button(L10n.Pick("Original position", "Position d’origine")))
    {
      EndGesture();
      // Clears the saved placement of every selected id in one batched write.
      HudPlacement.Together(() =>
      {
        foreach (string id in _selection) HudPlacement.Save(id, null);
      });
    }
    if (GUILayout.Button(L10n.Pick("Done", "Terminé"))) Close();
    GUILayout.EndHorizontal();
    WindowFooter();
  }

  private void DrawThemes()
  {
    HudThemeSet.ChooseInterface();
    GUILayout.BeginHorizontal();
    // Section indices are fixed (0 gauges, 1 maps, 2 windows, 3 instruments). Only the button
    // layout pairs them differently.
    ThemeTab(0, L10n.Pick("Resource bars", "Jauges"));
    ThemeTab(3, L10n.Pick("Instruments", "Instruments"));
    GUILayout.EndHorizontal();
    GUILayout.BeginHorizontal();
    ThemeTab(1, L10n.Pick("Map frames", "Cadres de carte"));
    ThemeTab(2, L10n.Pick("Windows", "Fenêtres"));
    GUILayout.EndHorizontal();
    if (_themeSection == 3)
    {
      DrawInstrumentSettings();
      return;
    }
    if (_themeSection == 2) WindowAppearance.Draw();
    else if (_themeSection == 1) HudStyleSettings.DrawMaps();
    else HudStyleSettings.DrawGaugeThemes();
  }

  private void DrawInstrumentSettings()
  {
    GUILayout.BeginHorizontal();
    for (int i = 0; i < Instruments.Length; ++i)
      if (GUILayout.Toggle(_themeInstrument == i, InstrumentName(Instruments[i]), GUI.skin.button)) _themeInstrument = i;
    GUILayout.EndHorizontal();
    // _themeInstrument indexes Instruments. Any id that is neither clock nor altimeter uses the
    // compass settings.
    string id = Instruments[_themeInstrument];
    bool clock = id == "clock", altimeter = id == "altimeter";
    ConfigEntry<bool> shown = clock ? NavigationSettings.Clock : altimeter ? NavigationSettings.Altimeter : NavigationSettings.Compass;
    shown.Value = GUILayout.Toggle(shown.Value, L10n.Pick("Show this instrument", "Afficher cet instrument"));
    WindowAppearance.DrawInstrumentThemes(clock ? NavigationSettings.ClockTheme : altimeter ? NavigationSettings.AltimeterTheme : NavigationSettings.CompassTheme, 3);
    PlayerMapLayersUi.DrawScale(InstrumentScale(id), L10n.Pick("Element size", "Taille de l’élément"), NavigationSettings.MinScale, NavigationSettings.MaxScale);
    PlayerMapLayersUi.DrawScale(clock ? NavigationSettings.ClockTransparency : altimeter ? NavigationSettings.AltimeterTransparency : NavigationSettings.CompassTransparency,
      L10n.Pick("Transparency", "Transparence"), 0f, 1f);
    if (altimeter) WindowAppearance.DrawAltimeterView();
    if (id == "compass")
      HudThemeSet.Horizon.Value = GUILayout.Toggle(HudThemeSet.Horizon.Value, L10n.Pick("Horizon compass band", "Bandeau Horizon"));
  }

  private void ThemeTab(int index, string label)
  {
    if (GUILayout.Toggle(_themeSection == index, label, GUI.skin.button)) _themeSection = index;
  }

  private void DrawSelectedAppearance()
  {
    // The 0.35–4 range matches the clamp applied by a side-grip drag in UpdateGesture.
    if (HudPlacement.Stamina(_selected)) PlayerMapLayersUi.DrawScale(HudPlacement.StaminaWidth, L10n.Pick("Stamina width", "Largeur de l’endurance"), 0.35f, 4f);
    if (_selected == "compass") PlayerMapLayersUi.DrawScale(NavigationSettings.CompassExpansion, L10n.Pick("Compass width", "Largeur boussole"), -1f, 1f, Mathf.RoundToInt(NavigationHud.InstrumentRect(_selected).width) + " px");
    string scaleLabel = L10n.Pick("Element size", "Taille de l’élément");
    if (InstrumentOn(_selected))
    {
      bool clock = _selected == "clock", altimeter = _selected == "altimeter";
      ConfigEntry<float> scale = InstrumentScale(_selected);
      ConfigEntry<float> opacity = altimeter ? NavigationSettings.AltimeterTransparency : clock ? NavigationSettings.ClockTransparency : NavigationSettings.CompassTransparency;
      PlayerMapLayersUi.DrawScale(scale, scaleLabel, NavigationSettings.MinScale, NavigationSettings.MaxScale);
      PlayerMapLayersUi.DrawScale(opacity, L10n.Pick("Transparency", "Transparence"), 0f, 1f);
      if (!clock && !altimeter)
        HudThemeSet.Horizon.Value = GUILayout.Toggle(HudThemeSet.Horizon.Value, L10n.Pick("Horizon compass band", "Bandeau Horizon"));
      WindowAppearance.DrawInstrumentThemes(altimeter ? NavigationSettings.AltimeterTheme : clock ? NavigationSettings.ClockTheme : NavigationSettings.CompassTheme, 3);
      if (altimeter) WindowAppearance.DrawAltimeterView();
    }
    else
    {
      Vector2 current = HudPlacement.Appearance(_selected);
      // The 0.5–2.5 scale range matches the absolute limits a corner drag enforces in
      // UpdateGesture.
      float scale = PlayerMapLayersUi.Slider(current.x, scaleLabel, 0.5f, 2.5f);
      float opacity = PlayerMapLayersUi.Slider(current.y, L10n.Pick("Opacity", "Opacité"), 0f, 1f);
      Vector2 requested = new(scale, opacity);
      // Writes only when a slider actually changed, which avoids a save on every repaint.
      if (requested != current) HudPlacement.SetAppearance(_selected, requested);
      HudStyleSettings.DrawElement(_selected);
    }
    GUILayout.Space(8f);
  }

  private void Row(string id, string label)
  {
    bool selected = _selection.Contains(id);
    // Acts only on a click. With Left Ctrl, membership is toggled. A plain click selects just this
    // id, even inside a group.
    if (GUILayout.Toggle(selected, label, GUI.skin.button) != selected)
    {
      if (LeftCtrl())
      {
        ToggleSelection(id);
        return;
      }
      SelectOne(id);
    }
  }

  /// <summary>
  /// Checks both the new Input System and the legacy Input API.
  /// </summary>
  private static bool LeftCtrl() => Keyboard.current?.leftCtrlKey.isPressed == true || Input.GetKey(KeyCode.LeftControl);

  private void SelectOne(string id)
  {
    _selection.Clear();
    _selected = id;
    // A null id leaves the selection empty.
    if (id != null) _selection.Add(id);
  }

  private void ToggleSelection(string id)
  {
    if (!_selection.Remove(id)) _selection.Add(id);
    // The most recently added remaining id becomes primary, or null once the list is empty.
    _selected = _selection.Count == 0 ? null : _selection[^1];
  }

  /// <summary>
  /// Drops a gesture without saving it. Commit must run before this for changes to persist.
  /// </summary>
  private void EndGesture()
  {
    if (_hot != 0 && GUIUtility.hotControl == _hot) GUIUtility.hotControl = 0;
    _gesture.Clear();
    _references.Clear();
    _changed = false;
    _hot = 0;
    _grip = -1;
    _guideX = _guideY = null;
  }

  private static Rect Union(Rect a, Rect b) =>
    Rect.MinMaxRect(Mathf.Min(a.xMin, b.xMin), Mathf.Min(a.yMin, b.yMin), Mathf.Max(a.xMax, b.xMax), Mathf.Max(a.yMax, b.yMax));

  /// <summary>
  /// Union of every selected item that resolves to bounds. Returns false when none do.
  /// </summary>
  private bool SelectionFrame(out Rect frame)
  {
    frame = default;
    bool any = false;
    foreach (string id in _selection)
    {
      if (!Bounds(id, out Rect rect, out _)) continue;
      frame = any ? Union(frame, rect) : rect;
      any = true;
    }
    return any;
  }

  /// <summary>
  /// Enlarges tiny items to at least 40×22 around their centre so they stay clickable. Example: a
  /// 10×10 item centred at (100,100) becomes (80,89,40,22).
  /// </summary>
  private static Rect Handle(Rect rect)
  {
    Vector2 size = new(Mathf.Max(40f, rect.width), Mathf.Max(22f, rect.height));
    return new Rect(rect.center - size * 0.5f, size);
  }

  /// <summary>
  /// Index bits: bit 0 picks the right side, bit 1 the bottom. 0 top-left, 1 top-right, 2
  /// bottom-left, 3 bottom-right, 4 left middle, 5 right middle. The side length is capped at half
  /// the handle.
  /// </summary>
  private static Rect Grip(Rect r, int index, float side)
  {
    side = Mathf.Min(side, r.width * .5f, r.height * .5f);
    bool left = index == 4 || (index < 4 && (index & 1) == 0);
    float y = index >= 4 ? r.center.y - side * .5f : (index & 2) == 0 ? r.yMin : r.yMax - side;
    return new Rect(left ? r.xMin : r.xMax - side, y, side, side);
  }

  /// <summary>
  /// Side grips exist only for a single stretchable selection.
  /// </summary>
  private int GripCount => _selection.Count == 1 && HudPlacement.Stretchable(_selected) ? 6 : 4;

  private static void Frame(Rect r, float line)
  {
    Texture2D white = Texture2D.whiteTexture;
    // Draws the four edges inside r, each line pixels thick.
    GUI.DrawTexture(new Rect(r.x, r.y, r.width, line), white);
    GUI.DrawTexture(new Rect(r.x, r.yMax - line, r.width, line), white);
    GUI.DrawTexture(new Rect(r.x, r.y, line, r.height), white);
    GUI.DrawTexture(new Rect(r.xMax - line, r.y, line, r.height), white);
  }

  private void DrawSelection(float scale)
  {
    if (!SelectionFrame(out Rect frame)) return;
    Color saved = GUI.color;
    Color32 accent = WindowAppearance.Accent(NavigationSettings.MenuTheme.Value);
    Rect handle = Handle(frame);
    GUI.color = accent;
    // Outline every selected item, then the union as one movement/resize target.
    if (_selection.Count > 1)
      foreach (string id in _selection)
        if (Bounds(id, out Rect item, out _)) Frame(item, 1f);
    Frame(handle, 2f);
    for (int i = 0; i < GripCount; ++i)
    {
      // The drawn grips use 12 px × GUI scale clamped to 9–20. HandlePointer hit-tests larger
      // grips of 17 px × editor scale clamped to 12–24.
      Rect grip = Grip(handle, i, Mathf.Clamp(12f * scale, 9f, 20f));
      GUI.color = Color.black; GUI.DrawTexture(grip, Texture2D.whiteTexture);
      GUI.color = accent; GUI.DrawTexture(new Rect(grip.x + 2f, grip.y + 2f, grip.width - 4f, grip.height - 4f), Texture2D.whiteTexture);
    }
    GUI.color = new Color(1f, 0.17f, 0.2f, 0.96f);
    // Snap guides are 1 px lines across the whole screen.
    if (_guideX.HasValue) GUI.DrawTexture(new Rect(Mathf.Round(_guideX.Value), 0f, 1f, Screen.height), Texture2D.whiteTexture);
    if (_guideY.HasValue) GUI.DrawTexture(new Rect(0f, Mathf.Round(_guideY.Value), Screen.width, 1f), Texture2D.whiteTexture);
    GUI.color = Color.white;
    if (Bounds(_selected, out Rect selected, out string text))
    {
      if (_selection.Count > 1) text = _selection.Count + " " + L10n.Pick("selected elements", "éléments sélectionnés");
      _caption ??= new GUIStyle(GUI.skin.box) { alignment = TextAnchor.MiddleCenter };
      _caption.font = L10n.TextFont;
      _caption.fontSize = Mathf.Max(11, Mathf.RoundToInt(13f * scale));
      Vector2 size = _caption.CalcSize(new GUIContent(text));
      // The caption sits just above the handle and is clamped to stay on screen.
      GUI.Box(new Rect(Mathf.Clamp(handle.x, 0f, Screen.width - size.x), Mathf.Clamp(handle.y - size.y, 0f, Screen.height - size.y), size.x, size.y), text, _caption);
    }
    GUI.color = saved;
  }

  /// <summary>
  /// The smallest handle under the mouse wins, so a small item over a large panel is picked first.
  /// Parts with an inactive Target are skipped.
  /// </summary>
  private string HitTest(Vector2 mouse)
  {
    string nearest = null;
    float area = float.PositiveInfinity;
    void Consider(string id, Rect rect)
    {
      Rect handle = Handle(rect);
      float value = handle.width * handle.height;
      if (value < area && handle.Contains(mouse)) { nearest = id; area = value; }
    }
    foreach (string id in Instruments)
      if (InstrumentOn(id)) Consider(id, NavigationHud.InstrumentRect(id));
    foreach (HudPart part in _native.Parts)
      if (part.Target && part.Target.gameObject.activeInHierarchy) Consider(part.Id, part.VisualRect());
    // Falls back to the primary selection, which lets a hidden selected item still be grabbed
    // through its preview bounds.
    if (nearest == null && _selected != null && Bounds(_selected, out Rect selected, out _) && Handle(selected).Contains(mouse)) return _selected;
    return nearest;
  }

  private void HandlePointer(Rect panel, Event e)
  {
    int id = GUIUtility.GetControlID(0x504D4C, FocusType.Passive);
    EventType type = e.GetTypeForControl(id);
    // Only left presses outside the editor window start HUD interaction.
    if (type == EventType.MouseDown && e.button == 0 && !panel.Contains(e.mousePosition))
    {
      bool adding = LeftCtrl();
      int grip = -1;
      // Ctrl-clicks never grab grips. They only change membership.
      if (!adding && SelectionFrame(out Rect frame))
      {
        Rect handle = Handle(frame);
        // Side grips (5, 4) first: on a short handle the corners would cover them.
        for (int i = GripCount - 1; i >= 0; --i)
          if (Grip(handle, i, Mathf.Clamp(17f * WindowControls.Editor.Scale, 12f, 24f)).Contains(e.mousePosition)) { grip = i; break; }
      }
      if (grip < 0)
      {
        // A press on the primary item's handle keeps that item even if a smaller one overlaps it.
        // Otherwise HitTest decides.
        string hit = adding || _selected == null || !Bounds(_selected, out Rect selected, out _) || !Handle(selected).Contains(e.mousePosition)
          ? HitTest(e.mousePosition)
          : _selected;
        if (hit == null) return;
        if (adding)
        {
          ToggleSelection(hit);
          e.Use();
          return;
        }
        // Pressing a member of the current group keeps the group, so it moves together.
        if (!_selection.Contains(hit)) SelectOne(hit);
      }
      BeginGesture(grip, e.mousePosition);
      // hotControl is taken only when something will move. The press is consumed either way.
      if (_gesture.Count > 0) GUIUtility.hotControl = _hot = id;
      e.Use();
    }
    else if (_gesture.Count > 0 && (type == EventType.MouseDrag || (type == EventType.MouseUp && e.button == 0)))
    {
      Vector2 delta = e.mousePosition - _press;
      _changed |= delta.sqrMagnitude >= 1f;
      // Alt disables snapping for this update.
      if (_changed) UpdateGesture(delta, e.alt);
      if (type == EventType.MouseUp)
      {
        // A release without movement commits nothing.
        if (_changed) Commit();
        EndGesture();
      }
      e.Use();
    }
  }

  private void BeginGesture(int grip, Vector2 press)
  {
    // Clears any old gesture first, so the snapshot below is the only state.
    EndGesture();
    _grip = grip;
    _press = press;
    SelectionFrame(out _groupStart);
    foreach (string id in _selection)
      if (Bounds(id, out Rect rect, out _))
        _gesture[id] = new ItemDrag(rect, InstrumentScale(id)?.Value ?? HudPlacement.Appearance(id).x);
    _compassExpansion = NavigationSettings.CompassExpansion.Value;
    _staminaWidth = _initialWidth = HudPlacement.StaminaWidth.Value;
    if (grip >= 0) return;
    // The screen rectangle lets its edges and centre act as snap lines.
    _references.Add(new Rect(0, 0, Screen.width, Screen.height));
    foreach (string id in Instruments)
      if (!_selection.Contains(id) && InstrumentOn(id)) _references.Add(NavigationHud.InstrumentRect(id));
    foreach (HudPart part in _native.Parts)
    {
      if (!part.Target || !part.Target.gameObject.activeInHierarchy || _selection.Contains(part.Id)) continue;
      Rect rect = part.VisualRect();
      // Skips rectangles of 2 px or less and those at 95 % or more of the screen on either axis,
      // so degenerate or full-screen parts don't attract snapping.
      if (rect.width > 2 && rect.height > 2 && rect.width < Screen.width * .95f && rect.height < Screen.height * .95f)
        _references.Add(rect);
    }
  }

  private void UpdateGesture(Vector2 delta, bool unsnapped)
  {
    if (_grip < 0)
    {
      MoveGroup(delta, unsnapped);
      return;
    }
    // Grip 4 counts as left and grip 5 as right. Both count as top, which matters only for corner
    // anchors. The anchor is the opposite side or corner of the starting group.
    bool left = _grip == 4 || (_grip & 1) == 0, top = (_grip & 2) == 0;
    Vector2 anchor = new(left ? _groupStart.xMax : _groupStart.xMin, top ? _groupStart.yMax : _groupStart.yMin);
    if (_grip >= 4)
    {
      ItemDrag drag = _gesture[_selected];
      Rect start = drag.Start, rect = start;
      // Side grips resize the primary item only. The width grows toward the dragged side and is
      // never below 1.
      float width = Mathf.Max(1f, start.width + (left ? -delta.x : delta.x));
      if (_selected == "compass")
      {
        float current = NavigationHud.EffectiveScale(drag.Scale);
        // The compass width is limited to the room between the anchor and the screen edge, turned
        // into an expansion, and turned back into the width that expansion really spans.
        float maximumWidth = Mathf.Min(width, left ? anchor.x : Screen.width - anchor.x);
        _compassExpansion = NavigationMath.ExpansionFor(Screen.width / current, maximumWidth / current);
        width = NavigationMath.CompassSpan(Screen.width / current, _compassExpansion) * current;
      }
      else
      {
        // Width scales the stamina setting proportionally. Example: initial 1 and start width 200.
        // Dragging to 300 gives 1.5 and width 300. Dragging to 1000 gives 5, which clamps to 4 and
        // sets the width to 800.
        _staminaWidth = Mathf.Clamp(_initialWidth * width / start.width, .35f, 4f);
        width = start.width * _staminaWidth / _initialWidth;
      }
      rect.width = width;
      // A left grip keeps the right edge fixed at the anchor.
      if (left) rect.x = anchor.x - width;
      drag.Rect = rect;
      return;
    }
    Vector2 initial = new(left ? -_groupStart.width : _groupStart.width, top ? -_groupStart.height : _groupStart.height);
    // The factor is 1 plus the projection of delta onto the anchor-to-corner vector. Example: a
    // 200×100 group, grip 3 and delta (20,10) give 5000/50000 = 0.1, so the factor is 1.1.
    float next = 1f + Vector2.Dot(delta, initial) / Mathf.Max(1f, initial.sqrMagnitude);
    float minimum = 0f, maximum = float.PositiveInfinity;
    foreach (KeyValuePair<string, ItemDrag> item in _gesture)
    {
      ItemDrag drag = item.Value;
      Rect start = drag.Start;
      // Keeps each item's final scale within 0.5–2.5. Example: InitialScale 1.25 allows a factor
      // of 0.4–2.
      minimum = Mathf.Max(minimum, .5f / drag.InitialScale);
      maximum = Mathf.Min(maximum, 2.5f / drag.InitialScale);
      bool gauge = HudPlacement.Gauge(item.Key);
      // Gauges are limited by their centre, other items by the corner farthest from the anchor.
      float x = gauge ? start.center.x : left ? start.xMin : start.xMax;
      float y = gauge ? start.center.y : top ? start.yMin : start.yMax;
      maximum = Mathf.Min(maximum, Room(anchor.x, x, Screen.width), Room(anchor.y, y, Screen.height));
      if (item.Key == "compass")
        maximum = Mathf.Min(maximum, Screen.width / (start.width + 16f * drag.InitialScale));
    }
    // The upper bound is never below 1, so an item already outside its room blocks growth without
    // forcing a shrink.
    next = Mathf.Clamp(next, minimum, Mathf.Max(1f, maximum));
    foreach (KeyValuePair<string, ItemDrag> item in _gesture)
    {
      ItemDrag drag = item.Value;
      drag.Scale = drag.InitialScale * next;
      // Positions scale about the anchor, so the group keeps its shape.
      drag.Rect = new Rect(anchor + (drag.Start.position - anchor) * next, drag.Start.size * next);
      if (item.Key == "compass") _compassExpansion = NavigationMath.ExpansionFor(Screen.width / drag.Scale, drag.Rect.width / drag.Scale);
    }
  }

  /// <summary>
  /// Returns how far the offset from origin to end may be multiplied before end reaches 0 or
  /// extent. Example: origin 100, end 300 and extent 1000 give 900/200 = 4.5. Offsets under 0.01
  /// impose no limit.
  /// </summary>
  private static float Room(float origin, float end, float extent)
  {
    float delta = end - origin;
    return Mathf.Abs(delta) < .01f ? float.PositiveInfinity : (delta > 0 ? extent - origin : -origin) / delta;
  }

  private void MoveGroup(Vector2 delta, bool unsnapped)
  {
    Vector2 min = new(float.NegativeInfinity, float.NegativeInfinity), max = new(float.PositiveInfinity, float.PositiveInfinity);
    foreach (KeyValuePair<string, ItemDrag> item in _gesture)
    {
      Rect start = item.Value.Start;
      bool gauge = HudPlacement.Gauge(item.Key);
      // Limits delta so no item's reference point leaves the screen. The Min/Max with zero lets an
      // item already off-screen stay there instead of jumping back.
      min = Vector2.Max(min, Vector2.Min(Vector2.zero, -(gauge ? start.center : start.min)));
      max = Vector2.Min(max, Vector2.Max(Vector2.zero, new Vector2(Screen.width, Screen.height) - (gauge ? start.center : start.max)));
    }
    delta = Vector2.Min(max, Vector2.Max(min, delta));
    _guideX = _guideY = null;
    if (!unsnapped)
    {
      Rect selected = _groupStart;
      selected.position += delta;
      // The snap threshold is about 5 px. The x and y axes snap independently.
      float x = 5.01f, y = 5.01f;
      foreach (Rect reference in _references)
      {
        Nearest(selected.xMin, selected.center.x, selected.xMax, reference.xMin, reference.center.x, reference.xMax, ref x, ref _guideX);
        Nearest(selected.yMin, selected.center.y, selected.yMax, reference.yMin, reference.center.y, reference.yMax, ref y, ref _guideY);
      }
      // A snap is applied only if the corrected delta still respects the on-screen limits.
      // Otherwise its guide is dropped.
      if (_guideX.HasValue && delta.x + x >= min.x && delta.x + x <= max.x) delta.x += x;
      else _guideX = null;
      if (_guideY.HasValue && delta.y + y >= min.y && delta.y + y <= max.y) delta.y += y;
      else _guideY = null;
    }
    foreach (ItemDrag drag in _gesture.Values)
      drag.Rect = new Rect(drag.Start.position + delta, drag.Start.size);
  }

  /// <summary>
  /// Compares the start, centre and end of the selection with those of one reference, in all 9
  /// pairings. It keeps any offset smaller than best and records the reference coordinate as the
  /// guide. Example: selection xMin 103 and reference xMin 100 give -3, which beats 5.01.
  /// </summary>
  private static void Nearest(float a, float b, float c, float p, float q, float r, ref float best, ref float? guide)
  {
    for (int anchor = 0; anchor < 3; ++anchor)
    for (int reference = 0; reference < 3; ++reference)
    {
      float value = reference == 0 ? p : reference == 1 ? q : r;
      float distance = value - (anchor == 0 ? a : anchor == 1 ? b : c);
      if (Mathf.Abs(distance) >= Mathf.Abs(best)) continue;
      best = distance;
      guide = value;
    }
  }

  private void Commit()
  {
    // All writes for the gesture go through one Together batch.
    HudPlacement.Together(() =>
    {
      foreach (KeyValuePair<string, ItemDrag> item in _gesture)
      {
        string id = item.Key;
        ItemDrag drag = item.Value;
        // Only corner grips change scale. Non-instruments keep their opacity (the appearance y
        // value).
        if (_grip >= 0 && _grip < 4)
        {
          ConfigEntry<float> scale = InstrumentScale(id);
          if (scale != null) scale.Value = drag.Scale;
          else HudPlacement.SetAppearance(id, new Vector2(drag.Scale, HudPlacement.Appearance(id).y));
        }
        if (_grip >= 0 && id == "compass") NavigationSettings.CompassExpansion.Value = _compassExpansion;
        if (_grip >= 4 && HudPlacement.Stamina(id)) HudPlacement.StaminaWidth.Value = _staminaWidth;
        // Every dragged item's position is saved, whichever kind of gesture it was.
        HudPlacement.SaveEdited(id, HudPlacement.EditedAnchor(id, drag.Rect));
      }
    });
  }

  private void AlignSelection(bool row)
  {
    // Aligns centres on one axis to the primary item, which itself stays in place. A row shares
    // the primary's y and a column its x.
    if (!Bounds(_selected, out Rect reference, out _)) return;
    HudPlacement.Together(() =>
    {
      foreach (string id in _selection)
      {
        if (id == _selected || !Bounds(id, out Rect rect, out _)) continue;
        Vector2 center = rect.center;
        if (row) center.y = reference.center.y; else center.x = reference.center.x;
        rect.center = center;
        HudPlacement.SaveEdited(id, HudPlacement.EditedAnchor(id, rect));
      }
    });
  }
}
