/*
 * Moves the minimap's native pin-selection buttons into a docked side panel on the large map, and
 * adds tabbed groups of extra landmark symbols below them, while Harmony prefixes can skip the
 * native map mouse and motion handlers. On each call, Sync releases everything when the map, local
 * player or plugin is missing, waits for Landmarks.Ready, attaches once, then keeps placement, the
 * visible group, localised text, docking and colours in step. Attach snapshots each native
 * button's layout in a NativeSlot before reparenting it, and Release puts every button back and
 * destroys the panel. The palette writes its own selection frames into the dictionary that
 * Landmarks.SelectionIcons returns, and removes only entries that still point at its own frames.
 * One MapPinFilterClick per symbol tile reports hover back to the palette and toggles that
 * symbol's filter on right-click.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Splatform;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using Game = global::Game;

namespace PlayerMapLayers
{
    /// <summary>
    /// Guards the native map mouse handlers. They are skipped while the overlay owns the mouse, and right or middle
    /// clicks are skipped when a held route consumes that button's release.
    /// </summary>
    [HarmonyPatch]
    internal static class MapInputGuardPatch
    {
        /// <summary>Every Minimap instance method whose name is in the guarded set.</summary>
        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            // Both double-click spellings are listed; only names that actually exist on Minimap
            // are yielded, so absent ones are ignored.
            var guarded = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal)
            {
                "OnMapLeftClick", "OnMapRightClick", "OnMapMiddleClick",
                "OnMapDoubleClick", "OnMapDblClick", "OnMapLeftDown",
                "OnMapLeftUp", "RemovePinUnderPointer" };
            // Every overload with a guarded name is yielded, so each of them gets the same prefix.
            var methods = typeof(Minimap).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            for (int i = 0; i < methods.Length; i++)
                if (guarded.Contains(methods[i].Name)) yield return methods[i];
        }

        /// <summary>Returns false to skip the native handler.</summary>
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static bool Prefix(Minimap __instance, MethodBase __originalMethod)
        {
            // While the overlay owns the mouse, every guarded handler is skipped, whatever the
            // button.
            if (PlayerMapLayersUi.ShouldBlockMapMouseInput()) return false;
            MapFollowButton gesture;
            // RemovePinUnderPointer is treated as a right-button gesture, the same as
            // OnMapRightClick.
            switch (__originalMethod.Name)
            {
                case "RemovePinUnderPointer":
                case "OnMapRightClick":
                    gesture = MapFollowButton.Right;
                    break;
                case "OnMapMiddleClick":
                    gesture = MapFollowButton.Middle;
                    break;
                default:
                    gesture = MapFollowButton.Off;
                    break;
            }
            // The native handler runs unless this is a right or middle gesture and the large map
            // image carries a MapRouteHold that consumes that button's release. Left, double-click
            // and other handlers always run when the overlay is not blocking.
            return gesture == MapFollowButton.Off
                || !__instance.m_mapImageLarge.TryGetComponent(out MapRouteHold route) || !route.ConsumesRelease(gesture);
        }
    }

    [HarmonyPatch(typeof(Minimap), "UpdateMap")]
    internal static class MapMotionGuardPatch
    {
        /// <summary>
        /// Returning false skips that call of Minimap.UpdateMap entirely while map motion input is
        /// blocked.
        /// </summary>
        private static bool Prefix() => !PlayerMapLayersUi.ShouldBlockMapMotionInput();
    }

    /// <summary>Reparents the native symbol row, keeping the native controls and tooltip strings.</summary>
    internal sealed class MapPinPalette
    {
        /// <summary>
        /// Canvas-unit width of the panel; the two 114-wide columns at x 7 and 124 fit inside it.
        /// </summary>
        private const float Width = 246f;
        private Minimap _map;
        private RectTransform _root;
        private HudPart _bounds;
        private HudPart _mapBounds;
        private Dictionary<Minimap.PinType, Image> _selectedIcons;
        private NativeSlot[] _native;
        private GameObject _hints;
        private bool _hintsActive;
        private Image _background;
        private TMP_Text _heading, _hint;
        private bool _placementEnabled;
        private Landmark _hovered;
        private int _group;
        private UiLanguage? _language;
        private Minimap.PinType _lastSelected;
        /// <summary>
        /// The -1 sentinels never match a real palette or opacity, so the first Sync after
        /// attaching or releasing repaints.
        /// </summary>
        private int _palette = -1;
        private float _opacity = -1;
        /// <summary>
        /// Images disabled by HideImage, re-enabled by Release.
        /// </summary>
        private readonly List<Image> _hiddenImages = new List<Image>();
        /// <summary>
        /// Indexed by group number, in the same order as Landmark.Groups.
        /// </summary>
        private readonly List<(Image Graphic, TMP_Text Label)> _tabs = new List<(Image, TMP_Text)>();
        private readonly List<(Landmark Mark, int Group, RectTransform Root, Image Selected, TMP_Text Label)> _marks =
            new List<(Landmark, int, RectTransform, Image, TMP_Text)>();
        private readonly List<Image> _tiles = new List<Image>();

        /// <summary>Whether the screen point lies over the visible palette.</summary>
        internal bool Contains(Vector2 screen) => _root && _root.gameObject.activeInHierarchy && _bounds.ScreenRect().Contains(screen);

        internal void Sync(Minimap map)
        {
            if (!map || !Player.m_localPlayer || !Plugin.IsEnabled) { Release(); return; }
            // The cast compares references, so a previous map that Unity has already destroyed
            // still triggers a release.
            if (!ReferenceEquals(_map, map) && (object)_map != null) Release();
            if (!Landmarks.Ready(map)) return;
            // Attach can return without creating _root when native buttons are not ready, so a
            // later Sync retries.
            if (!_root) Attach(map);
            if (!_root || !map.m_largeRoot.activeInHierarchy) return;
            if (_placementEnabled != NavigationSettings.HasLandmarks) SetPlacement(NavigationSettings.HasLandmarks);
            var selected = Landmarks.Selected(map);
            // When the selection changes elsewhere, the tab holding the selected symbol is shown;
            // a native pin type matches no mark and leaves the group unchanged.
            if (selected != _lastSelected)
            {
                _lastSelected = selected;
                foreach (var mark in _marks) if (mark.Mark.Type == selected) { ShowGroup(mark.Group); break; }
            }
            // The native hint row is hidden on every Sync in case something reactivates it.
            if (_hints && _hints.activeSelf) _hints.SetActive(false);
            foreach (var slot in _native) slot.Show();
            Dock(_root, _mapBounds);
            // _language starts null, so the first Sync always fills in the heading, tab and symbol
            // labels.
            if (_language != L10n.Current)
            {
                _language = L10n.Current;
                _heading.text = L10n.Pick("Places", "Repères");
                Hover(_hovered);
                for (var i = 0; i < _tabs.Count; i++) _tabs[i].Label.text = Landmark.Groups[i].Label;
                foreach (var mark in _marks) mark.Label.text = mark.Mark.Label;
            }
            if (_palette != WindowAppearance.Palette || _opacity != WindowControls.Map.Opacity) Paint();
        }

        /// <summary>
        /// Fits the panel into the part of the map rect that is on screen, scaling down when
        /// needed.
        /// </summary>
        private static void Dock(RectTransform panel, HudPart mapBounds)
        {
            var map = mapBounds.ScreenRect();
            var canvas = ((RectTransform)panel.parent).rect;
            if (canvas.width <= 0 || canvas.height <= 0 || map.width <= 0 || map.height <= 0) return;
            // Screen pixels per canvas unit, computed separately for each axis.
            var pixelsPerUnit = map.width / canvas.width;
            var verticalPixelsPerUnit = map.height / canvas.height;
            var visibleLeft = Mathf.Max(0f, map.xMin);
            var visibleRight = Mathf.Min(map.xMax, Screen.width);
            var visibleBottom = Mathf.Max(0f, map.yMin);
            var visibleTop = Mathf.Min(map.yMax, Screen.height);
            // The scale is the user's map scale, capped so the panel fits the visible width minus
            // 16 units and height minus 40 units. With 800 visible pixels at one pixel per unit,
            // the width limit is (800 - 16) / 246 ≈ 3.19.
            var fit = Mathf.Min(WindowControls.Map.Scale,
                ((visibleRight - visibleLeft) / pixelsPerUnit - 16) / panel.sizeDelta.x,
                ((visibleTop - visibleBottom) / verticalPixelsPerUnit - 40) / panel.sizeDelta.y);
            // A floor of 0.1 keeps the panel from collapsing when the visible area is tiny.
            panel.localScale = Vector3.one * Mathf.Max(0.1f, fit);
            // Shifts left by the amount the map overhangs the right screen edge, plus 8 units.
            // With map.xMax 1100 on a 1000-pixel screen at one pixel per unit, x becomes -108.
            panel.anchoredPosition = new Vector2((visibleRight - map.xMax) / pixelsPerUnit - 8,
                                                (map.center.y - (visibleBottom + visibleTop) * 0.5f) / verticalPixelsPerUnit);
        }

        /// <summary>Shows the hint for the hovered landmark, or the general placement hint.</summary>
        internal void Hover(Landmark mark)
        {
            // Landmarks disabled always shows the enable-placement hint, whatever the mark;
            // otherwise a null mark or hint falls back to the general instruction.
            _hovered = mark;
            if (_hint) _hint.text = NavigationSettings.HasLandmarks
                ? mark?.Hint ?? L10n.Pick("Choose a symbol, then double-click the location.", "Choisis un symbole puis double-clique sur le lieu.")
                : L10n.Pick("Choose a custom symbol to enable placement.", "Choisis un pictogramme pour activer la pose.");
        }

        private void Attach(Minimap map)
        {
            // The eight native selection frames; each frame's parent is the button that gets
            // moved.
            var nativePins = new[] { map.m_selectedIcon0, map.m_selectedIcon1, map.m_selectedIcon2, map.m_selectedIcon3,
                                     map.m_selectedIcon4, map.m_selectedIconDeath, map.m_selectedIconBoss, map.m_selectedIconPing };
            // Defer until every native selection button exists inside a RectTransform.
            if (nativePins.Any(image => !image || image.transform.parent is not RectTransform)) return;
            _map = map;
            _selectedIcons = Landmarks.SelectionIcons(map);
            // Layouts are snapshotted before any button is reparented, so Release can restore them
            // exactly.
            _native = nativePins.Select(image => new NativeSlot(image)).ToArray();
            _root = Child((RectTransform)map.m_largeRoot.transform, "PML Map pins");
            _root.pivot = _root.anchorMin = _root.anchorMax = new Vector2(1f, .5f);
            _root.anchoredPosition = new Vector2(-9f, 0f);
            // These HudPart wrappers serve here only for their screen rects, in Contains and Dock.
            _bounds = new HudPart("", "", "", _root, null);
            _background = _root.gameObject.AddComponent<Image>();
            _mapBounds = new HudPart("", "", "", (RectTransform)_root.parent, null);
            _heading = Text(_root, "Heading", 16);
            Box(_heading.rectTransform, 9, 3, Width - 18, 23);
            _hint = Text(_root, "Hint", 12);
            // Each distinct native parent has its own and its "Bkg" child's image hidden once.
            foreach (var parent in _native.Select(slot => slot.Parent).Distinct())
            {
                HideImage(parent.GetComponent<Image>());
                HideImage(parent.Find("Bkg")?.GetComponent<Image>());
            }
            // Only the first slot's parent is searched for the native hint row; its active state
            // is kept for Release.
            var nativeHints = _native[0].Parent.Find("iconhints");
            if (nativeHints)
            {
                _hints = nativeHints.gameObject;
                _hintsActive = _hints.activeSelf;
                _hints.SetActive(false);
            }
            // These are the Minimap's own buttons, so they retain its localised tooltips.
            // Only scale/position the reparented controls.
            for (var i = 0; i < _native.Length; i++)
            {
                var button = _native[i].Button;
                button.SetParent(_root, false);
                button.localScale = Vector3.one;
                // One row of eight 25-unit squares at y 29, starting at x 9 and stepping 29 units.
                Box(button, 9 + i * 29, 29, 25, 25);
            }
            for (var group = 0; group < Landmark.Groups.Length; group++)
            {
                var tab = Child(_root, "Group " + group);
                // Two tabs per row: group 3 sits at x 7 + 117 = 124, y 61 + 25 = 86.
                Box(tab, 7 + group % 2 * 117, 61 + group / 2 * 25, 114, 23);
                var background = tab.gameObject.AddComponent<Image>();
                var select = tab.gameObject.AddComponent<Button>();
                select.targetGraphic = background;
                // A per-iteration copy, so each listener shows its own group rather than the
                // loop's final value.
                var tabGroup = group;
                select.onClick.AddListener(() =>
                {
                    // Recording the current selection stops the next Sync from jumping back to the
                    // selected symbol's tab.
                    _lastSelected = Landmarks.Selected(map);
                    ShowGroup(tabGroup);
                });
                var label = Text(tab, "Label", 13);
                Stretch(label.rectTransform);
                _tabs.Add((background, label));
                var slot = 0;
                foreach (var mark in Landmark.Groups[group].Items)
                {
                    // Pins the native row already selects are skipped.
                    if (!Landmarks.Owns(mark.Type) || _selectedIcons.ContainsKey(mark.Type)) continue;
                    // Two symbols per row.
                    var pin = Child(_root, "Pin " + mark.Art);
                    // Slots count only the symbols shown in this group; slot 3 lands at x 124, y
                    // 117 + 39 = 156.
                    Box(pin, 7 + slot % 2 * 117, 117 + slot / 2 * 39, 114, 36);
                    slot++;
                    var tile = pin.gameObject.AddComponent<Image>();
                    _tiles.Add(tile);
                    var choose = pin.gameObject.AddComponent<Button>();
                    choose.targetGraphic = tile;
                    choose.onClick.AddListener(() =>
                    {
                        // A click turns landmark placement on if it was off, arms the symbol, and
                        // records the selection so Sync does not switch tabs.
                        PlayerMapLayersUi.ConsumeMapClick();
                        if (!NavigationSettings.HasLandmarks) { NavigationSettings.Landmarks.Value = true; SetPlacement(true); }
                        Landmarks.Arm(mark);
                        _lastSelected = Landmarks.Selected(map);
                    });
                    var filter = pin.gameObject.AddComponent<MapPinFilterClick>();
                    filter.Mark = mark;
                    filter.Palette = this;
                    var icon = Child(pin, "Icon").gameObject.AddComponent<Image>();
                    Box(icon.rectTransform, 4f, 5f, 26f, 26f);
                    icon.sprite = NavigationArt.Icon(mark.Art);
                    icon.preserveAspect = true;
                    icon.raycastTarget = false;
                    // Keep the native frame inside the icon's footprint.
                    var selected = Child(icon.rectTransform, "Selected").gameObject.AddComponent<Image>();
                    Stretch(selected.rectTransform);
                    // The frame reuses the native selection sprite and image type, so palette
                    // selections look like native ones.
                    selected.sprite = map.m_selectedIcon0.sprite;
                    selected.type = map.m_selectedIcon0.type;
                    selected.raycastTarget = false;
                    // Stays hidden until SetPlacement shows it for the selected symbol.
                    selected.enabled = false;
                    filter.Icon = icon;
                    // Sets the initial white or gray tint from the current filter state.
                    filter.Tint(map);
                    var name = Text(pin, "Name", 12);
                    Box(name.rectTransform, 32, 1, 80, 34);
                    _marks.Add((mark, group, pin, selected, name));
                }
            }
            SetPlacement(NavigationSettings.HasLandmarks);
            ShowGroup(_group);
        }

        /// <summary>
        /// Enabling puts every palette frame into the shared selection dictionary. Disabling
        /// removes an entry only if it still holds this palette's frame, so entries that now point
        /// at another frame survive.
        /// </summary>
        private void SetPlacement(bool enabled)
        {
            _placementEnabled = enabled;
            foreach (var mark in _marks)
            {
                if (enabled) _selectedIcons[mark.Mark.Type] = mark.Selected;
                else if (_selectedIcons.TryGetValue(mark.Mark.Type, out var image) && image == mark.Selected)
                    _selectedIcons.Remove(mark.Mark.Type);
                // A frame is visible only while placement is on and its symbol is the current
                // selection.
                mark.Selected.enabled = enabled && Landmarks.Selected(_map) == mark.Mark.Type;
            }
            Hover(_hovered);
        }

        /// <summary>
        /// Shows one group's tiles and resizes the panel. Five visible tiles give (5 + 1) / 2 = 3
        /// rows, height 117 + 117 = 234, the hint at y 234 and a root 268 units tall. No tiles give
        /// 117 and 151.
        /// </summary>
        private void ShowGroup(int group)
        {
            _group = group; Hover(null);
            var visible = 0;
            foreach (var mark in _marks)
            {
                var on = mark.Group == group; mark.Root.gameObject.SetActive(on); if (on) visible++;
            }
            var rows = (visible + 1) / 2;
            float height = 117 + 39 * rows;
            Box(_hint.rectTransform, 8, height, 230, 30);
            _root.sizeDelta = new Vector2(Width, height + 34);
            Paint();
        }

        private void Paint()
        {
            // The painted values are stored so Sync repaints only when they change.
            _palette = WindowAppearance.Palette;
            _opacity = WindowControls.Map.Opacity;
            Color body = WindowAppearance.Body(_palette);
            Color accent = WindowAppearance.Ink(_palette);
            var label = WindowAppearance.Foreground(_palette);
            // Palette 0 uses a fixed dark body colour instead of the palette's own.
            if (_palette == 0) body = new Color(0.12f, 0.105f, 0.095f);
            body.a = 0.94f * _opacity; _background.color = body; _heading.color = accent; _hint.color = label;
            for (var i = 0; i < _tabs.Count; i++)
            {
                // The active tab blends 42% toward the accent; the others darken 30% toward black.
                // Tiles below darken 22%.
                _tabs[i].Graphic.color = i == _group ? Color.Lerp(body, accent, 0.42f) : Color.Lerp(body, Color.black, 0.3f);
                _tabs[i].Label.color = label;
            }
            foreach (var tile in _tiles) tile.color = Color.Lerp(body, Color.black, 0.22f);
            foreach (var mark in _marks) mark.Label.color = label;
        }

        /// <summary>
        /// Null or already disabled images are skipped, so Release never enables an image that
        /// started out disabled.
        /// </summary>
        private void HideImage(Image image)
        {
            // Remember each hidden image so Release can enable it again.
            if (!image || !image.enabled) return;
            _hiddenImages.Add(image);
            image.enabled = false;
        }
        private static RectTransform Child(RectTransform parent, string name)
        {
            var child = new GameObject(name, typeof(RectTransform)).transform as RectTransform;
            child.SetParent(parent, false); return child;
        }
        /// <summary>
        /// Reads the font from _map, so it works only after Attach has assigned _map. Auto-sizing
        /// may shrink text by up to 2 points.
        /// </summary>
        private TMP_Text Text(RectTransform parent, string name, int size)
        {
            var text = Child(parent, name).gameObject.AddComponent<TextMeshProUGUI>();
            text.font = _map.m_biomeNameLarge.font;
            text.fontSize = size;
            text.enableAutoSizing = true;
            text.fontSizeMin = size - 2;
            text.fontSizeMax = size;
            text.alignment = TextAlignmentOptions.Midline;
            text.raycastTarget = false;
            return text;
        }
        /// <summary>
        /// Anchors and pivots at the top-left corner; y is given as a distance downward.
        /// </summary>
        private static void Box(RectTransform r, float x, float y, float w, float h)
        {
            r.anchorMin = r.anchorMax = r.pivot = Vector2.up; r.anchoredPosition = new Vector2(x, -y); r.sizeDelta = new Vector2(w, h);
        }
        private static void Stretch(RectTransform r)
        {
            r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one; r.offsetMin = r.offsetMax = Vector2.zero;
        }

        internal void Release()
        {
            // Returns only when nothing was attached; a destroyed map still continues so the
            // native controls and the panel are cleaned up.
            if ((object)_map == null) return;
            foreach (var mark in _marks)
                if (_selectedIcons.TryGetValue(mark.Mark.Type, out var image) && image == mark.Selected)
                    _selectedIcons.Remove(mark.Mark.Type);
            // Restoring in ascending original sibling order lets each SetSiblingIndex land where
            // it was, since lower slots are already back in place.
            foreach (var slot in _native.OrderBy(s => s.Order)) slot.Restore();
            foreach (var image in _hiddenImages) if (image) image.enabled = true;
            if (_hints) _hints.SetActive(_hintsActive);
            // Deactivating first hides the panel at once, because Destroy only takes effect at the
            // end of the frame.
            if (_root) { _root.gameObject.SetActive(false); UnityEngine.Object.Destroy(_root.gameObject); }
            _hiddenImages.Clear(); _tiles.Clear(); _marks.Clear(); _tabs.Clear();
            _map = null; _root = null; _hints = null; _hovered = null; _bounds = null; _selectedIcons = null;
            _language = null;
            // Resetting the palette sentinel forces a repaint after the next attach; _opacity is
            // left as it is.
            _palette = -1;
        }

        /// <summary>
        /// Snapshot of one native button's parent, sibling index, anchors, pivot, size, position,
        /// scale and active state, taken at construction.
        /// </summary>
        private sealed class NativeSlot
        {
            internal readonly RectTransform Button;
            internal readonly Transform Parent;
            private readonly Vector2 _min, _max, _pivot, _size; private readonly Vector3 _position, _scale;
            internal readonly int Order; private readonly bool _active;
            internal NativeSlot(Image selected)
            {
                Button = selected.transform.parent as RectTransform; Parent = Button.parent; Order = Button.GetSiblingIndex();
                _min = Button.anchorMin; _max = Button.anchorMax; _pivot = Button.pivot; _size = Button.sizeDelta;
                _position = Button.anchoredPosition3D; _scale = Button.localScale; _active = Button.gameObject.activeSelf;
            }
            internal void Show()
            {
                // A moved button follows its original active state and whether its original parent
                // is active in the hierarchy.
                var active = _active && Parent.gameObject.activeInHierarchy;
                if (Button.gameObject.activeSelf != active) Button.gameObject.SetActive(active);
            }
            internal void Restore()
            {
                // Does nothing if the button or its original parent has been destroyed.
                if (!Button || !Parent) return;
                Button.SetParent(Parent, false); Button.SetSiblingIndex(Order); Button.anchorMin = _min; Button.anchorMax = _max;
                Button.pivot = _pivot; Button.sizeDelta = _size; Button.anchoredPosition3D = _position; Button.localScale = _scale;
                Button.gameObject.SetActive(_active);
            }
        }
    }

    /// <summary>Catches a right-click on an icon without interfering with native left clicks or tooltips.</summary>
    internal sealed class MapPinFilterClick : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
    {
        internal Landmark Mark;
        internal MapPinPalette Palette;
        internal Image Icon;
        public void OnPointerEnter(PointerEventData e) => Palette.Hover(Mark);
        public void OnPointerExit(PointerEventData e) => Palette.Hover(null);
        /// <summary>
        /// Only right clicks act, and only when Landmarks.CanPlace; left clicks reach the tile's
        /// Button, which selects the symbol.
        /// </summary>
        public void OnPointerClick(PointerEventData e) { if (e.button == PointerEventData.InputButton.Right && Landmarks.CanPlace) { Landmarks.ToggleFilter(Minimap.instance, Mark.Type); Tint(Minimap.instance); } }
        /// <summary>Gray marks a symbol that is currently filtered out.</summary>
        internal void Tint(Minimap map) => Icon.color = Landmarks.Visible(map)[(int)Mark.Type] ? Color.white : Color.gray;
    }
}
