/*
 * Drives a low-reserve warning halo for four player resources and adds controls to the hammer's
 * build-menu title. GaugeReserve reads current and maximum values. GaugeWarning binds the config
 * entries, draws their IMGUI settings, tests a reading against the threshold and computes halo
 * brightness over time. GaugeHaloGraphic meshes a feathered glow whose shape depends on the gauge
 * model. HammerMenuControls attaches a gear button to the build menu title bar, or builds a
 * substitute bar when the menu has none. Bind must run before Draw or Watches, because the entries
 * are null until then. Sync sets the shared _current instance that UpdateEnabled and Restore act
 * on.
 */
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

namespace PlayerMapLayers;

readonly struct GaugeReserve {
    internal readonly float Current;
    internal readonly float Capacity;
    /// <summary>
    /// These indices also index Enabled, HudStyleSettings.BarIds and InstrumentGaugeGraphic.Ink.
    /// </summary>
    internal const int Health = 0, Stamina = 1, Eitr = 2, Adrenaline = 3;
    internal GaugeReserve(float current, float capacity) { Current = current; Capacity = capacity; }
    /// <summary>
    /// Is 0 for zero capacity or negative current, and is capped at 1 when overfull; for example,
    /// 30 of 120 gives 0.25.
    /// </summary>
    internal float Fraction => Capacity > 0 && Current >= 0 ? Mathf.Clamp01(Current / Capacity) : 0;
    /// <summary>
    /// Any index other than 0, 1 or 2 reads adrenaline.
    /// </summary>
    internal static GaugeReserve Read(int resource, Player player) => resource switch {
        Health => new GaugeReserve(player.GetHealth(), player.GetMaxHealth()),
        Stamina => new GaugeReserve(player.GetStamina(), player.GetMaxStamina()),
        Eitr => new GaugeReserve(player.GetEitr(), player.GetMaxEitr()),
        _ => new GaugeReserve(player.GetAdrenaline(), player.GetMaxAdrenaline()),
    };
}

internal static class GaugeWarning {
    internal static ConfigEntry<WarningLight> Mode = null!;
    internal static ConfigEntry<int> Threshold = null!;
    internal static ConfigEntry<float> Rate = null!;
    internal static ConfigEntry<float> Strength = null!;
    /// <summary>
    /// One toggle per resource, filled by Bind using the resource indices.
    /// </summary>
    internal static readonly ConfigEntry<bool>[] Enabled = new ConfigEntry<bool>[4];
    /// <summary>
    /// Collapsed state of the settings section; it is kept only in memory.
    /// </summary>
    static bool _open;

    internal static void Bind(ConfigFile file) {
        Mode = file.Bind("Low resource warning", "Mode", WarningLight.Pulse,
            L10n.Pick("Low reserve warning", "Alerte de réserve basse"));
        Threshold = file.Bind("Low resource warning", "ThresholdPercent", 40,
            new ConfigDescription(L10n.Pick("Warning threshold", "Seuil d’alerte"),
                new AcceptableValueRange<int>(0, 100)));
        Rate = file.Bind("Low resource warning", "PulsesPerSecond", 0.75f,
            new ConfigDescription(L10n.Pick("Pulse speed", "Vitesse de pulsation"),
                new AcceptableValueRange<float>(0.25f, 2f)));
        Strength = file.Bind("Low resource warning", "Intensity", 0.65f,
            new ConfigDescription(L10n.Pick("Halo intensity", "Intensité du halo"),
                new AcceptableValueRange<float>(0f, 1f)));
        // Each key comes from BarIds, so BarIds needs at least four entries.
        for (int i = 0; i < Enabled.Length; i++) {
            Enabled[i] = file.Bind("Low resource warning", HudStyleSettings.BarIds[i], true,
                L10n.Pick("Show this resource warning.", "Afficher l’alerte de cette ressource."));
        }
    }

