/*
 * Adds the custom landmark pin types to the game's minimap and manages them there. It reaches the
 * map's private pin list, visibility flags, icon selection and filter toggle through reflection.
 * Register must run for a minimap before the other calls: it records which types this class added
 * to that instance, and a different instance resets that record and the destination. The
 * destination is one owned pin chosen for the compass route, cleared when landmarks are switched
 * off or the pin is forgotten.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;




namespace PlayerMapLayers;
internal static class Landmarks
{
    internal static Landmark[] Catalog => Landmark.SavedTypes;
    /// <summary>
    /// Reflection handles to private Minimap members; a name the game's Minimap lacks leaves its
    /// handle null.
    /// </summary>
    private static readonly FieldInfo PinList = typeof(Minimap).GetField("m_pins", BindingFlags.NonPublic | BindingFlags.Instance);
    private static readonly FieldInfo Visibility = typeof(Minimap).GetField("m_visibleIconTypes", BindingFlags.NonPublic | BindingFlags.Instance);
    private static readonly FieldInfo SelectedType = typeof(Minimap).GetField("m_selectedType", BindingFlags.NonPublic | BindingFlags.Instance);
    private static readonly MethodInfo Select = typeof(Minimap).GetMethod("SelectIcon", BindingFlags.NonPublic | BindingFlags.Instance);
    private static readonly FieldInfo Selection = typeof(Minimap).GetField("m_selectedIcons", BindingFlags.NonPublic | BindingFlags.Instance);
    private static readonly MethodInfo Filter = typeof(Minimap).GetMethod("ToggleIconFilter", BindingFlags.NonPublic | BindingFlags.Instance);
    /// <summary>
    /// Types this class itself added to the current map's icon list; ids that were already present
    /// are left out.
    /// </summary>
    private static readonly HashSet<Minimap.PinType> Registered = new();
    private static Minimap _map;

    internal static Dictionary<Minimap.PinType, UnityEngine.UI.Image> SelectionIcons(Minimap map) =>
        (Dictionary<Minimap.PinType, UnityEngine.UI.Image>)Selection.GetValue(map);
    /// <summary>
    /// After the game toggles the filter, the new flag is copied to the legacy fishing id so pins
    /// of either id show or hide together; toggling 4734 sets visible[4720] to visible[4734].
    /// </summary>
    internal static void ToggleFilter(Minimap map, Minimap.PinType type)
    {
        Filter.Invoke(map, new object[] { type }); Landmark legacy = Landmark.LegacyAnchorage;
        if (Find(type)?.Art == legacy.Art && Owns(legacy.Type)) Visible(map)[(int)legacy.Type] = Visible(map)[(int)type];
    }

    internal static Minimap.PinType Selected(Minimap map) => (Minimap.PinType)SelectedType.GetValue(map);
    internal static List<Minimap.PinData> Pins(Minimap map) => (List<Minimap.PinData>)PinList.GetValue(map);
    internal static bool[] Visible(Minimap map) => (bool[])Visibility.GetValue(map);
    private static void SelectIcon(Minimap map, Minimap.PinType type) => Select.Invoke(map, new object[] { type });

    internal static Minimap.PinData Destination { get; private set; }

    internal static Landmark Find(Minimap.PinType type) =>
        Array.Find(Catalog, item => item.Type == type);
    internal static bool Owns(Minimap.PinType type) => Registered.Contains(type);
    /// <summary>
    /// True only for the live minimap instance last passed to Register.
    /// </summary>
    internal static bool Ready(Minimap map) => _map && ReferenceEquals(map, _map);
    /// <summary>
    /// Placement needs landmarks enabled in settings, a live map and at least one type this class
    /// registered.
    /// </summary>
    internal static bool CanPlace => NavigationSettings.HasLandmarks && _map && Registered.Count > 0;

    /// <summary>
    /// Repeatable for the same map: types already registered are skipped silently, while an id some
    /// other source already added triggers a warning and stays unowned.
    /// </summary>
    internal static void Register(Minimap map)
    {
        if (!ReferenceEquals(_map, map))
        {
            _map = map;
            Destination = null;
            Registered.Clear();
        }

        bool[] visible = Visible(map);
        // The game's visibility array is grown to the highest landmark id plus one (4747) and
        // written back, because Array.Resize creates a new array.
        int length = Catalog.Max(item => (int)item.Type) + 1;
        if (visible.Length < length)
        {
            Array.Resize(ref visible, length);
            Visibility.SetValue(map, visible);
        }
        foreach (Landmark landmark in Catalog)
        {
            if (map.m_icons.Exists(icon => icon.m_name == landmark.Type))
            {
                if (!Registered.Contains(landmark.Type))
                    Plugin.Log.LogWarning("Map symbol ID already in use: " + landmark.Type + " (" + landmark.Art + ")");
                continue;
            }
            Registered.Add(landmark.Type);
            // New types start visible so freshly placed pins are shown.
            visible[(int)landmark.Type] = true;
            map.m_icons.Add(new Minimap.SpriteData { m_name = landmark.Type, m_icon = DisplayIcon(map, landmark) });
        }
    }

    /// <summary>
    /// With the plugin disabled, landmark pins borrow the game's Icon3 sprite instead of their own
    /// art.
    /// </summary>
    private static Sprite DisplayIcon(Minimap map, Landmark landmark) => Plugin.IsEnabled
        ? NavigationArt.Icon(landmark.Art)
        : map.m_icons.Find(icon => icon.m_name == Minimap.PinType.Icon3).m_icon;

    /// <summary>
    /// Reapplies sprites after the enabled state changes, updating the icon table and every
    /// existing pin of an owned type, including its on-screen image.
    /// </summary>
    internal static void RefreshAppearance()
    {
        if (!_map) return;
        foreach (Landmark landmark in Catalog)
        {
            if (!Owns(landmark.Type)) continue;
            Sprite display = DisplayIcon(_map, landmark);
            int index = _map.m_icons.FindIndex(icon => icon.m_name == landmark.Type);
            if (index < 0) continue;
            _map.m_icons[index] = new Minimap.SpriteData { m_name = landmark.Type, m_icon = display };
            foreach (Minimap.PinData pin in Pins(_map)) if (pin.m_type == landmark.Type)
            {
                pin.m_icon = display;
                if (pin.m_iconElement) pin.m_iconElement.sprite = display;
            }
        }
        // When landmarks are off, the destination is dropped and a selected landmark type is
        // swapped for Icon3, so no new pin gets a custom type.
        if (NavigationSettings.HasLandmarks) return;
        Destination = null;
        if (Owns((Minimap.PinType)SelectedType.GetValue(_map))) SelectIcon(_map, Minimap.PinType.Icon3);
    }

    /// <summary>
    /// Makes the landmark the pin type for the next placement; ignored when placement is
    /// unavailable or the type is not owned.
    /// </summary>
    internal static void Arm(Landmark landmark) { if (CanPlace && Owns(landmark.Type)) SelectIcon(_map, landmark.Type); }

    /// <summary>
    /// Choosing the current destination again clears it; choosing another owned pin replaces it and
    /// pauses the compass route. Returns false and changes nothing when placement or the compass
    /// setting is off, the pin is null or its type is not owned.
    /// </summary>
    internal static bool ToggleDestination(Minimap.PinData pin)
    {
        if (!CanPlace || !NavigationSettings.Compass.Value || pin == null || !Owns(pin.m_type)) return false;
        Destination = ReferenceEquals(pin, Destination) ? null : pin;
        if (Destination != null) CompassRoute.SetPaused(true);
        return true;
    }
    internal static void ClearDestination() => Destination = null;
    /// <summary>
    /// Call when a pin is removed so the destination never points at it.
    /// </summary>
    internal static void Forget(Minimap.PinData pin) { if (ReferenceEquals(pin, Destination)) Destination = null; }
}
