/*
 * Keeps one map layer file per account for the current world and hooks the in-game Minimap with
 * Harmony patches. LayerStore does all of its file work under a single lock. Upsert resolves a
 * salted id for the sender, loads any existing layer, merges the name, colour and emblem, and
 * bumps the revision only when the payload fingerprint changes before saving. List and Get read
 * those files back. The patches send map clicks to the route and landmark handlers, mark PinBridge
 * stale when saved pins change, and hide landmark pins from shared map data for the length of one
 * call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;




namespace PlayerMapLayers;
internal sealed class LayerDescriptor
{
    internal string AccountUuid = "";
    internal string CharacterName = "Unknown";
    internal string ColorHex = "#56B4E9";
    internal string Emblem = "Compass";
    internal int Revision;
    internal long UpdatedUtcTicks;
    internal string Fingerprint = "";
    internal int PayloadBytes;
    /// <summary>
    /// Readonly list of every name seen for this account; CloneWithoutPayload copies its entries
    /// into a new list, so a clone never shares this list.
    /// </summary>
    internal readonly List<string> KnownCharacterNames = new();

    /// <summary>
    /// The DateTime constructor throws for ticks outside its range, such as negative ticks. In that
    /// case the property returns MinValue instead of throwing.
    /// </summary>
    internal DateTime UpdatedUtc
    {
        get
        {
            try { return new DateTime(UpdatedUtcTicks, DateTimeKind.Utc); }
            catch { return DateTime.MinValue; }
        }
    }

    /// <summary>
    /// Copies every scalar field, including PayloadBytes, but not the map bytes. List returns these
    /// copies, so callers cannot change a loaded descriptor's name list.
    /// </summary>
    internal LayerDescriptor CloneWithoutPayload()
    {
        LayerDescriptor clone = new()
        {
            AccountUuid = AccountUuid, CharacterName = CharacterName, ColorHex = ColorHex, Emblem = Emblem,
            Revision = Revision, UpdatedUtcTicks = UpdatedUtcTicks, Fingerprint = Fingerprint, PayloadBytes = PayloadBytes
        };
        clone.KnownCharacterNames.AddRange(KnownCharacterNames);
        return clone;
    }
}

internal static class LayerStore
{
    /// <summary>
    /// Guards every read and write of the layer files. Monitor locks are re-entrant, so ChooseColor
    /// calling List from inside Upsert does not deadlock.
    /// </summary>
    private static readonly object Sync = new();
    /// <summary>
    /// Empty or oversized payloads throw InvalidDataException before the lock is taken or any file
    /// is touched.
    /// </summary>
    internal static StoredLayer Upsert(long sender, string submittedName, string requestedColor, string requestedEmblem, byte[] mapData)
    {
        if (mapData == null || mapData.Length == 0) throw new InvalidDataException("Empty map layer.");
        if (mapData.Length > Plugin.MaxLayerBytes) throw new InvalidDataException("Map layer is too large.");
        lock (Sync)
        {
            string uuid = ResolveUuid(sender);
            string path = LayerPath(uuid);
            StoredLayer existing = null;
            if (File.Exists(path))
            {
                // An unreadable file is logged and treated as absent. A fresh descriptor then
                // replaces it, with its revision starting at 1.
                try { existing = BinaryProtocol.LoadLayer(path, Plugin.MaxLayerBytes); }
                catch (Exception exception) { Plugin.Log.LogWarning("Could not read existing layer " + uuid + ": " + exception.Message); }
            }
            string fingerprint = BinaryProtocol.Fingerprint(mapData); string characterName = SanitizeCharacterName(AccountIdentity.ResolveCharacterName(sender, submittedName));
            LayerDescriptor descriptor = existing != null ? existing.Descriptor : new LayerDescriptor(); descriptor.AccountUuid = uuid; descriptor.CharacterName = characterName;
            // The check ignores case, so "Ragnar" and "ragnar" are recorded only once.
            if (!descriptor.KnownCharacterNames.Contains(characterName, StringComparer.OrdinalIgnoreCase)) descriptor.KnownCharacterNames.Add(characterName);
            // Colour and emblem are set on the first store. After that they change only when
            // AllowIdentityChanges is on; otherwise the stored values are kept.
            if (existing == null || Plugin.AllowIdentityChanges.Value)
            {
                descriptor.ColorHex = ChooseColor(requestedColor, existing != null ? existing.Descriptor.ColorHex : null, uuid);
                descriptor.Emblem = IdentityOptions.NormalizeEmblem(requestedEmblem);
            }
            // The revision moves only for a new layer or a changed fingerprint. Example: revision
            // 3 with identical bytes stays 3, while new bytes make it 4. Math.Max turns a stored
            // negative revision into 1. The timestamp is refreshed either way.
            if (existing == null || !string.Equals(existing.Descriptor.Fingerprint, fingerprint, StringComparison.Ordinal)) descriptor.Revision = Math.Max(0, descriptor.Revision) + 1;
            descriptor.Fingerprint = fingerprint; descriptor.UpdatedUtcTicks = DateTime.UtcNow.Ticks; descriptor.PayloadBytes = mapData.Length;
            StoredLayer layer = new() { Descriptor = descriptor, MapData = mapData }; BinaryProtocol.SaveLayer(path, layer);
            Plugin.Debug("Stored layer " + uuid + " revision " + descriptor.Revision + " for " + characterName + ".");
            return layer;
        }
    }

    /// <summary>
    /// When neither a requested nor an existing colour is given, a colour is picked against those
    /// already used by stored layers. Otherwise NormalizeColor decides.
    /// </summary>
    internal static string ChooseColor(string requested, string existing, string uuid)
    {
        return string.IsNullOrWhiteSpace(requested) && string.IsNullOrWhiteSpace(existing)
            ? IdentityOptions.AvailableColor(List().Select(layer => layer.ColorHex), uuid)
            : IdentityOptions.NormalizeColor(requested, existing, uuid);
    }

    internal static List<LayerDescriptor> List()
    {
        lock (Sync)
        {
            List<LayerDescriptor> layers = new();
            string directory = LayersDirectory();
            if (!Directory.Exists(directory)) return layers;
            foreach (string file in Directory.GetFiles(directory, "*.pml"))
            {
                try { layers.Add(BinaryProtocol.LoadLayer(file, Plugin.MaxLayerBytes).Descriptor.CloneWithoutPayload()); }
                catch (Exception exception) { Plugin.Log.LogWarning("Skipped invalid layer " + Path.GetFileName(file) + ": " + exception.Message); }
            }
            // Orders newest first; layers with equal ticks are ordered by character name.
            return layers.OrderByDescending(layer => layer.UpdatedUtcTicks).ThenBy(layer => layer.CharacterName).ToList();
        }
    }

    /// <summary>
    /// Returns null when the account has no layer file. It changes the name, and the colour and
    /// emblem if allowed, and the timestamp, but leaves the revision and fingerprint alone. Load
    /// failures are not caught here.
    /// </summary>
    internal static LayerDescriptor UpdateIdentity(long sender, string submittedName, string requestedColor, string requestedEmblem)
    {
        lock (Sync)
        {
            string uuid = ResolveUuid(sender); string path = LayerPath(uuid); if (!File.Exists(path)) return null;
            StoredLayer layer = BinaryProtocol.LoadLayer(path, Plugin.MaxLayerBytes); string newName = SanitizeCharacterName(AccountIdentity.ResolveCharacterName(sender, submittedName));
            layer.Descriptor.CharacterName = newName; if (!layer.Descriptor.KnownCharacterNames.Contains(newName, StringComparer.OrdinalIgnoreCase)) layer.Descriptor.KnownCharacterNames.Add(newName);
            if (Plugin.AllowIdentityChanges.Value)
            {
                layer.Descriptor.ColorHex = IdentityOptions.NormalizeColor(requestedColor, layer.Descriptor.ColorHex, uuid);
                layer.Descriptor.Emblem = IdentityOptions.NormalizeEmblem(requestedEmblem);
            }
            layer.Descriptor.UpdatedUtcTicks = DateTime.UtcNow.Ticks; BinaryProtocol.SaveLayer(path, layer); return layer.Descriptor.CloneWithoutPayload();
        }
    }

    internal static StoredLayer Get(string uuid)
    {
        // Ids that fail IsSafeUuid return null before they are combined into a path.
        if (!IdentityOptions.IsSafeUuid(uuid)) return null;
        lock (Sync) { string path = LayerPath(uuid); return File.Exists(path) ? BinaryProtocol.LoadLayer(path, Plugin.MaxLayerBytes) : null; }
    }

    /// <summary>
    /// Returns 0 when there is no ZNet instance or the call throws, so those files go under
    /// world_0.
    /// </summary>
    internal static long CurrentWorldUid() { try { return ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0L; } catch { return 0L; } }
    /// <summary>
    /// The id comes from the account key plus the salt stored in the current world's directory, so
    /// the same account gets its id from a different salt in each world.
    /// </summary>
    internal static string ResolveUuid(long sender) => BinaryProtocol.ShortUuid(AccountIdentity.ResolveAccountKey(sender), GetOrCreateSalt());
    private static string RootDirectory() => Path.Combine(Paths.ConfigPath, "PlayerMapLayers", "world_" + CurrentWorldUid());
    private static string LayersDirectory() => Path.Combine(RootDirectory(), "layers");
    private static string LayerPath(string uuid) => Path.Combine(LayersDirectory(), uuid + ".pml");
    /// <summary>
    /// On first use, writes 32 random bytes as Base64 without a BOM. Later calls read the file back
    /// and trim it, so the salt stays fixed while the file exists.
    /// </summary>
    private static string GetOrCreateSalt() { string root = RootDirectory(); Directory.CreateDirectory(root); string file = Path.Combine(root, "server-salt.txt"); if (File.Exists(file)) return File.ReadAllText(file).Trim(); byte[] bytes = new byte[32]; using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes); string salt = Convert.ToBase64String(bytes); File.WriteAllText(file, salt, new System.Text.UTF8Encoding(false)); return salt; }
    /// <summary>
    /// Drops control characters, keeps at most 48 characters and trims. Example: "\tBob\n" gives
    /// "Bob"; an input made only of control characters gives "Unknown".
    /// </summary>
    private static string SanitizeCharacterName(string value) { if (string.IsNullOrWhiteSpace(value)) return "Unknown"; string result = new string(value.Where(character => !char.IsControl(character)).Take(48).ToArray()).Trim(); return result.Length > 0 ? result : "Unknown"; }
}

[HarmonyPatch(typeof(Minimap), "Start")]
internal static class RegisterLandmarksPatch
{
    /// <summary>
    /// Runs after other postfixes on Minimap.Start. It does nothing when there are no landmark
    /// settings.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(Minimap __instance)
    {
        if (NavigationSettings.Landmarks == null) return;
        Landmarks.Register(__instance);
        MapRouteHold.Attach(__instance);
    }
}

[HarmonyPatch(typeof(Minimap), "OnMapLeftClick")]
internal static class FollowLandmarkPatch
{
    /// <summary>
    /// Looks up the private pin lookup once through reflection; it is invoked with no arguments on
    /// each click.
    /// </summary>
    private static readonly System.Reflection.MethodInfo UnderCursor =
        typeof(Minimap).GetMethod("GetClosestPinToCursor", BindingFlags.NonPublic | BindingFlags.Instance);
    /// <summary>
    /// Returning false skips the game's own click handling. A route click is checked first. A
    /// landmark toggle needs Shift held, placement allowed, no blocking UI and no text input. If
    /// ToggleDestination returns false, the normal click still runs.
    /// </summary>
    private static bool Prefix(Minimap __instance)
    {
        if (CompassRoute.MapClick(__instance)) return false;
        if (!Landmarks.CanPlace || PlayerMapLayersUi.ShouldBlockMapMouseInput() || Minimap.InTextInput() ||
            !(Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))) return true;
        return !Landmarks.ToggleDestination((Minimap.PinData)UnderCursor.Invoke(__instance, null));
    }
}

[HarmonyPatch(typeof(Minimap), "OnMapDblClick")]
internal static class RouteDoubleClick
{
    /// <summary>
    /// Cancels the double-click while a route gesture is active or when a route already used a
    /// click in this frame.
    /// </summary>
    private static bool Prefix() => !CompassRoute.Gesture && CompassRoute.ConsumedFrame != Time.frameCount;
}

[HarmonyPatch(typeof(Minimap), "AddPin")]
internal static class SavedPinAddedPatch
{
    /// <summary>
    /// Only pins added with the save flag mark the bridge stale.
    /// </summary>
    private static void Postfix(bool save) { if (save) PinBridge.Invalidate(); }
}

[HarmonyPatch(typeof(Minimap), "OnPinTextEntered")]
internal static class PinNameChangedPatch
{
    private static void Postfix() => PinBridge.Invalidate();
}

[HarmonyPatch(typeof(Minimap), nameof(Minimap.RemovePin), new Type[] { typeof(Minimap.PinData) })]
internal static class RemovedPinPatch
{
    private static void Postfix(Minimap.PinData pin)
    {
        Landmarks.Forget(pin);
        // Forgets any landmark state for the pin, then marks the bridge stale only when a saved or
        // overlay pin was removed.
        if (pin.m_save || PinBridge.IsOverlay(pin)) PinBridge.Invalidate();
    }
}

[HarmonyPatch(typeof(Minimap), "GetSharedMapData")]
internal static class PrivateLandmarksPatch
{
    /// <summary>
    /// __state keeps the full pin list so the finalizer can put it back.
    /// </summary>
    private static void Prefix(ref List<Minimap.PinData> ___m_pins, out List<Minimap.PinData> __state)
    {
        __state = null;
        // As soon as the saved pins contain a landmark, exclude only that symbol family
        // and leave ordinary pins untouched.
        if (!___m_pins.Exists(pin => pin.m_save && Landmarks.Owns(pin.m_type))) return;
        __state = ___m_pins; ___m_pins = __state.FindAll(pin => !Landmarks.Owns(pin.m_type));
    }
    /// <summary>
    /// Finalizers run even when the original method throws, so the full pin list is always restored
    /// after a swap.
    /// </summary>
    private static void Finalizer(ref List<Minimap.PinData> ___m_pins, List<Minimap.PinData> __state) { if (__state != null) ___m_pins = __state; }
}