    internal static void Draw() {
        _open = GUILayout.Toggle(_open, L10n.Pick("Low reserve warning", "Alerte de réserve basse"),
            GUI.skin.button);
        if (!_open) return;
        GUILayout.BeginHorizontal();
        Choice(WarningLight.Off, L10n.Pick("Disabled", "Désactivé"));
        Choice(WarningLight.Steady, L10n.Pick("Steady halo", "Halo fixe"));
        Choice(WarningLight.Pulse, L10n.Pick("Pulsing halo", "Halo pulsé"));
        GUILayout.EndHorizontal();
        // While the warning is Off, the threshold slider stays visible only when CombatHud is
        // active.
        if (Mode.Value == WarningLight.Off && !CombatHud.Active) return;
        float threshold = PlayerMapLayersUi.Slider(
            Threshold.Value, L10n.Pick("Warning threshold", "Seuil d’alerte"), 0, 100,
            Threshold.Value + " %");
        // The slider returns a float, which is stored as a whole percent.
        Threshold.Value = Mathf.RoundToInt(threshold);
        if (Mode.Value == WarningLight.Off) return;
        if (Mode.Value == WarningLight.Pulse) {
            PlayerMapLayersUi.DrawScale(Rate, L10n.Pick("Pulse speed", "Vitesse de pulsation"),
                .25f, 2f, Rate.Value.ToString("0.##") + " Hz");
        }
        PlayerMapLayersUi.DrawScale(Strength, L10n.Pick("Halo intensity", "Intensité du halo"), 0f, 1f, null);
        GUILayout.BeginHorizontal();
        for (int i = 0; i < Enabled.Length; i++)
            Enabled[i].Value = GUILayout.Toggle(Enabled[i].Value, HudStyleSettings.BarName(i));
        GUILayout.EndHorizontal();
    }

    static void Choice(WarningLight mode, string label) {
        // Works like a radio button: clicking the active choice returns false and leaves Mode
        // unchanged, so one mode always stays selected.
        if (GUILayout.Toggle(Mode.Value == mode, label, GUI.skin.button) && Mode.Value != mode)
            Mode.Value = mode;
    }

    /// <summary>
    /// A strict test that also rejects values approximately equal to the threshold. With capacity
    /// 150 and 40 %, the threshold is 60: 59.9 warns, 60 does not. Zero capacity or negative
    /// current never warns.
    /// </summary>
    internal static bool Below(float current, float capacity, int thresholdPercent) {
        double threshold = capacity * thresholdPercent / 100.0;
        return capacity > 0 && current >= 0 && current < threshold &&
            !Mathf.Approximately(current, (float)threshold);
    }
    /// <summary>
    /// Needs a mode other than Off, positive strength and the resource's own toggle on.
    /// </summary>
    internal static bool Watches(int i) => Mode.Value != WarningLight.Off && Strength.Value > 0 && Enabled[i].Value;

    /// <summary>
    /// Pulse swings between 30 % and 100 % of strength on a cosine of period 1/speed seconds. At
    /// 0.75 Hz one cycle lasts about 1.33 s; time 0 gives full strength.
    /// </summary>
    internal static float Light(WarningLight mode, float time, float speed, float strength) =>
        mode switch {
            WarningLight.Off => 0f,
            WarningLight.Steady => strength,
            _ => strength * (.3f + .7f * (.5f + .5f * Mathf.Cos(time * speed * 2 * Mathf.PI))),
        };
}

sealed class GaugeHaloGraphic : HudStyleGraphic {
    GaugeModel _model;
    /// <summary>
    /// -1 means not configured yet, and OnPopulateMesh draws nothing.
    /// </summary>
    int _resource = -1;

    /// <summary>
    /// Copies the target's anchors, pivot, size, position, rotation and scale, so the halo covers
    /// the target exactly when both share a parent.
    /// </summary>
    internal void Follow(RectTransform target, GaugeModel model, int resource) {
        var rt = rectTransform;
        rt.anchorMin = target.anchorMin;
        rt.anchorMax = target.anchorMax;
        rt.pivot = target.pivot;
        rt.sizeDelta = target.sizeDelta;
        rt.anchoredPosition = target.anchoredPosition;
        rt.localRotation = target.localRotation;
        rt.localScale = target.localScale;
        Configure(model, resource);
    }

