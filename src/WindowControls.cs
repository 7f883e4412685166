using System;
using BepInEx.Configuration;
using UnityEngine;

namespace PlayerMapLayers
{
    /// <summary>
    /// What every IMGUI window of the plug-in shares: a title strip with a settings gear and a
    /// close button, and its own scale, background opacity and edge feather.
    /// </summary>
    internal sealed class WindowControls
    {
        internal static readonly WindowControls Map = new("Map"), Editor = new("Editor"),
            Projects = new("Projects"), Filters = new("Filters");

        /// <summary>
        /// Matches the 26-pixel top padding of the themed window styles.
        /// </summary>
        private const float Strip = 26f;
        private static Texture2D _gear;
        private readonly string _key;
        private ConfigEntry<float> _scale, _opacity;
        internal ConfigEntry<float> Feather;
        /// <summary>
        /// True while the window shows its "Window settings" page.
        /// </summary>
        internal bool Open;
        private GUIStyle _frame, _frameSource;
        private float _frameFeather;
        private Texture2D _frameTexture;

        private WindowControls(string key) => _key = key;

        internal float Scale => _scale.Value;
        /// <summary>
        /// The window's own opacity times the shared "[Interface] WindowOpacity".
        /// </summary>
        internal float Opacity => _opacity.Value * NavigationSettings.MenuOpacity.Value;

        /// <summary>
        /// The map window's scale is the existing "[Interface] WindowScale"; every other entry is
        /// new, under "[Windows]".
        /// </summary>
        internal static void Bind(ConfigFile file)
        {
            var scales = new AcceptableValueRange<float>(.75f, 1.5f);
            var fractions = new AcceptableValueRange<float>(0f, 1f);
            foreach (WindowControls window in new[] { Map, Editor, Projects, Filters })
            {
                window._scale = window == Map ? Plugin.WindowScale : file.Bind("Windows", window._key + "Scale", 1f,
                    new ConfigDescription(L10n.Pick("Window scale", "Échelle de la fenêtre"), scales));
                window._opacity = file.Bind("Windows", window._key + "Opacity", 1f,
                    new ConfigDescription(L10n.Pick("Window opacity", "Opacité de la fenêtre"), fractions));
                window.Feather = file.Bind("Windows", window._key + "Feather", 0f,
                    new ConfigDescription(L10n.Pick("Edge softness", "Fondu des contours"), fractions));
            }
        }

        internal Color Background(Color color) => new(color.r, color.g, color.b, color.a * Opacity);

        /// <summary>
        /// With a feather, a copy of the window style whose background fades out toward its edges.
        /// </summary>
        internal GUIStyle Frame(GUIStyle window)
        {
            float feather = Feather.Value;
            Texture2D source = window.normal.background;
            if (feather <= 0f || !source) return window;
            if (_frame != null && _frameSource == window && _frameFeather == feather) return _frame;
            if (_frameTexture) UnityEngine.Object.Destroy(_frameTexture);
            _frameTexture = UiTexture.Read(source, new Rect(0f, 0f, source.width, source.height), source.width, source.height);
            int fade = Mathf.Max(1, Mathf.RoundToInt(feather * Mathf.Min(source.width, source.height) * .5f));
            Color32[] pixels = _frameTexture.GetPixels32();
            for (int y = 0; y < source.height; y++)
                for (int x = 0; x < source.width; x++)
                {
                    int edge = Mathf.Min(Mathf.Min(x, source.width - 1 - x), Mathf.Min(y, source.height - 1 - y));
                    if (edge < fade) pixels[y * source.width + x].a = (byte)(pixels[y * source.width + x].a * edge / fade);
                }
            _frameTexture.SetPixels32(pixels);
            _frameTexture.Apply(false, false);
            _frame = new GUIStyle(window);
            _frame.normal.background = _frame.onNormal.background = _frameTexture;
            // The faded rim is drawn unstretched, whatever the source border was.
            RectOffset border = window.border;
            _frame.border = new RectOffset(Mathf.Max(border.left, fade), Mathf.Max(border.right, fade),
                Mathf.Max(border.top, fade), Mathf.Max(border.bottom, fade));
            _frameSource = window;
            _frameFeather = feather;
            return _frame;
        }

        /// <summary>
        /// Draws the title with the gear and close buttons in the window's top strip. True means a
        /// button changed the window this event, so the rest is skipped: what the layout pass laid
        /// out no longer matches. With drag, the strip moves the window from here on.
        /// </summary>
        internal bool Header(float width, string title, Action close, bool drag)
        {
            bool open = Open;
            bool changed = Header(width, title, ref open, close);
            Open = open;
            if (!changed && drag) Drag(width);
            return changed;
        }

        /// <summary>
        /// The title strip of a window whose gear toggles a settings page of its own.
        /// </summary>
        internal static bool Header(float width, string title, ref bool open, Action close)
        {
            GUI.Label(new Rect(10f, 3f, width - 84f, Strip - 6f), title);
            if (GUI.Button(new Rect(width - 64f, 3f, 26f, Strip - 6f), GearTexture))
            {
                open = !open;
                return true;
            }
            if (GUI.Button(new Rect(width - 34f, 3f, 26f, Strip - 6f), "×"))
            {
                close();
                return true;
            }
            return false;
        }

        internal void DrawOptions()
        {
            PlayerMapLayersUi.DrawScale(_scale, L10n.Pick("Scale", "Échelle"), .75f, 1.5f);
            PlayerMapLayersUi.DrawScale(_opacity, L10n.Pick("Opacity", "Opacité"), 0f, 1f);
            PlayerMapLayersUi.DrawScale(Feather, L10n.Pick("Edge softness", "Fondu des contours"), 0f, 1f);
        }

        internal static void Drag(float width) => GUI.DragWindow(new Rect(0f, 0f, width, Strip));

        /// <summary>
        /// A white 64x64 gear with eight teeth and a hole, to be tinted by its user.
        /// </summary>
        internal static Texture2D GearTexture
        {
            get
            {
                if (_gear) return _gear;
                const int size = 64;
                var pixels = new Color32[size * size];
                for (int y = 0; y < size; y++)
                    for (int x = 0; x < size; x++)
                    {
                        float dx = x + .5f - size / 2f, dy = y + .5f - size / 2f;
                        float radius = Mathf.Sqrt(dx * dx + dy * dy);
                        // Eight teeth: the rim steps out where the cosine of eight times the angle
                        // is high.
                        float rim = Mathf.Cos(8f * Mathf.Atan2(dy, dx)) > .2f ? 30f : 23f;
                        float alpha = Mathf.Clamp01(rim - radius) * Mathf.Clamp01(radius - 9f);
                        pixels[y * size + x] = new Color32(255, 255, 255, (byte)(alpha * 255f));
                    }
                _gear = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "PML_Gear", hideFlags = HideFlags.HideAndDontSave };
                _gear.SetPixels32(pixels);
                _gear.Apply(false, false);
                return _gear;
            }
        }

        internal static void Dispose()
        {
            if (_gear) UnityEngine.Object.Destroy(_gear);
            _gear = null;
            foreach (WindowControls window in new[] { Map, Editor, Projects, Filters })
            {
                if (window._frameTexture) UnityEngine.Object.Destroy(window._frameTexture);
                window._frame = window._frameSource = null;
                window._frameTexture = null;
                window.Open = false;
            }
        }
    }
}
