/*
 * Links the game's minimap pins with the mod's SharedPin records. CaptureShareableLocalPins reads
 * the local player's saved native pins into SharedPin values. SyncRemoteOverlay adds other
 * players' pins to the minimap as unsaved temporary pins and records them, so they can be removed
 * later and are never captured back as local pins. Each overlay pin, and each native pin that
 * matches a remote one, is given an owner color, which RefreshAuthorHalos turns into an Outline on
 * the pin icon. The _dirty flag controls rebuilding: Invalidate and ClearRemoteOverlay set it, and
 * a finished sync clears it. The icon-choice helpers list selectable pin types and add BetterMap
 * types through reflection when those types can be found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace PlayerMapLayers;

internal static class PinBridge
{
    /// <summary>
    /// Pins this class added to the minimap. Capture skips them, and ClearRemoteOverlay removes
    /// them from the map.
    /// </summary>
    private static readonly HashSet<Minimap.PinData> OverlayObjects = new();
    /// <summary>
    /// One Outline per colored pin. It is replaced when the pin's icon element now sits on a
    /// different game object.
    /// </summary>
    private static readonly Dictionary<Minimap.PinData, Outline> AuthorHalos = new();
    /// <summary>
    /// Owner color string for each pin that should get a halo. This covers native pins matched by
    /// PinId as well as the pins this class added.
    /// </summary>
    private static readonly Dictionary<Minimap.PinData, string> OverlayOwnerColors = new();
    /// <summary>
    /// The map instance the overlay was added to. Clearing removes pins from this instance, not
    /// from whatever Minimap.instance is at that moment.
    /// </summary>
    private static Minimap _overlayMap;
    /// <summary>
    /// Starts true so the first SyncRemoteOverlay call builds the overlay.
    /// </summary>
    private static bool _dirty = true;
    /// <summary>
    /// Together with _iconLanguage, this is the cache key for _specialIconChoices. The list is
    /// rebuilt when the minimap instance or the language changes.
    /// </summary>
    private static Minimap _iconCatalogMap;
    private static UiLanguage _iconLanguage;
    private static List<PinIconChoice> _specialIconChoices = new();
    /// <summary>
    /// Queried in this order. Each Category must name a BetterMap PinCategory member, parsed
    /// ignoring case.
    /// </summary>
    private static readonly BetterMapIconDefinition[] BetterMapIcons =
    {
        new() { Category = "Ore", LabelKey = "pin_icon_ore" },
        new() { Category = "Loot", LabelKey = "pin_icon_loot" },
        new() { Category = "Forage", LabelKey = "pin_icon_forage" },
        new() { Category = "Dungeon", LabelKey = "pin_icon_dungeon" },
        new() { Category = "Spawner", LabelKey = "pin_icon_spawner" },
        new() { Category = "Vegvisir", LabelKey = "pin_icon_vegvisir" },
        new() { Category = "Beehive", LabelKey = "pin_icon_beehive" },
        new() { Category = "Tar", LabelKey = "pin_icon_tar" },
        new() { Category = "Sap", LabelKey = "pin_icon_sap" },
    };

    /// <summary>
    /// Handle to the minimap's private show-shared-map-data flag, which SharedPinsMasterEnabled
    /// reads.
    /// </summary>
    private static readonly FieldInfo ShowShared = typeof(Minimap).GetField("m_showSharedMapData", BindingFlags.Instance | BindingFlags.NonPublic);

    internal static bool IsOverlay(Minimap.PinData pin) => OverlayObjects.Contains(pin);

    internal static void Invalidate() => _dirty = true;

    internal static List<SharedPin> CaptureShareableLocalPins()
    {
        var result = new List<SharedPin>();
        var pins = GetPins();
        if (pins == null)
        {
            return result;
        }

        // Stays 0 when there is no local player or reading the ID throws. In that case only pins
        // with owner 0 pass the owner check below.
        var localPlayerId = 0L;
        try
        {
            if (Player.m_localPlayer != null)
            {
                localPlayerId = Player.m_localPlayer.GetPlayerID();
            }
        }
        catch
        {
        }

        foreach (var mark in pins)
        {
            // Overlay pins are skipped so that other players' pins are never shared again as this
            // player's own.
            if (mark == null || OverlayObjects.Contains(mark) || !TryReadPin(mark, out var pin, out var save, out var ownerId))
            {
                continue;
            }

            // Only the local player's `save` pins are eligible; boss/event markers and player
            // death/ping/shout/merchant pins are filtered, and exact duplicates are merged below.
            if (save && (ownerId == 0 || ownerId == localPlayerId) && !IsSystemPin(pin.TypeName))
            {
                result.Add(pin);
            }
        }

        // When two pins have the same PinId, the first one read is kept. The result is sorted by
        // name.
        return result
            .GroupBy(x => x.PinId)
            .Select(x => x.First())
            .OrderBy(x => x.Name)
            .ToList();
    }

    internal static bool SharedPinsMasterEnabled() =>
        Minimap.instance && ((bool)ShowShared.GetValue(Minimap.instance));

    internal static void SyncRemoteOverlay(IEnumerable<SharedPin> requested)
    {
        // Clearing here also sets _dirty, so the overlay is rebuilt as soon as sharing is shown
        // again.
        if (Minimap.instance == null || !SharedPinsMasterEnabled())
        {
            ClearRemoteOverlay();
            return;
        }

        // New requested data is ignored while the overlay is not dirty. Callers must call
        // Invalidate for it to be shown.
        if (!_dirty)
        {
            return;
        }

        // Pins are merged per owner and pin identity, so distinct pins at one coordinate are kept.
        var requestedPins = (requested ?? Enumerable.Empty<SharedPin>())
            .Where(x => x != null && !x.IsMine)
            .GroupBy(x => x.OwnerUuid + "|" + x.PinId)
            .Select(x => x.First())
            .OrderBy(x => x.OwnerUuid)
            .ThenBy(x => x.PinId)
            .ToList();

        // Every rebuild starts from an empty overlay, so pins from earlier syncs are never left
        // behind.
        ClearRemoteOverlay();
        var native = GetPins();
        if (native == null)
        {
            return;
        }

        _overlayMap = Minimap.instance;
        if (requestedPins.Count == 0)
        {
            _dirty = false;
            return;
        }
        // Native pins indexed by PinId; for duplicate IDs the first pin wins. Pins created below
        // are added to the index too. For example, if owners A and B share the same pin, one
        // temporary pin is created for A, and B's later entry only overwrites its color. Requests
        // are sorted by OwnerUuid, so the owner that sorts last sets the color.
        var nativeByPinId = new Dictionary<string, Minimap.PinData>(StringComparer.Ordinal);
        foreach (var mark in native)
        {
            if (mark != null && TryReadPin(mark, out var existing, out _, out _) && !nativeByPinId.ContainsKey(existing.PinId))
            {
                nativeByPinId.Add(existing.PinId, mark);
            }
        }

        var created = 0;
        foreach (var incoming in requestedPins)
        {
            // A remote pin whose identity already exists natively is not added again. The existing
            // pin only gets the owner's color.
            if (nativeByPinId.TryGetValue(incoming.PinId, out var match))
            {
                OverlayOwnerColors[match] = ClientState.MapColor(incoming.OwnerUuid, incoming.OwnerColorHex);
                continue;
            }

            var pin = AddTemporaryPin(incoming);
            if (pin != null)
            {
                OverlayObjects.Add(pin);
                OverlayOwnerColors[pin] = ClientState.MapColor(incoming.OwnerUuid, incoming.OwnerColorHex);
                nativeByPinId[incoming.PinId] = pin;
                created++;
            }
        }

        _dirty = false;
        RefreshAuthorHalos();
        // The second count covers native matches and pins that AddTemporaryPin failed to add.
        Plugin.Debug("Rendered " + created + " temporary shared pin(s); " + (requestedPins.Count - created) + " duplicate(s) kept native.");
    }

    internal static void ClearRemoteOverlay()
    {
        _dirty = true;
        if (AuthorHalos.Count > 0)
        {
            // Halos are removed first, while the pins they sit on still exist.
            ClearAuthorHalos();
        }
        OverlayOwnerColors.Clear();
        var map = _overlayMap;
        _overlayMap = null;
        // If the recorded map has been destroyed, its pins are not removed; the records are simply
        // dropped.
        if (map && OverlayObjects.Count > 0)
        {
            foreach (var pin in OverlayObjects.ToArray())
            {
                map.RemovePin(pin);
            }
        }
        OverlayObjects.Clear();
    }

    // Each shared pin receives its owner's #RRGGBB halo only when the local option is enabled.
    internal static void RefreshAuthorHalos()
    {
        // A missing config entry counts as off, and existing halos are removed.
        if (Plugin.AuthorPinHalos?.Value != true)
        {
            if (AuthorHalos.Count > 0)
            {
                ClearAuthorHalos();
            }
            return;
        }

        foreach (var item in OverlayOwnerColors)
        {
            var icon = item.Key.m_iconElement;
            if (!icon)
            {
                continue;
            }
            // An existing halo is reused unless it is missing, destroyed, or attached to a
            // different object than the pin's current icon.
            if (!AuthorHalos.TryGetValue(item.Key, out var halo) || !halo ||
                halo.gameObject != icon.gameObject)
            {
                if (halo)
                {
                    UnityEngine.Object.Destroy(halo);
                }
                halo = icon.gameObject.AddComponent<Outline>();
                halo.effectDistance = new Vector2(1.6f, -1.6f);
                halo.useGraphicAlpha = true;
                AuthorHalos[item.Key] = halo;
            }
            // If the color string does not parse, the halo keeps its previous color, or the
            // Outline default if it is new.
            if (ColorUtility.TryParseHtmlString(item.Value, out var color))
            {
                halo.effectColor = color;
            }
        }
    }

    private static void ClearAuthorHalos()
    {
        foreach (var halo in AuthorHalos.Values)
        {
            if (halo)
            {
                // The halo is disabled first so it stops drawing at once, because Unity's Destroy
                // takes effect only at the end of the frame.
                halo.enabled = false;
                UnityEngine.Object.Destroy(halo);
            }
        }
        AuthorHalos.Clear();
    }

    /// <summary>
    /// Returns null when there is no minimap, and callers treat that as nothing to do.
    /// </summary>
    private static List<Minimap.PinData> GetPins()
    {
        if (!Minimap.instance)
        {
            return null;
        }
        return Landmarks.Pins(Minimap.instance);
    }

    /// <summary>
    /// Fails only on a null pin. The display type is set equal to the native type. The PinId leaves
    /// out Y, so a change in height does not change a pin's identity.
    /// </summary>
    private static bool TryReadPin(Minimap.PinData mark, out SharedPin pin, out bool save, out long ownerId)
    {
        pin = null;
        save = false;
        ownerId = 0;
        if (mark == null)
        {
            return false;
        }
        save = mark.m_save;
        ownerId = mark.m_ownerID;
        var typeName = mark.m_type.ToString();
        var name = PinStore.CleanName(mark.m_name);
        var typeValue = (int)mark.m_type;
        pin = new SharedPin
        {
            Name = name,
            TypeName = typeName,
            TypeValue = typeValue,
            DisplayTypeName = typeName,
            DisplayTypeValue = typeValue,
            X = mark.m_pos.x,
            Y = mark.m_pos.y,
            Z = mark.m_pos.z,
            Checked = mark.m_checked,
            PinId = PinIdentity.Create(typeValue, typeName, name, mark.m_pos.x, mark.m_pos.z)
        };
        return true;
    }

    /// <summary>
    /// Adds a pin with save set to false and an owner ID derived from the owner's uuid.
    /// Out-of-range types fall back to Icon3. The type's visibility flag is set to true only for
    /// the AddPin call, and the finally block restores it even if AddPin throws.
    /// </summary>
    private static Minimap.PinData AddTemporaryPin(SharedPin pin)
    {
        var map = Minimap.instance;
        if (!map)
        {
            return null;
        }

        var type = (Minimap.PinType)RenderTypeValue(pin);
        var visible = Landmarks.Visible(map);
        if ((int)type < 0 || (int)type >= visible.Length)
        {
            type = Minimap.PinType.Icon3;
        }

        var previous = visible[(int)type];
        visible[(int)type] = true;
        try
        {
            return map.AddPin(new Vector3(pin.X, pin.Y, pin.Z), type, pin.Name,
                false, pin.Checked, OwnerId(pin.OwnerUuid), default(Splatform.PlatformUserID));
        }
        finally
        {
            visible[(int)type] = previous;
        }
    }

    /// <summary>
    /// The first entry is always the pin's original type. Its label comes from a special choice
    /// with that value, then the Landmarks entry, then FriendlyTypeName. After it come the special
    /// choices whose type values are not used yet. A null pin is treated as type 0 named "Pin".
    /// </summary>
    internal static List<PinIconChoice> AvailableIconChoices(SharedPin pin)
    {
        EnsureIconCatalog();
        var result = new List<PinIconChoice>();
        var used = new HashSet<int>();
        var originalValue = pin?.TypeValue ?? 0;
        var originalName = pin?.TypeName ?? "Pin";
        var originalLabel = _specialIconChoices.Where(x => x.TypeValue == originalValue)
                .Select(x => x.Label).FirstOrDefault() ??
            Landmarks.Find((Minimap.PinType)originalValue)?.Label ??
            FriendlyTypeName(originalName);
        result.Add(new PinIconChoice
        {
            Label = L10n.T("pin_icon_original") + " · " + originalLabel,
            TypeName = originalName,
            TypeValue = originalValue
        });
        used.Add(originalValue);
        foreach (var choice in _specialIconChoices)
        {
            if (used.Add(choice.TypeValue))
            {
                result.Add(new PinIconChoice { Label = choice.Label, TypeName = choice.TypeName, TypeValue = choice.TypeValue });
            }
        }
        return result;
    }

    internal static string SelectedIconLabel(SharedPin pin)
    {
        if (pin == null)
        {
            return L10n.T("pin_icon_original");
        }
        // The display type counts only when DisplayTypeName is not blank. RenderTypeValue and
        // PinStore use the same rule.
        var selected = string.IsNullOrWhiteSpace(pin.DisplayTypeName) ? pin.TypeValue : pin.DisplayTypeValue;
        var choice = AvailableIconChoices(pin).FirstOrDefault(x => x.TypeValue == selected);
        return choice == null ? FriendlyTypeName(pin.DisplayTypeName) : choice.Label;
    }

    private static void EnsureIconCatalog()
    {
        if (Minimap.instance == null)
        {
            _iconCatalogMap = null;
            _specialIconChoices.Clear();
            return;
        }
        // Returns the cached list when neither the map instance nor the language has changed.
        if (ReferenceEquals(_iconCatalogMap, Minimap.instance) && _iconLanguage == L10n.Current)
        {
            return;
        }

        _iconCatalogMap = Minimap.instance;
        _iconLanguage = L10n.Current;
        // The cache key is updated before the try block. After an exception, the list added so far
        // is kept and is not rebuilt until the instance or language changes.
        _specialIconChoices = new List<PinIconChoice>();
        var used = new HashSet<int>();
        try
        {
            var legendType = AccessTools.TypeByName("BetterMap.Scripts.Pins.PinLegend");
            var categoryType = AccessTools.TypeByName("BetterMap.Scripts.Pins.PinCategory");
            var typeOf = legendType != null && categoryType != null
                ? legendType.GetMethod("TypeOf", BindingFlags.Public | BindingFlags.Static,
                    null, new[] { categoryType }, null)
                : null;
            var portalsType = AccessTools.TypeByName("BetterMap.Scripts.Pins.PortalPins");
            var portalType = portalsType?.GetProperty("PinType", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
            // Without PinLegend.TypeOf, only the portal choice is added, and only if PortalPins
            // exposes a PinType.
            if (typeOf == null)
            {
                AddIconChoice(_specialIconChoices, used, L10n.T("pin_icon_portal"), portalType);
                return;
            }

            for (var i = 0; i < BetterMapIcons.Length; i++)
            {
                // The portal icon goes after the first two categories.
                if (i == 2)
                {
                    AddIconChoice(_specialIconChoices, used, L10n.T("pin_icon_portal"), portalType);
                }
                var definition = BetterMapIcons[i];
                var category = Enum.Parse(categoryType, definition.Category, true);
                var value = typeOf.Invoke(null, new[] { category });
                AddIconChoice(_specialIconChoices, used, L10n.T(definition.LabelKey), value);
            }
        }
        catch (Exception ex)
        {
            Plugin.Debug("Could not build the optional BetterMap icon catalog: " + Unwrap(ex).Message);
        }
    }

    /// <summary>
    /// Skips null values, types that have no sprite in the minimap's icon list, and type values
    /// already used. TypeName is the enum name of the value.
    /// </summary>
    private static void AddIconChoice(List<PinIconChoice> target, HashSet<int> used, string label, object enumValue)
    {
        if (enumValue == null)
        {
            return;
        }
        var typeValue = Convert.ToInt32(enumValue);
        if (!HasMapIcon(typeValue) || !used.Add(typeValue))
        {
            return;
        }
        target.Add(new PinIconChoice { Label = label, TypeName = enumValue.ToString(), TypeValue = typeValue });
    }

    /// <summary>
    /// Tries the display type first, then the original type, then Icon3 parsed by name, and finally
    /// 3. For example, display type 9 with no icon and type 2 with an icon gives 2.
    /// </summary>
    private static int RenderTypeValue(SharedPin pin)
    {
        var displayType = string.IsNullOrWhiteSpace(pin.DisplayTypeName)
            ? pin.TypeValue
            : pin.DisplayTypeValue;
        if (HasMapIcon(displayType))
        {
            return displayType;
        }
        if (HasMapIcon(pin.TypeValue))
        {
            return pin.TypeValue;
        }
        try
        {
            return Convert.ToInt32(Enum.Parse(typeof(Minimap.PinType), "Icon3", true));
        }
        catch
        {
            return 3;
        }
    }

    private static bool HasMapIcon(int typeValue) =>
        Minimap.instance && Minimap.instance.m_icons.Exists(icon =>
            (int)icon.m_name == typeValue && icon.m_icon);

    /// <summary>
    /// A numeric name, which is how an enum value without a name prints, is labelled custom. For
    /// example, "Icon2" becomes a map symbol labelled 3. Any other name is returned as it is.
    /// </summary>
    private static string FriendlyTypeName(string typeName)
    {
        if (string.IsNullOrWhiteSpace(typeName))
        {
            return L10n.T("pin_icon_unknown");
        }
        if (int.TryParse(typeName, out _))
        {
            return L10n.T("pin_icon_custom");
        }
        // The native enum names Icon0..Icon4 get a readable, numbered label.
        if (typeName.Length == 5 && typeName.StartsWith("Icon", StringComparison.Ordinal) && typeName[4] >= '0' && typeName[4] <= '4')
        {
            return L10n.Pick("Map symbol", "Symbole de carte") + " " + ((typeName[4] - '0') + 1);
        }
        return typeName;
    }

    /// <summary>
    /// Takes the first 15 characters of the uuid's stable hash and parses them as hex. Fifteen hex
    /// digits fit in 60 bits, so a parsed value is never negative, and Math.Max turns 0 into 1. The
    /// result is 1 when parsing fails.
    /// </summary>
    private static long OwnerId(string uuid)
    {
        if (long.TryParse(BinaryProtocol.StableHash(uuid ?? "").Substring(0, 15),
                System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var value))
        {
            return Math.Max(1, value);
        }
        return 1;
    }

    /// <summary>
    /// Matches substrings, ignoring case. For example, a type named "Death" or "BossStone" is
    /// treated as a system pin.
    /// </summary>
    private static bool IsSystemPin(string typeName)
    {
        var normalized = (typeName ?? "").ToLowerInvariant();
        return new[] { "player", "death", "bed", "boss", "event", "ping", "shout", "merchant", "haldor", "hildir", "bogwitch" }
            .Any(normalized.Contains);
    }

    /// <summary>
    /// Errors thrown inside a method called through reflection arrive wrapped in
    /// TargetInvocationException. This returns the inner error so the log shows its message.
    /// </summary>
    private static Exception Unwrap(Exception ex) =>
        ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;

    private sealed class BetterMapIconDefinition
    {
        internal string Category;
        internal string LabelKey;
    }
}

/// <summary>
/// A choice offered to the user. Matching is done by TypeValue, and Label is only for display.
/// </summary>
internal sealed class PinIconChoice
{
    internal string Label = "";
    internal string TypeName = "";
    internal int TypeValue;
}
