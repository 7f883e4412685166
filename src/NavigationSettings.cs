/*
 * Binds every client setting to a BepInEx configuration file and exposes the entries as static
 * fields that other code reads. Bind must run once before the fields are used. It first runs
 * PrepareUpgrade, which scans the existing file for marker keys and sections, passes the path to
 * LocalClientStorage.BackupBeforeUpgrade for each marker that is missing, and recovers the old
 * shared HUD scale. Several defaults then come from the file's earlier contents or from entries
 * bound before them. The gating properties combine entries with Plugin.IsEnabled and read unbound
 * entries as off.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace PlayerMapLayers;

internal static class NavigationSettings
{
    internal static ConfigEntry<bool> Compass;
    internal static ConfigEntry<bool> Clock;
    internal static ConfigEntry<bool> Altimeter;
    internal static ConfigEntry<bool> AltitudeMarkers;
    internal static ConfigEntry<bool> HudLayout;
    internal static ConfigEntry<bool> Landmarks;
    internal static ConfigEntry<bool> Layers;
    internal static ConfigEntry<bool> CartographyTable;
    internal static ConfigEntry<bool> Sharing;
    internal static ConfigEntry<bool> DangerPings;
    internal static ConfigEntry<bool> TargetSound;
    internal static ConfigEntry<NavigationTheme> ClockTheme;
    internal static ConfigEntry<NavigationTheme> CompassTheme;
    internal static ConfigEntry<NavigationTheme> AltimeterTheme;
    internal static ConfigEntry<DangerTargetStyle> TargetStyle;
    internal static ConfigEntry<bool> AutomaticColor;

    /// <summary>
    /// An empty string asks for a server-assigned colour; otherwise the stored
    /// Plugin.PreferredColor value is passed on. This needs Bind to have run, since AutomaticColor
    /// is read without a null check.
    /// </summary>
    internal static string RequestedColor => AutomaticColor.Value ? "" : Plugin.PreferredColor.Value;
    internal static ConfigEntry<float> ClockX;
    internal static ConfigEntry<float> ClockY;
    internal static ConfigEntry<float> PanelX;
    internal static ConfigEntry<float> PanelY;
    internal static ConfigEntry<float> CompassExpansion;
    internal static ConfigEntry<float> CompassScale;
    internal static ConfigEntry<float> ClockScale;
    internal static ConfigEntry<float> CompassTransparency;
    internal static ConfigEntry<float> ClockTransparency;
    internal static ConfigEntry<float> AltimeterScale;
    internal static ConfigEntry<float> AltimeterTransparency;
    internal static ConfigEntry<float> EditorX;
    internal static ConfigEntry<float> EditorY;
    internal static ConfigEntry<float> EditorWidth;
    internal static ConfigEntry<float> EditorHeight;
    internal static ConfigEntry<InstrumentLook> CompassLook;
    internal static ConfigEntry<InstrumentLook> ClockLook;
    internal static ConfigEntry<InstrumentLook> AltimeterLook;
    internal static ConfigEntry<AltitudeView> AltimeterView;
    internal static ConfigEntry<PanelTheme> MenuTheme;
    internal static ConfigEntry<float> MenuOpacity;
    internal static ConfigEntry<float> SheetX;
    internal static ConfigEntry<float> SheetY;
    internal static ConfigEntry<bool> CharacterSheet;
    internal static ConfigEntry<bool> DockSheet;
    internal static ConfigEntry<bool> ShowEquipmentSkills;
    internal static ConfigEntry<KeyCode> SheetKey;
    internal static ConfigEntry<string> AutoWalkPath;
    internal static ConfigEntry<bool> KeepManualWalk;

    /// <summary>
    /// Compares entry references, not values, to pair a theme entry with its theme-source entry;
    /// any entry other than CompassTheme or ClockTheme yields AltimeterLook.
    /// </summary>
    internal static ConfigEntry<InstrumentLook> SourceFor(ConfigEntry<NavigationTheme> choice) =>
        choice == CompassTheme ? CompassLook :
        choice == ClockTheme ? ClockLook : AltimeterLook;

    /// <summary>
    /// Each gate needs the plugin enabled and its entry set to true. The null-conditional makes an
    /// entry that has not been bound yet count as false rather than fail.
    /// </summary>
    internal static bool HasLayers => Plugin.IsEnabled && Layers?.Value == true;
    /// <summary>
    /// The table feature depends on layers, so turning ExplorationLayers off disables it whatever
    /// CartographyTable holds.
    /// </summary>
    internal static bool UsesCartographyTable => HasLayers && CartographyTable?.Value == true;
    internal static bool HasSharing => Plugin.IsEnabled && Sharing?.Value == true;

    /// <summary>
    /// Bounds of the size range shared by the compass, clock and altimeter scale entries.
    /// </summary>
    internal const float MinScale = .5f, MaxScale = 2.5f;

    internal static bool HasLandmarks => Plugin.IsEnabled && Landmarks?.Value == true;

    /// <summary>
    /// Entry order matters: the file is inspected before anything is bound, and DockCharacterSheet
    /// and CartographyTable take their defaults from entries bound earlier. A default applies only
    /// when its key is absent from the file.
    /// </summary>
    internal static void Bind(ConfigFile file)
    {
        var legacyScale = PrepareUpgrade(file);
        // Looks for a PreferredColor key in the file as it was before this call. A player who
        // already stored a colour gets AutomaticColor defaulting to false, so that colour keeps
        // being requested. A new file, or one without that key, defaults to true.
        var hadColorPreference = File.Exists(file.ConfigFilePath) &&
            File.ReadLines(file.ConfigFilePath).Any(line => line.TrimStart().StartsWith("PreferredColor ="));
        AutomaticColor = file.Bind("Identity", "AutomaticColor", !hadColorPreference,
            L10n.Pick("Let the server assign a color for a new identity.",
                      "Laisser le serveur attribuer une couleur à un nouveau joueur."));
        Compass = file.Bind("Navigation", "Compass", true,
            L10n.Pick("Show the heading of your camera.", "Afficher la direction de la caméra."));
        Clock = file.Bind("Navigation", "Clock", true,
            L10n.Pick("Show the world's day and night cycle.", "Afficher le cycle du jour et de la nuit."));
        Altimeter = file.Bind("Navigation", "Altimeter", true,
            L10n.Pick("Show your altitude above mean sea level.",
                      "Afficher ton altitude par rapport au niveau de la mer."));
        AltitudeMarkers = file.Bind("Navigation", "AltitudeResourceMarkers", true,
            L10n.Pick("Show resource elevation ranges for your current biome.",
                      "Afficher les plages d’altitude des ressources du biome actuel."));
        AltimeterView = file.Bind("Navigation", "AltimeterView", AltitudeView.List,
            L10n.Pick("Show all resource ranges or the neighbouring elevation tiers.",
                      "Afficher les plages de tous les minerais ou les paliers voisins."));
        CharacterSheet = file.Bind("Navigation", "CharacterSheet", true,
            L10n.Pick("Open your character sheet from the inventory or with its shortcut.",
                      "Ouvrir la fiche depuis l’inventaire ou avec son raccourci."));
        ShowEquipmentSkills = file.Bind("Character window", "EquipmentSkills", true,
            L10n.Pick("Equipped item skills", "Compétences de l’équipement"));
        SheetKey = file.Bind("Navigation", "CharacterSheetKey", KeyCode.C,
            L10n.Pick("Unmodified keyboard shortcut for the character sheet. None leaves only the inventory button.",
                      "Touche de la fiche sans modificateur. None garde uniquement le bouton d’inventaire."));
        AutoWalkPath = file.Bind("Navigation", "AutomaticWalkBinding", "",
            L10n.Pick("Unused physical keyboard binding chosen for the native walk toggle.",
                      "Touche physique libre choisie pour basculer la marche de Valheim."));
        KeepManualWalk = file.Bind("Navigation", "ManualWalkBinding", false,
            L10n.Pick("Keep the walk binding explicitly chosen in Valheim's Controls.",
                      "Conserver la touche de marche choisie dans les commandes de Valheim."));
        MenuTheme = file.Bind("Interface", "WindowTheme", PanelTheme.Original,
            L10n.Pick("Appearance of the navigation menu, HUD editor and character sheet.",
                      "Apparence du menu de navigation, de l’éditeur de HUD et de la fiche."));
        MenuOpacity = file.Bind("Interface", "WindowOpacity", 1f,
            new ConfigDescription(L10n.Pick("Opacity of the window backgrounds.", "Opacité du fond des fenêtres."),
                                  new AcceptableValueRange<float>(0f, 1f)));
        // Both positions are bound before DockCharacterSheet because its default comes from them.
        // The sheet starts docked only while both coordinates sit exactly at 0.5, so a file
        // holding 0.3 for X starts undocked.
        SheetX = Position(file, "CharacterSheetX", .5f);
        SheetY = Position(file, "CharacterSheetY", .5f);
        DockSheet = file.Bind("Navigation layout", "DockCharacterSheet", SheetX.Value == .5f && SheetY.Value == .5f,
            L10n.Pick("Dock beside inventory", "Ancrer à côté de l’inventaire"));
        HudLayout = file.Bind("Navigation", "HudLayout", true,
            L10n.Pick("Apply your locally saved HUD positions and enable the layout editor.",
                      "Appliquer les positions personnelles du HUD et activer l’éditeur."));
        DangerPings = file.Bind("Navigation", "DangerPings", true,
            L10n.Pick("Send and see nearby danger alerts in the world. Double-tap Alt while aiming.",
                      "Partager les alertes de danger à proximité. Vise et appuie deux fois sur Alt."));
        TargetStyle = file.Bind("Navigation", "DangerTargetStyle", DangerTargetStyle.Orbit,
            L10n.Pick("Creature targeting style on your screen.",
                      "Style du marqueur de ciblage des créatures à l’écran."));
        TargetSound = file.Bind("Navigation", "DangerTargetSound", true,
            L10n.Pick("Play the targeting chime on your client when you mark a creature.",
                      "Jouer le son de ciblage sur ton client quand tu marques une créature."));
        Landmarks = file.Bind("Navigation", "Landmarks", true,
            L10n.Pick("Use the landmark symbols on your map.",
                      "Utiliser les pictogrammes de lieux sur la carte."));
        Layers = file.Bind("Navigation", "ExplorationLayers", true,
            L10n.Pick("Use personal exploration layers and table previews.",
                      "Utiliser les calques d’exploration personnels et les aperçus de la table."));
        // Defaults to on when either cartography option in Plugin is on, so those Plugin entries
        // must be bound before this call.
        CartographyTable = file.Bind("Navigation", "CartographyTable",
            Plugin.PreviewBeforeImport.Value || Plugin.UploadOnCartographyWrite.Value,
            L10n.Pick("Use individual exploration maps at the cartography table.",
                      "Utiliser les cartes d’exploration individuelles à la table de cartographie."));
        Sharing = file.Bind("Navigation", "PinSharing", true,
            L10n.Pick("Use selective pin sharing on this client.",
                      "Choisir les repères à partager depuis ce client."));
        ClockTheme = file.Bind("Navigation", "ClockTheme", NavigationTheme.Solar,
            L10n.Pick("Appearance of the day/night clock.", "Apparence de l’horloge jour/nuit."));
        CompassTheme = file.Bind("Navigation", "CompassTheme", NavigationTheme.Solar,
            L10n.Pick("Appearance of the compass.", "Apparence de la boussole."));
        AltimeterTheme = file.Bind("Navigation", "AltimeterTheme", NavigationTheme.Solar,
            L10n.Pick("Appearance of the altimeter.", "Apparence de l’altimètre."));
        // One description text is shared by the three theme-source entries.
        var lookDescription = L10n.Pick("Instrument theme source", "Origine du thème de l’instrument");
        CompassLook = file.Bind("Navigation", "CompassThemeSource", InstrumentLook.Automatic, lookDescription);
        ClockLook = file.Bind("Navigation", "ClockThemeSource", InstrumentLook.Automatic, lookDescription);
        AltimeterLook = file.Bind("Navigation", "AltimeterThemeSource", InstrumentLook.Automatic, lookDescription);
        ClockX = Position(file, "ClockX", .87f);
        ClockY = Position(file, "ClockY", .25f);
        PanelX = Position(file, "PanelX", .025f);
        PanelY = Position(file, "PanelY", .14f);
        EditorX = Position(file, "LayoutEditorX", .035f);
        EditorY = Position(file, "LayoutEditorY", .2f);
        EditorWidth = file.Bind("HUD editor window", "LayoutEditorWidth", 304f,
            L10n.Pick("Window width", "Largeur de la fenêtre"));
        EditorHeight = file.Bind("HUD editor window", "LayoutEditorHeight", 410f,
            L10n.Pick("Window height", "Hauteur de la fenêtre"));
        CompassExpansion = file.Bind("Navigation layout", "CompassExpansion", 0f,
            new ConfigDescription(L10n.Pick("Compass width", "Largeur boussole"),
                                  new AcceptableValueRange<float>(-1f, 1f)));
        var sizes = new AcceptableValueRange<float>(MinScale, MaxScale);
        var transparency = new AcceptableValueRange<float>(0f, 1f);
        // Compass and clock scales start from the legacy shared scale that PrepareUpgrade returns,
        // for example 1.2 from an old HudScale entry. The altimeter scale always starts at 1.
        CompassScale = file.Bind("Navigation", "CompassScale", legacyScale,
            new ConfigDescription(L10n.Pick("Size of the compass.", "Taille de la boussole."), sizes));
        ClockScale = file.Bind("Navigation", "ClockScale", legacyScale,
            new ConfigDescription(L10n.Pick("Size of the clock.", "Taille de l’horloge."), sizes));
        AltimeterScale = file.Bind("Navigation", "AltimeterScale", 1f,
            new ConfigDescription(L10n.Pick("Size of the altimeter.", "Taille de l’altimètre."), sizes));
        // Transparency runs from 0, fully visible, to 1, invisible, as the entry descriptions
        // state.
        AltimeterTransparency = file.Bind("Navigation", "AltimeterTransparency", 0f,
            new ConfigDescription(L10n.Pick("Altimeter transparency.", "Transparence de l’altimètre."), transparency));
        CompassTransparency = file.Bind("Navigation", "CompassTransparency", 0f,
            new ConfigDescription(L10n.Pick("Compass transparency, from visible (0) to invisible (1).",
                                            "Transparence de la boussole, de visible (0) à invisible (1)."), transparency));
        ClockTransparency = file.Bind("Navigation", "ClockTransparency", 0f,
            new ConfigDescription(L10n.Pick("Clock transparency, from visible (0) to invisible (1).",
                                            "Transparence de l’horloge, de visible (0) à invisible (1)."), transparency));
    }

    /// <summary>
    /// Returns the default scale for the compass and clock. Before that, it passes the path to
    /// LocalClientStorage.BackupBeforeUpgrade, with that check's own version label, for each marker
    /// key or section missing from the file. A file lacking several markers triggers several calls.
    /// </summary>
    private static float PrepareUpgrade(ConfigFile file)
    {
        var path = file.ConfigFilePath;
        // With no file yet there is nothing to inspect, so it returns 1 and makes no call.
        if (!File.Exists(path)) return 1f;
        // Each check re-reads the file and compares trimmed lines ordinally. A key matches however
        // it is indented, but only when written with exactly one space before the equals sign.
        if (!File.ReadLines(path).Any(line => line.TrimStart().StartsWith("MinimapRouteLine =", StringComparison.Ordinal)))
            LocalClientStorage.BackupBeforeUpgrade(path, "0.3.32");
        if (!File.ReadLines(path).Any(line => line.TrimStart().StartsWith("MapRouteLine =", StringComparison.Ordinal)))
            LocalClientStorage.BackupBeforeUpgrade(path, "0.3.31");
        if (!File.ReadLines(path).Any(line => line.TrimStart().StartsWith("LayoutEditorWidth =", StringComparison.Ordinal)))
            LocalClientStorage.BackupBeforeUpgrade(path, "0.3.30");
        if (!File.ReadLines(path).Any(line => line.TrimStart().StartsWith("GaugeCenters =", StringComparison.Ordinal)))
            LocalClientStorage.BackupBeforeUpgrade(path, "0.3.29");
        if (!File.ReadLines(path).Any(line => line.TrimStart().StartsWith("CraftingProjects =", StringComparison.Ordinal)))
            LocalClientStorage.BackupBeforeUpgrade(path, "0.3.18");
        if (!File.ReadLines(path).Any(line => line.TrimStart().StartsWith("EquipmentSkills =", StringComparison.Ordinal)))
            LocalClientStorage.BackupBeforeUpgrade(path, "0.3.17");
        if (!File.ReadLines(path).Any(line => line.TrimStart().StartsWith("GameInterfaceLook =", StringComparison.Ordinal)))
            LocalClientStorage.BackupBeforeUpgrade(path, "0.3.16");
        if (!File.ReadLines(path).Any(line => line.TrimStart().StartsWith("ThemedMeals =", StringComparison.Ordinal)))
            LocalClientStorage.BackupBeforeUpgrade(path, "0.3.15");
        // Section markers are matched against the whole trimmed line rather than as a key prefix.
        if (!File.ReadLines(path).Any(line => line.Trim() == "[Exploration and combat]"))
            LocalClientStorage.BackupBeforeUpgrade(path, "0.3.11");
        if (!File.ReadLines(path).Any(line => line.TrimStart().StartsWith("GaugeSet =", StringComparison.Ordinal)))
            LocalClientStorage.BackupBeforeUpgrade(path, "0.3.10");
        if (!File.ReadLines(path).Any(line => line.Trim() == "[Minimap frame]"))
            LocalClientStorage.BackupBeforeUpgrade(path, "0.3.9");
        // Collects only key names under the [Navigation] header. Any line starting with a bracket
        // switches the flag. Inside the section, the text before the first equals sign is kept, so
        // "  Compass = true" adds Compass; a line with no equals sign, or one starting with it,
        // adds nothing.
        var navigationKeys = new System.Collections.Generic.HashSet<string>();
        bool inNavigation = false;
        foreach (var line in File.ReadLines(path))
        {
            var trimmedLine = line.Trim();
            if (trimmedLine.StartsWith("[")) inNavigation = trimmedLine == "[Navigation]";
            else if (inNavigation)
            {
                int separator = trimmedLine.IndexOf('=');
                if (separator > 0) navigationKeys.Add(trimmedLine.Substring(0, separator).TrimEnd());
            }
        }
        // These checks use the collected set, so a key of the same name in another section does
        // not count.
        if (!navigationKeys.Contains("CartographyTable"))
            LocalClientStorage.BackupBeforeUpgrade(path, "0.3.27");
        if (!navigationKeys.Contains("AltimeterView") || !navigationKeys.Contains("CharacterSheet"))
            LocalClientStorage.BackupBeforeUpgrade(path, "0.3.8");
        if (!navigationKeys.Contains("Altimeter") || !navigationKeys.Contains("HudLayout"))
            LocalClientStorage.BackupBeforeUpgrade(path, "0.3.7");
        if (!navigationKeys.Contains("DangerTargetSound"))
            LocalClientStorage.BackupBeforeUpgrade(path, "0.3.6");
        if (!navigationKeys.Contains("DangerTargetStyle"))
            LocalClientStorage.BackupBeforeUpgrade(path, "0.3.5");
        if (!navigationKeys.Contains("DangerPings"))
            LocalClientStorage.BackupBeforeUpgrade(path, "0.3.4");
        // Without a HudScale key there is no legacy scale to carry over. Returning here also keeps
        // HudScale from being bound into a file that never had it, and skips the check below.
        if (!navigationKeys.Contains("HudScale")) return 1f;
        if (!navigationKeys.Contains("CompassScale") || !navigationKeys.Contains("ClockScale"))
            LocalClientStorage.BackupBeforeUpgrade(path, "0.3.3");
        // Binding the old key reads its stored value within the .65 to 1.75 range, which then
        // seeds CompassScale and ClockScale. That range lies inside MinScale to MaxScale, so the
        // value fits the new entries.
        return file.Bind("Navigation", "HudScale", 1f,
            new ConfigDescription(L10n.Pick("Previous shared HUD scale.", "Ancienne échelle commune du HUD."),
                                  new AcceptableValueRange<float>(.65f, 1.75f))).Value;
    }

    /// <summary>
    /// All layout positions share this section, description and 0 to 1 range as fractions of the
    /// available screen space. Half on both axes is the centre that DockCharacterSheet's default
    /// checks for.
    /// </summary>
    private static ConfigEntry<float> Position(ConfigFile file, string name, float initial) =>
        file.Bind("Navigation layout", name, initial,
            new ConfigDescription(L10n.Pick("Position within the available screen space.", "Position dans l’espace disponible à l’écran."), new AcceptableValueRange<float>(0f, 1f)));
}

/// <summary>
/// Chooses between AltimeterView's two displays: every resource range, or the neighbouring
/// elevation tiers.
/// </summary>
internal enum AltitudeView { List, Tiers }

/// <summary>
/// Automatic follows the gauges only while the HUD is matched; Gauges always does.
/// </summary>
internal enum InstrumentLook { Automatic, Personal, Gauges }
