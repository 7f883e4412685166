/*
 * Recolors the game's build menu to match the current window palette. Refresh runs after the build
 * menu opens: it overwrites the tab text colors, keeping the originals so RestoreTabs can put them
 * back, and themes the header and scrollbar through NativeMenuTheme. ImageColor and IsCaption tell
 * callers which build-menu graphics get the surface, ink or blended colors. PaintReason swaps the
 * color tag of the locked-piece text in the piece description for the palette ink, and
 * RefreshReason undoes or redoes that.
 */
using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PlayerMapLayers;

internal static class HammerMenuTheme
{
    /// <summary>
    /// Harmony id used to order the postfixes after that plugin's own, and checked in Prepare so
    /// the badge and description patches are skipped when no plugin with this id is loaded.
    /// </summary>
    internal const string ValhAllCraft = "Zephyrfit.Worldcraft";

    private static readonly AccessTools.FieldRef<ButtonTextColor, Color> Idle =
        AccessTools.FieldRefAccess<ButtonTextColor, Color>("m_defaultColor");
    private static readonly AccessTools.FieldRef<ButtonTextColor, Color> MeshIdle =
        AccessTools.FieldRefAccess<ButtonTextColor, Color>("m_defaultMeshColor");
    private static readonly AccessTools.FieldRef<BuildUi, ScrollRect> Grid =
        AccessTools.FieldRefAccess<BuildUi, ScrollRect>("m_pieceScrollRect");

    private const string Header = "Worldcraft title bar";
    private const string Badge = "Worldcraft lock";
    private const string Rail = "Worldcraft scroll";
    /// <summary>
    /// Original idle, mesh idle and disabled colors per tab, recorded the first time Refresh
    /// touches a tab.
    /// </summary>
    private static readonly Dictionary<ButtonTextColor, (Color, Color, Color)> Tabs = new();
    /// <summary>
    /// BuildUi whose tabs are in the cache; a different instance makes Refresh restore and clear
    /// the cache first.
    /// </summary>
    private static BuildUi _owner;
    private const string LockedReason = "\n<color=#e6bb73>";
    /// <summary>
    /// Last painted label with its text before and after painting, so the swap can be undone or
    /// reapplied cheaply.
    /// </summary>
    private static TMP_Text _description;
    private static string _originalReason;
    private static string _paintedReason;

    /// <summary>
    /// False whenever there is no HUD or build UI, so nothing is themed outside an open HUD.
    /// </summary>
    internal static bool Contains(Component graphic)
    {
        var hud = Hud.instance;
        return hud && hud.m_buildUi && graphic.transform.IsChildOf(hud.m_buildUi.transform);
    }

    /// <summary>
    /// Icons match by name either under the build UI or anywhere under the HUD.
    /// </summary>
    internal static bool IsContentIcon(Image image) =>
        image.name is "Piece Icon" or "piece_icon" or "res_icon" &&
        (Contains(image) || Hud.instance && image.transform.IsChildOf(Hud.instance.transform));

    /// <summary>
    /// Returns null for anything not matched, leaving its color alone. Checks run in order: surface
    /// for header, title, badge, rail, dropdown and scroll views; ink for stars, arrows, a Selected
    /// marker on a button and handles of the rail or header; then a blend for header children,
    /// piece and tag buttons. Lerp with .19f gives 81% surface and 19% ink.
    /// </summary>
    internal static Color? ImageColor(Image image, int palette)
    {
        if (!Contains(image))
            return null;

        var parent = image.transform.parent;
        var surface = WindowAppearance.Body(palette);
        var ink = WindowAppearance.Ink(palette);
        return image.name is Header or "PML hammer title" or Badge or Rail or "FavoritesDropdown" ||
               image.TryGetComponent<ScrollRect>(out _)
            ? surface
            : image.name is "Favorite Star" or "Upgrade Arrow" ||
              image.name == "Selected" && parent.GetComponent<Button>()
                ? ink
                : image.name == "Handle" &&
                  (parent.name == Rail || parent.parent?.name == Header)
                    ? ink
                    : parent.name is Header or "PML hammer title" ||
                      parent.parent?.name == Header ||
                      image.TryGetComponent<BuildUiPieceButton>(out _) ||
                      image.TryGetComponent<BuildUiTagButton>(out _) ||
                      image.name == "RemoveFromFavs"
                        ? Color.Lerp(surface, ink, .19f)
                        : null;
    }

    /// <summary>
    /// Inactive tag buttons and dropdowns count too, since GetComponentInParent is called with
    /// true.
    /// </summary>
    internal static bool IsCaption(TMP_Text label)
    {
        var parent = label.transform.parent;
        return parent &&
               (parent.name is Header or "PML hammer title" or Badge or "FavoritesDropdown" ||
                parent.parent?.name == Header ||
                parent.name == "Text Area" && parent.parent?.name == "SearchBar" ||
                label.GetComponentInParent<BuildUiTagButton>(true) ||
                label.GetComponentInParent<BuildUiFavoritesDropdown>(true));
    }