    internal void Configure(GaugeModel model, int resource) {
        // The mesh is only marked dirty when the model or resource actually changes, which avoids
        // a rebuild on every call.
        if (_model == model && _resource == resource) return;
        _model = model;
        _resource = resource;
        SetVerticesDirty();
    }

    protected override void OnPopulateMesh(VertexHelper v) {
        v.Clear();
        var rect = rectTransform.rect;
        // Rects of one unit or less are skipped as too small to draw.
        if (_resource < 0 || rect.width <= 1 || rect.height <= 1) return;
        // Uses the resource's ink colour, moved 20 % toward white.
        var color = Color.Lerp(InstrumentGaugeGraphic.Ink[_resource], Color.white, .2f);
        if (_model == GaugeModel.Talismans) {
            // Five ellipses spaced 24 units apart, from x = -48 to +48, raised by 8.
            for (int i = -2; i <= 2; i++)
                Glow(v, new Vector2(i * 24, 8), new Vector2(10.5f, 11), 5, color);
            return;
        }
        if (_model == GaugeModel.Astrolabes) {
            Glow(v, Vector2.zero, new Vector2(29, 29), 8, color);
            return;
        }
        if (_model == GaugeModel.Flasks) {
            Glow(v, new Vector2(0, 6), new Vector2(20, 25), 7, color);
            return;
        }
        // Draws a rounded-rectangle outline whose corner radius is half the shorter side, which
        // makes a capsule. Corners run top-right, top-left, bottom-left, bottom-right, and each
        // arc covers its 90° quadrant in 8 steps of 11.25°.
        float radius = Mathf.Min(rect.width, rect.height) * .5f;
        for (int corner = 0; corner < 4; corner++) {
            bool right = corner is 0 or 3;
            var c = new Vector2(right ? rect.xMax - radius : rect.xMin + radius,
                corner < 2 ? rect.yMax - radius : rect.yMin + radius);
            for (int i = 0; i < 8; i++) {
                float a = (corner * 90 + i * 11.25f) * Mathf.Deg2Rad;
                // Pi/16 is 11.25°, so each segment ends where the next one starts.
                float b = a + Mathf.PI / 16;
                var da = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                var db = new Vector2(Mathf.Cos(b), Mathf.Sin(b));
                Feather(v, c + da * radius, c + db * radius, da, db, 7, color);
            }
            // After each arc a straight edge runs perpendicular to the outward normal: corner 0
            // goes left along the top, corner 1 goes down the left side, and so on. Its length is
            // the side minus two radii.
            var outward = corner switch {
                0 => Vector2.up, 1 => Vector2.left, 2 => Vector2.down, _ => Vector2.right };
            var side = corner % 2 == 0 ? rect.width : rect.height;
            side -= radius * 2;
            // On a capsule the shorter side minus two radii is 0, so no straight edge is drawn
            // there.
            if (side <= 0) continue;
            var start = c + outward * radius;
            Feather(v, start, start + new Vector2(-outward.y, outward.x) * side,
                outward, outward, 7, color);
        }
    }

    /// <summary>
    /// Approximates the ellipse with 48 segments of 7.5°, using the unit-circle directions as the
    /// outward normals.
    /// </summary>
    static void Glow(VertexHelper v, Vector2 center, Vector2 size, float width, Color color) {
        var previous = Vector2.right;
        for (int i = 1; i <= 48; i++) {
            float a = i * 2 * Mathf.PI / 48;
            var next = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
            Feather(v, center + Vector2.Scale(previous, size), center + Vector2.Scale(next, size),
                previous, next, width, color);
            previous = next;
        }
    }

    /// <summary>
    /// Builds two bands along the segment. The first runs from 1.6 units inside to 2 units outside
    /// and passes full colour and 42 % alpha to Quad. The second runs from 2 units out to width and
    /// passes 42 % alpha and full transparency.
    /// </summary>
    static void Feather(VertexHelper v, Vector2 a, Vector2 b, Vector2 da, Vector2 db,
        float width, Color color) {
        var feather = Alpha(color, .42f);
        Quad(v, a - da * 1.6f, b - db * 1.6f, b + db * 2, a + da * 2, color, feather);
        Quad(v, a + da * 2, b + db * 2, b + db * width, a + da * width,
            feather, Alpha(color, 0));
    }
}

