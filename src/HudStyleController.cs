/*
 * Each late frame, while the plugin is enabled and a local player, Hud and Minimap all exist, this
 * component binds to the current Minimap and Hud. It builds a MapView for the small and large map
 * and a BarView for each of four resource bars, then reapplies the style settings to them on every
 * frame. When a precondition fails or either instance changes, Release returns everything to its
 * native state. MapView adds a fade and an optional frame graphic, hiding the root's border while
 * the frame is shown. BarView disables the native bar images and draws replacement gauge,
 * instrument and halo graphics, then re-enables those images when it is restored. The globe and
 * meal HUDs are created lazily and dropped when their settings turn off.
 */
using BepInEx.Configuration;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PlayerMapLayers;

/// <summary>
/// A high execution order makes Unity run this component's callbacks after those of scripts with
/// lower order values.
/// </summary>
[DefaultExecutionOrder(9100)]
sealed class HudStyleController : MonoBehaviour
{
    /// <summary>
    /// These are the instances the cached views were built for; a mismatch with the current
    /// singletons forces a rebuild.
    /// </summary>
    Minimap? _map;
    Hud? _hud;
    MapView? _small, _large;
    /// <summary>
    /// Indexed by resource in the order built below (health, stamina, eitr, adrenaline), so the
    /// index doubles as the resource id.
    /// </summary>
    BarView[]? _bars;
    MidgardHud? _globes;
    MealHud? _meals;
    /// <summary>
    /// Records that MealHud.Create has already been called, so a null result is not retried every
    /// frame.
    /// </summary>
    bool _triedMeals;
    /// <summary>
    /// Holds the most recently awakened controller; OnDestroy clears it only if it still points
    /// here.
    /// </summary>
    static HudStyleController? _instance;

    /// <summary>
    /// Returns null without a live controller or built bars; resource must be 0 to 3, or the array
    /// index throws.
    /// </summary>
    internal static RectTransform? InstrumentBounds(int resource) =>
        _instance && _instance._bars != null ? _instance._bars[resource].InstrumentBounds : null;

    void Awake() => _instance = this;

    /// <summary>
    /// Full anchors with zero offsets stretch the new graphic over its parent, and raycastTarget
    /// off keeps it from catching pointer events.
    /// </summary>
    static T Make<T>(string name, RectTransform parent) where T : Graphic
    {
        GameObject go = new(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(T));
        T g = go.GetComponent<T>();
        g.raycastTarget = false;
        RectTransform t = g.rectTransform;
        // worldPositionStays false keeps the local layout instead of preserving the world
        // position.
        t.SetParent(parent, false);
        t.anchorMin = Vector2.zero;
        t.anchorMax = Vector2.one;
        t.offsetMin = t.offsetMax = Vector2.zero;
        return g;
    }

    void LateUpdate()
    {
        if (!Plugin.IsEnabled || !Player.m_localPlayer || !Hud.instance || !Minimap.instance)
        {
            // Release only touches fields that are set, so calling it every frame while unbound
            // does little.
            Release();
            return;
        }

        Minimap map = Minimap.instance;
        Hud hud = Hud.instance;
        if (_map != map || _hud != hud)
        {
            Release();
            // When the core images are missing, _map stays null, so the check above fails again
            // and binding is retried next frame.
            if (!map.m_mapImageSmall || !map.m_mapImageLarge || !hud.m_healthBarFast) return;
            _map = map;
            _hud = hud;
            _small = new MapView(map.m_mapImageSmall, (RectTransform)map.m_smallRoot.transform, "minimap");
            _large = new MapView(map.m_mapImageLarge, (RectTransform)map.m_largeRoot.transform, "map.large");
            _bars =
            [
                new BarView(hud.m_healthBarFast, hud.m_healthBarSlow, hud.m_healthText),
                new BarView(hud.m_staminaBar2Fast, hud.m_staminaBar2Slow, hud.m_staminaText),
                new BarView(hud.m_eitrBarFast, hud.m_eitrBarSlow, hud.m_eitrText),
                new BarView(hud.m_adrenalineBarFast, hud.m_adrenalineBarSlow, hud.m_adrenalineText),
            ];
        }

        // The minimap uses its placement appearance only when layout editing, a non-original theme
        // or an independent minimap is on; otherwise it gets Vector2.one.
        HudStyleSettings.Frame small = HudStyleSettings.Mini;
        bool explicitMiniAppearance = NavigationSettings.HudLayout.Value ||
            small.EffectiveTheme != HudMotif.Original || HudStyleSettings.IndependentMinimap.Value;
        _small!.Apply(small, explicitMiniAppearance ? HudPlacement.Appearance("minimap") : Vector2.one);
        _large!.Apply(HudStyleSettings.Large, HudPlacement.Appearance("map.large"));
        for (int i = 0; i < _bars!.Length; i++) _bars[i].Apply(i, Player.m_localPlayer);
        // The globe HUD exists only while a non-vanilla theme set uses the Midgard model, and
        // turning that off discards it so it is rebuilt fresh.
        if (!HudThemeSet.Vanilla && HudStyleSettings.Set.Value == GaugeModel.Midgard)
        {
            _globes ??= new MidgardHud(hud);
            _globes.Display(Player.m_localPlayer);
        }
        else if (_globes != null)
        {
            _globes.Remove();
            _globes = null;
        }

        if (!HudThemeSet.Vanilla && HudStyleSettings.ThemedMeals.Value)
        {
            if (!_triedMeals)
            {
                _meals = MealHud.Create(hud);
                _triedMeals = true;
            }
            _meals?.Display(Player.m_localPlayer);
        }
        else if (_triedMeals)
        {
            _meals?.Remove();
            _meals = null;
            _triedMeals = false;
        }
    }