    /// <summary>
    /// Destroyed tabs are skipped; clearing _owner makes the next Refresh record fresh originals.
    /// </summary>
    internal static void RestoreTabs()
    {
        foreach (var (tab, palette) in Tabs)
            if (tab)
            {
                Idle(tab) = palette.Item1;
                MeshIdle(tab) = palette.Item2;
                tab.m_disabledColor = palette.Item3;
            }

        Tabs.Clear();
        _owner = null;
    }

    internal static void RefreshReason(int palette)
    {
        // Restores only if the label still shows the painted text; if the game has rewritten it,
        // the stored original is stale.
        if (_description && _description.text == _paintedReason)
            _description.text = _originalReason;
        _description = null;
        _paintedReason = null;
        _originalReason = null;
        // Palette 0 only undoes the painting; any other palette repaints the current description.
        if (palette != 0 && Hud.instance)
            PaintReason(Hud.instance.m_pieceDescription, palette);
    }

    private static void PaintReason(TMP_Text label, int palette)
    {
        if (!label || string.IsNullOrEmpty(label.text))
            return;
        // Same label still holding the same source text, so the cached painted text is reused.
        if (_description == label && _originalReason == label.text)
        {
            label.text = _paintedReason;
            return;
        }

        // Texts without the marker are left alone and the cache is kept.
        if (label.text.IndexOf(LockedReason, StringComparison.Ordinal) < 0)
            return;
        _description = label;
        _originalReason = label.text;
        // Only the color tag changes; ToHtmlStringRGB drops alpha, giving six hex digits after the
        // #.
        _paintedReason = _originalReason
            .Replace(LockedReason, $"\n<color=#{ColorUtility.ToHtmlStringRGB(WindowAppearance.Ink(palette))}>");
        label.text = _paintedReason;
    }

    internal static void Refresh(BuildUi ui)
    {
        if (_owner != ui)
        {
            RestoreTabs();
            _owner = ui;
        }

        var selection = ui.transform.Find("bar/SelectionWindow");
        var tabs = selection ? selection.Find("TabContainer/Tabs") : null;
        if (!tabs)
            return;
        var palette = WindowAppearance.Palette;
        foreach (Transform child in tabs)
            if (child.TryGetComponent(out ButtonTextColor text))
            {
                // Recorded once, so repeated refreshes never store already themed colors as
                // originals.
                if (!Tabs.ContainsKey(text))
                    Tabs.Add(text, (Idle(text), MeshIdle(text), text.m_disabledColor));
                Idle(text) = MeshIdle(text) = WindowAppearance.Foreground(palette);
                text.m_disabledColor = WindowAppearance.Ink(palette);
            }

        var header = selection.Find(Header);
        if (header)
            ApplyGraphics(header);
        // Only a scrollbar carrying the Rail name is themed.
        var scrollbar = Grid(ui).verticalScrollbar;
        if (scrollbar && scrollbar.name == Rail)
            ApplyGraphics(scrollbar.transform);
    }

    /// <summary>
    /// Passing true includes inactive children, so graphics shown later are already themed.
    /// </summary>
    private static void ApplyGraphics(Transform root)
    {
        foreach (var image in root.GetComponentsInChildren<Image>(true))
            NativeMenuTheme.ApplyImage(image);
        foreach (var text in root.GetComponentsInChildren<TextMeshProUGUI>(true))
            NativeMenuTheme.ApplyHeading(text);
    }

    [HarmonyPatch(typeof(BuildUi), nameof(BuildUi.OpenBuildMenu))]
    private static class Opened
    {
        /// <summary>
        /// Runs after the other plugin's postfix; controls are synced even when theming is off.
        /// </summary>
        [HarmonyAfter(ValhAllCraft)]
        private static void Postfix(BuildUi __instance)
        {
            if (NativeMenuTheme.Active)
                Refresh(__instance);
            HammerMenuControls.Sync(__instance);
        }
    }

    [HarmonyPatch(typeof(BuildUiPieceButton), nameof(BuildUiPieceButton.UpdateRequirements))]
    private static class BoundBadge
    {
        /// <summary>
        /// Returning false makes Harmony skip this patch.
        /// </summary>
        private static bool Prepare() => Chainloader.PluginInfos.ContainsKey(ValhAllCraft);

        [HarmonyAfter(ValhAllCraft)]
        private static void Postfix(BuildUiPieceButton __instance)
        {
            if (!NativeMenuTheme.Active)
                return;
            var badge = __instance.transform.Find(Badge);
            // Hidden badges are skipped.
            if (!badge || !badge.gameObject.activeInHierarchy)
                return;
            NativeMenuTheme.ApplyImage(badge.GetComponent<Image>());
            var label = badge.Find("Label");
            if (label)
                NativeMenuTheme.ApplyHeading(label.GetComponent<TextMeshProUGUI>());
        }
    }

    [HarmonyPatch(typeof(Hud), nameof(Hud.SetupPieceInfo))]
    private static class PieceDetails
    {
        private static bool Prepare() => Chainloader.PluginInfos.ContainsKey(ValhAllCraft);

        [HarmonyAfter(ValhAllCraft)]
        private static void Postfix(Hud __instance)
        {
            // Painted after the other plugin's postfix has written the description.
            if (NativeMenuTheme.Active)
                PaintReason(__instance.m_pieceDescription, WindowAppearance.Palette);
        }
    }
}
