// Stand-in for the optional Container Customizer plug-in: the chest panel's header with its menu-scale slider, and the palettes of its skin.
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace ContainerCustomizer {
    [BepInPlugin("ellavex.containercustomizer", "Container Customizer", "1.0.0")]
    public class ContainerCustomizerPlugin : BaseUnityPlugin {
        readonly ChestPanel m_panel = new ChestPanel();

        /// <summary>Draws the chest panel's header while a chest is open in the inventory.</summary>
        void OnGUI() {
            if (InventoryGui.IsVisible() && InventoryGui.instance.m_container.gameObject.activeSelf) Panels.DrawHeader(m_panel);
        }
    }

    public class ChestPanel {
        public bool SettingsOpen;
        public float Scale = 1f;
    }

    public static class Panels {
        static readonly Dictionary<string, string> Texts = new Dictionary<string, string> { ["menu_scale"] = "Menu scale" };

        /// <summary>The header above the chest: its settings button, then the menu-scale caption and slider.</summary>
        public static void DrawHeader(ChestPanel panel) {
            GUI.Box(new Rect(810f, 428f, 600f, 30f), "", VikingSkin.Header);
            if (GUI.Button(new Rect(1380f, 431f, 24f, 24f), "⚙")) panel.SettingsOpen = !panel.SettingsOpen;
            GUI.Label(new Rect(1130f, 432f, 110f, 22f), Texts["menu_scale"]);
            panel.Scale = GUI.HorizontalSlider(new Rect(1245f, 437f, 120f, 12f), panel.Scale, 0.5f, 1.5f);
        }
    }

    /// <summary>One skin palette, each colour 0xRRGGBB.</summary>
    public struct Palette {
        public uint Shadow, Border, Body, Hover, Disabled, Title, Accent, Text, Muted;

        public Palette(uint shadow, uint border, uint body, uint hover, uint disabled, uint title, uint accent, uint text, uint muted) {
            Shadow = shadow; Border = border; Body = body; Hover = hover; Disabled = disabled;
            Title = title; Accent = accent; Text = text; Muted = muted;
        }
    }

    public static class VikingSkin {
        public static readonly Palette[] Palettes = {
            new Palette(0x1E140C, 0xC89B5A, 0x3A2818, 0x5A4028, 0x4A3A2C, 0xF0C878, 0xD8A860, 0xF4E6C8, 0xB8A07C),
            new Palette(0x10181E, 0x7AA8C0, 0x1C2A34, 0x2C4050, 0x2A343C, 0xB8E0F0, 0x90C8E0, 0xE0F0F8, 0x90A8B8)
        };
        static GUIStyle s_header;

        /// <summary>The header style, built from the first palette when first needed.</summary>
        internal static GUIStyle Header => s_header ??= new GUIStyle { normal = { textColor = Color(Palettes[0].Title) } };

        /// <summary>Drops the styles built from the palettes.</summary>
        public static void Dispose() => s_header = null;

        static Color Color(uint rgb) => new Color32((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, 255);
    }
}