    void Release()
    {
        _small?.Restore();
        _large?.Restore();
        _globes?.Remove();
        _globes = null;
        _meals?.Remove();
        _meals = null;
        _triedMeals = false;
        // Bars are restored before the array is dropped, so their hidden images and graphics are
        // not left behind.
        if (_bars != null) foreach (BarView view in _bars) view.Restore();
        _bars = null;
        _small = _large = null;
        _map = null;
        _hud = null;
    }

    void OnGUI() => PotionHud.DrawTip();

    void OnDestroy()
    {
        Release();
        PotionHud.Release();
        if (_instance == this) _instance = null;
    }

    /// <summary>
    /// Wraps one map surface with its placement appearance, a surface fade and an optional frame
    /// graphic that stands in for the root's border image.
    /// </summary>
    sealed class MapView
    {
        internal readonly RawImage Surface;
        readonly HudPart _part;
        readonly MapSurfaceFade _fade;
        readonly Image? _border;
        Color _borderColor;
        bool _borderHidden;
        MapFrameGraphic? _frame;

        internal MapView(RawImage surface, RectTransform root, string id)
        {
            Surface = surface;
            _part = new HudPart(id, "", "", root, null);
            _border = root.GetComponent<Image>();
            _fade = new MapSurfaceFade(surface);
        }

        internal void Apply(HudStyleSettings.Frame options, Vector2 appearance)
        {
            if (!Surface) return;
            _part.ApplyAppearance(appearance, 1f);
            bool decorated = options.EffectiveTheme != HudMotif.Original;
            // The fade width is thickness × feather × 1.6 when decorated, so thickness 10 and
            // feather 0.5 give 8; undecorated maps get 0.
            _fade.Update(appearance.y, decorated ? options.Thickness.Value * options.Feather.Value * 1.6f : 0f);
            if (!decorated)
            {
                RemoveFrame();
                return;
            }
            if (!_frame)
            {
                // The frame is created once beside the surface, one sibling index after it, so it
                // draws over the map.
                _frame = Make<MapFrameGraphic>("PML map frame", (RectTransform)Surface.transform.parent);
                _frame.transform.SetSiblingIndex(Surface.transform.GetSiblingIndex() + 1);
            }
            RectTransform source = Surface.rectTransform;
            RectTransform target = _frame.rectTransform;
            target.anchorMin = source.anchorMin;
            target.anchorMax = source.anchorMax;
            target.pivot = source.pivot;
            // Copying the anchors and pivot makes the frame follow the surface, while the offsets
            // extend it 6 units past each side.
            target.offsetMin = source.offsetMin - Vector2.one * 6f;
            target.offsetMax = source.offsetMax + Vector2.one * 6f;
            // The border colour is saved only once, because saving it again on a later frame would
            // store the already transparent colour.
            if (_border && !_borderHidden)
            {
                _borderColor = _border.color;
                Color hidden = _borderColor;
                hidden.a = 0f;
                _border.color = hidden;
                _borderHidden = true;
            }
            _frame.Configure(options);
        }

        void RemoveFrame()
        {
            if (_frame)
            {
                // Destroy is deferred to the end of the frame, so deactivating first hides the
                // frame immediately.
                _frame.gameObject.SetActive(false);
                Destroy(_frame.gameObject);
                _frame = null;
            }
            if (_borderHidden && _border)
            {
                Color current = _border.color;
                // Only alpha is put back, and only if it is still zero, so a colour changed
                // elsewhere in the meantime is kept.
                if (current.a == 0f) { current.a = _borderColor.a; _border.color = current; }
            }
            _borderHidden = false;
        }