sealed class HammerMenuControls : MonoBehaviour {
    /// <summary>
    /// The same name is used to create the substitute title and to find it again on later Sync
    /// calls.
    /// </summary>
    internal const string NativeTitle = "PML hammer title";
    /// <summary>
    /// Set by Sync; UpdateEnabled and Restore do nothing while it is null.
    /// </summary>
    static HammerMenuControls? _current;
    RectTransform? _scale;
    GameObject? _caption, _button;
    TMPro.TMP_Text? _nativeLabel;
    /// <summary>
    /// The slider's original right offset, restored when the button is uninstalled.
    /// </summary>
    float _right;
    bool _installed;
    bool _open;

    /// <summary>
    /// Acts only while the local player's build tool is the hammer's piece table; otherwise it
    /// hides any substitute title and clears _current.
    /// </summary>
    internal static void Sync(BuildUi menu) {
        var panel = menu.transform.Find("bar/SelectionWindow");
        if (!panel) return;
        var title = panel.Find("Worldcraft title bar");
        var vanilla = panel.Find(NativeTitle);
        var hammer = ObjectDB.instance?.GetItemPrefab("Hammer");
        if (!hammer || !Player.m_localPlayer ||
            Player.m_localPlayer.GetBuildTool() !=
                hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces) {
            if (vanilla) vanilla.gameObject.SetActive(false);
            _current = null;
            return;
        }
        // When the menu has no title bar, reuses or creates the substitute bar and labels it with
        // the localized hammer name. The bar is shown only when the plugin and the HUD layout
        // setting are both on.
        if (!title) {
            _current = vanilla
                ? vanilla.GetComponent<HammerMenuControls>()
                : Native(panel);
            _current._nativeLabel!.text = Localization.instance.Localize(
                hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
            _current.gameObject.SetActive(Plugin.IsEnabled && NavigationSettings.HudLayout.Value);
            return;
        }
        if (vanilla) vanilla.gameObject.SetActive(false);
        var populated = title.GetComponent<HammerMenuControls>();
        // The first attach needs a "Scale" child with a Slider, preceded by a TMP caption sibling;
        // without them it returns and changes nothing.
        if (!populated) {
            var scale = title.Find("Scale") as RectTransform;
            if (!scale || !scale.GetComponent<UnityEngine.UI.Slider>()) return;
            int index = scale.GetSiblingIndex();
            if (index == 0 || !title.GetChild(index - 1).TryGetComponent<TMPro.TMP_Text>(out var caption))
                return;
            populated = title.gameObject.AddComponent<HammerMenuControls>();
            populated._scale = scale;
            populated._right = scale.offsetMax.x;
            populated._caption = caption.gameObject;
            populated.CreateButton();
        }
        _current = populated;
        UpdateEnabled();
    }

    /// <summary>
    /// Builds an inactive bar stretched across the panel's top edge. With a bottom pivot and a
    /// height of 30, it sits just above the panel, and dragging it moves the panel's parent.
    /// </summary>
    static HammerMenuControls Native(Transform panel) {
        var title = new GameObject(NativeTitle, typeof(RectTransform));
        title.SetActive(false);
        var rt = (RectTransform)title.transform;
        rt.SetParent(panel, false);
        rt.anchorMin = new Vector2(0, 1);
        rt.anchorMax = Vector2.one;
        rt.pivot = new Vector2(0.5f, 0);
        rt.sizeDelta = new Vector2(0, 30);
        title.AddComponent<UnityEngine.UI.Image>().color =
            new Color(.115f, .1f, .085f, .97f);
        title.AddComponent<NativePanelTitleDrag>().Panel =
            new HudPart("build", "Build menu", "Menu de construction", (RectTransform)panel.parent, null);
        var controls = title.AddComponent<HammerMenuControls>();
        var label = new GameObject("Label", typeof(RectTransform), typeof(TMPro.TextMeshProUGUI));
        var text = (RectTransform)label.transform;
        text.SetParent(rt, false);
        text.anchorMin = Vector2.zero;
        text.anchorMax = Vector2.one;
        text.offsetMin = new Vector2(8, 0);
        // Leaves 36 units on the right for the gear button, which spans -32 to -3.
        text.offsetMax = new Vector2(-36f, 0);
        var caption = controls._nativeLabel = label.GetComponent<TMPro.TextMeshProUGUI>();
        // Borrows the font from the first tab text so the label matches the menu.
        var source = panel.Find("TabContainer/Tabs").GetComponentInChildren<TMPro.TMP_Text>(true);
        if (source) {
            caption.font = source.font;
            caption.fontSharedMaterial = source.fontSharedMaterial;
        }
        caption.fontSize = 19;
        caption.alignment = TMPro.TextAlignmentOptions.MidlineLeft;
        caption.raycastTarget = false;
        controls.CreateButton();
        // In the substitute bar the button is shown at once; in an existing bar, Install shows it.
        controls._button!.SetActive(true);
        return controls;
    }

    void CreateButton() {
        _button = new GameObject("PML scale settings", typeof(RectTransform));
        _button.SetActive(false);
        var rt = (RectTransform)_button.transform;
        rt.SetParent(transform, false);
        rt.anchorMin = new Vector2(1, 0);
        rt.anchorMax = Vector2.one;
        rt.offsetMin = new Vector2(-32, 3);
        rt.offsetMax = new Vector2(-3, -3);
        var image = _button.AddComponent<UnityEngine.UI.Image>();
        image.color = new Color(.3f, .26f, .21f, .96f);
        var button = _button.AddComponent<UnityEngine.UI.Button>();
        button.targetGraphic = image;
        // With a scale slider the button toggles the slider; in the substitute bar it opens the
        // "build" appearance editor instead.
        button.onClick.AddListener(() => {
            if (_scale) Display(!_open);
            else HudLayoutEditor.OpenAppearance("build");
        });
        var gear = new GameObject("Gear", typeof(RectTransform), typeof(UnityEngine.UI.RawImage));
        var gearRt = (RectTransform)gear.transform;
        gearRt.SetParent(rt, false);
        gearRt.sizeDelta = new Vector2(18, 18);
        var raw = gear.GetComponent<UnityEngine.UI.RawImage>();
        raw.texture = WindowControls.GearTexture;
        raw.raycastTarget = false;
    }

    /// <summary>
    /// Requires _caption and _scale, so it is only reached for controls attached to an existing
    /// title bar.
    /// </summary>
    void Display(bool open) {
        _open = open;
        _caption!.SetActive(open);
        _scale!.gameObject.SetActive(open);
    }

    internal static void UpdateEnabled() {
        if (!_current) return;
        // The substitute bar only toggles its visibility; an existing bar is installed or
        // uninstalled only when its state differs from the plugin's.
        if (_current._nativeLabel) {
            bool active = Plugin.IsEnabled && NavigationSettings.HudLayout.Value;
            if (_current.gameObject.activeSelf != active) _current.gameObject.SetActive(active);
        } else if (_current._installed != Plugin.IsEnabled) {
            _current.Install(Plugin.IsEnabled);
        }
    }

    internal static void Restore() {
        if (!_current) return;
        if (_current._nativeLabel) _current.gameObject.SetActive(false);
        else if (_current._installed) _current.Install(false);
    }

    void Install(bool active) {
        _installed = active;
        var offset = _scale!.offsetMax;
        // Narrows the slider by 32 units for the button; for example, a _right of -10 becomes -42.
        // When installed, the caption and slider stay hidden until the gear is clicked, and
        // uninstalling shows them again.
        offset.x = _right - (active ? 32 : 0);
        _scale.offsetMax = offset;
        _button!.SetActive(active);
        Display(!active);
    }
}

/// <summary>
/// Off draws no halo, Steady uses the full strength, and Pulse varies over time as computed in
/// GaugeWarning.Light.
/// </summary>
internal enum WarningLight { Off, Steady, Pulse }