        internal void Restore()
        {
            _part.Restore();
            _fade.Stop();
            RemoveFrame();
        }
    }

    /// <summary>
    /// Manages one native resource bar (fast and slow GuiBar plus text) and the replacement
    /// graphics drawn in its track.
    /// </summary>
    sealed class BarView
    {
        readonly GuiBar _fast, _slow;
        readonly RectTransform? _track;
        readonly TMP_Text? _number;
        readonly HudPart? _ambience;
        /// <summary>
        /// Holds the text's maxVisibleCharacters from before the globe set it to zero.
        /// </summary>
        int _nativeCharacters;
        bool _globeHidesNumber;
        internal RectTransform? InstrumentBounds => _instrument ? _instrument.rectTransform : null;
        /// <summary>
        /// Lists only the images this view disabled, so restoring never enables images the game had
        /// turned off itself.
        /// </summary>
        readonly List<Image> _hidden = [];
        ResourceGaugeGraphic? _gauge;
        InstrumentGaugeGraphic? _instrument;
        GaugeHaloGraphic? _halo;
        GaugeModel _haloModel;
        bool _paintHidden;

        // Rage owns no maximum of its own in the engine. Remember its starting capacity
        // while the cooldown bar is really full, so a spent bar cannot turn into an
        // empty low-reserve state; the fraction remains the game's own current fraction.
        float _rageCapacity;

        internal BarView(GuiBar fast, GuiBar slow, TMP_Text number)
        {
            _fast = fast; _slow = slow; _number = number;
            // The track is the fast bar's parent; without it Apply just restores and returns.
            _track = fast ? fast.transform.parent as RectTransform : null;
            if (_track) _ambience = new HudPart("", "", "", _track, null);
        }

        internal void Apply(int resource, Player player)
        {
            if (!_track || !_fast || !_slow) { Restore(); return; }
            GaugeModel model = HudStyleSettings.ModelFor(resource);
            // In the Midgard model the globe shows the resource, so every bar graphic and the
            // native paint are removed and the text is hidden by limiting its visible characters.
            if (model == GaugeModel.Midgard)
            {
                RemoveInstrument();
                RemoveGauge();
                HidePaint();
                if (_number && !_globeHidesNumber)
                {
                    _nativeCharacters = _number.maxVisibleCharacters;
                    _number.maxVisibleCharacters = 0;
                    _globeHidesNumber = true;
                }
                ApplyWarning(resource, model, false);
                _ambience!.ApplyAppearance(Vector2.one, 1f);
                return;
            }
            RestoreNumber();

            HudMotif style = HudThemeSet.Vanilla ? HudMotif.Original : HudStyleSettings.Bars[resource].Value;
            bool warning = GaugeWarning.Watches(resource);
            // The reserve is read only when a non-default model, a watched warning or the combat
            // HUD needs it; otherwise it stays default.
            GaugeReserve reserve = model != GaugeModel.Default || warning || CombatHud.Active
                 ? GaugeReserve.Read(resource, player) : default;
            if (resource == GaugeReserve.Adrenaline)
            {
                // For example, with a remembered capacity of 100, a read of capacity 0 and current
                // 40 is rebuilt from 40 and 100.
                if (reserve.Capacity > 0) _rageCapacity = reserve.Capacity;
                else if (reserve.Current > 0) reserve = new GaugeReserve(reserve.Current, _rageCapacity);
            }
            _ambience!.ApplyAppearance(new Vector2(1f, CombatHud.Opacity(
                CombatHud.Active && CombatHud.Critical(reserve))), 1f);
            // The default model keeps the native bar for Original style; other styles draw a gauge
            // fed by the fast and slow bars' smoothed values.
            if (model == GaugeModel.Default)
            {
                RemoveInstrument();
                if (style == HudMotif.Original) { RemoveGauge(); RestorePaint(); }
                else
                {
                    HidePaint();
                    _gauge ??= CreatePaint<ResourceGaugeGraphic>(resource);
                    _gauge.Configure(resource, style, _fast.GetSmoothValue(), _slow.GetSmoothValue());
                }
            }
            else if (_number)
            {
                RemoveGauge();
                HidePaint();
                if (!_instrument)
                {
                    _instrument = CreatePaint<InstrumentGaugeGraphic>(resource);
                    _instrument.Attach(resource, _number);
                }
                bool visible = reserve.Capacity > 0;
                // Eitr flasks use their own visibility rule, and they stay shown while the layout
                // editor previews eitr.
                if (resource == GaugeReserve.Eitr && model == GaugeModel.Flasks)
                    visible = EitrFlask.Visible(player, reserve) || HudLayoutEditor.Previewing("eitr");
                // The active state is changed only when it differs, which avoids toggling the
                // object every frame.
                if (_instrument.gameObject.activeSelf != visible)
                    _instrument.gameObject.SetActive(visible);
                _instrument.Display(model, reserve.Fraction, reserve.Capacity > 0 ? _slow.GetSmoothValue() : 0);
            }
            ApplyWarning(resource, model, warning &&
                GaugeWarning.Below(reserve.Current, reserve.Capacity, GaugeWarning.Threshold.Value));
        }

        /// <summary>
        /// Placing the graphic at the slow bar's sibling index shifts the slow bar down one, so the
        /// new graphic draws just before it.
        /// </summary>
        T CreatePaint<T>(int resource) where T : Graphic
        {
            T graphic = Make<T>("PML " + HudStyleSettings.BarIds[resource], _track!);
            graphic.transform.SetSiblingIndex(_slow.transform.GetSiblingIndex());
            return graphic;
        }

        /// <summary>
        /// When inactive the halo is only disabled, not destroyed; it is re-laid out only when it
        /// turns on or the model changes, while its alpha pulses every frame on unscaled time,
        /// which Time.timeScale does not affect.
        /// </summary>
        void ApplyWarning(int resource, GaugeModel model, bool active)
        {
            if (!active) { if (_halo && _halo.enabled) _halo.enabled = false; return; }
            bool changed = !_halo || !_halo.enabled || _haloModel != model;
            if (!_halo)
            {
                _halo = Make<GaugeHaloGraphic>("PML low reserve", _track!);
                _halo.transform.SetAsFirstSibling();
            }
            if (changed)
            {
                _halo.enabled = true;
                _haloModel = model;
                // With an instrument the halo follows its rect; otherwise it is reset to fill the
                // track unrotated and drawn as the default model.
                if (_instrument) _halo.Follow(_instrument.rectTransform, model, resource);
                else
                {
                    RectTransform unscaled = _halo.rectTransform;
                    unscaled.localRotation = Quaternion.identity;
                    unscaled.pivot = new Vector2(.5f, .5f);
                    unscaled.anchorMin = Vector2.zero;
                    unscaled.anchorMax = Vector2.one;
                    unscaled.offsetMin = unscaled.offsetMax = Vector2.zero;
                    _halo.Configure(GaugeModel.Default, resource);
                }
            }
            _halo.canvasRenderer.SetAlpha(GaugeWarning.Light(GaugeWarning.Mode.Value,
                Time.unscaledTime, GaugeWarning.Rate.Value, GaugeWarning.Strength.Value));
        }

        /// <summary>
        /// Runs once per hide cycle: it disables the two bar fills and whichever of the named track
        /// children exist.
        /// </summary>
        void HidePaint()
        {
            if (_paintHidden) return;
            Hide(_fast.m_bar.GetComponent<Image>());
            Hide(_slow.m_bar.GetComponent<Image>());
            foreach (string name in new[] { "bkg", "border", "darken" })
                Hide(_track!.Find(name)?.GetComponent<Image>());
            _paintHidden = true;
        }

        void Hide(Image? image)
        {
            // Images that are already disabled are skipped so they are not recorded for later
            // re-enabling.
            if (!image || !image.enabled) return;
            _hidden.Add(image);
            image.enabled = false;
        }

        void RemoveGauge()
        {
            if (_gauge) { _gauge.gameObject.SetActive(false); Destroy(_gauge.gameObject); _gauge = null; }
        }

        void RemoveInstrument()
        {
            if (!_instrument) return;
            _instrument.Detach();
            _instrument.gameObject.SetActive(false);
            Destroy(_instrument.gameObject);
            _instrument = null;
        }

        void RestorePaint()
        {
            if (!_paintHidden) return;
            foreach (Image image in _hidden) if (image && !image.enabled) image.enabled = true;
            _hidden.Clear();
            _paintHidden = false;
        }

        void RestoreNumber()
        {
            // The saved count is written back only if the text is still at zero, so a value set
            // elsewhere is not overwritten.
            if (_globeHidesNumber && _number && _number.maxVisibleCharacters == 0)
                _number.maxVisibleCharacters = _nativeCharacters;
            _globeHidesNumber = false;
        }

        internal void Restore()
        {
            RemoveGauge();
            RemoveInstrument();
            RestorePaint();
            RestoreNumber();
            _ambience?.Restore();
            if (_halo) { _halo.gameObject.SetActive(false); Destroy(_halo.gameObject); _halo = null; }
        }
    }
}
