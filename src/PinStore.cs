/*
 * Stores each owner's shared pins in one binary .pmp file per owner uuid, inside a per-world
 * folder under the BepInEx config path. Replace validates a submitted set, stamps it with the
 * owner's identity, removes duplicates by PinId, and overwrites that owner's file. ReadAll loads
 * every file and skips any that fail. Both go through one lock. Every pin is validated again on
 * load, so a stored pin whose PinId no longer matches its fields causes its whole file to be
 * rejected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace PlayerMapLayers;

internal static class PinStore
{
    /// <summary>
    /// Enforced when pins are submitted and again when a file header is read.
    /// </summary>
    internal const int MaximumPinsPerPlayer = 500;
    private static readonly object Sync = new();
    private const string Magic = "PMP2";
    /// <summary>
    /// Files with the older header lack the display-type fields, which are read as empty and 0.
    /// </summary>
    private const string LegacyMagic = "PMP1";

    /// <summary>
    /// The identity from UpdateIdentity is preferred, then the stored descriptor. When either
    /// exists, its color and emblem replace the requested ones. Any invalid pin, or too many pins,
    /// throws before anything is written, so the previous file stays as it was.
    /// </summary>
    internal static List<SharedPin> Replace(long sender, string submittedName,
        string requestedColor, string requestedEmblem, IEnumerable<SharedPin> submitted)
    {
        lock (Sync)
        {
            var uuid = LayerStore.ResolveUuid(sender);
            var identity = LayerStore.UpdateIdentity(sender, submittedName, requestedColor, requestedEmblem)
                ?? LayerStore.Get(uuid)?.Descriptor;
            var ownerName = Sanitize(AccountIdentity.ResolveCharacterName(sender, submittedName), 48, "Unknown");
            var color = LayerStore.ChooseColor(requestedColor, identity?.ColorHex, uuid);
            var emblem = IdentityOptions.NormalizeEmblem(requestedEmblem);
            if (identity != null)
            {
                color = identity.ColorHex;
                emblem = identity.Emblem;
            }

            var normalized = new List<SharedPin>();
            foreach (var source in submitted ?? Enumerable.Empty<SharedPin>())
            {
                // Only pins that were kept are counted, checked before each one. So 500 distinct
                // pins pass, the 501st distinct pin throws, and duplicates never count toward the
                // limit.
                if (normalized.Count >= MaximumPinsPerPlayer)
                {
                    throw new InvalidDataException("Too many shared pins.");
                }
                var pin = ValidateAndNormalize(source);
                pin.OwnerUuid = uuid;
                pin.OwnerName = ownerName;
                pin.OwnerColorHex = color;
                pin.OwnerEmblem = emblem;
                // Stored pins are never marked as the reader's own. SyncRemoteOverlay filters on
                // this flag.
                pin.IsMine = false;
                if (!normalized.Any(x => string.Equals(x.PinId, pin.PinId, StringComparison.Ordinal)))
                {
                    normalized.Add(pin);
                }
            }

            Save(PinPath(uuid), uuid, ownerName, color, emblem, normalized);
            Plugin.Log.LogInfo("Stored " + normalized.Count + " explicitly shared pin(s) for '" + ownerName + "'.");
            return normalized;
        }
    }

    internal static List<SharedPin> ReadAll()
    {
        lock (Sync)
        {
            var result = new List<SharedPin>();
            var directory = PinsDirectory();
            // A missing folder means no pins, and it is not an error.
            if (!Directory.Exists(directory))
            {
                return result;
            }
            foreach (var file in Directory.GetFiles(directory, "*.pmp"))
            {
                try
                {
                    // Load builds its own list, so a file that fails partway through adds none of
                    // its pins.
                    foreach (var pin in Load(file))
                    {
                        result.Add(pin);
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("Skipped invalid shared-pin file " + Path.GetFileName(file) + ": " + ex.Message);
                }
            }
            return result.OrderBy(x => x.OwnerName).ThenBy(x => x.Name).ToList();
        }
    }

    /// <summary>
    /// Coordinates must be finite and within ±20000, so 20000.5 is rejected. Type values may range
    /// from -1 to 65535. The PinId is recomputed from the cleaned fields. An empty incoming PinId
    /// is accepted, but any other value must match exactly.
    /// </summary>
    private static SharedPin ValidateAndNormalize(SharedPin source)
    {
        if (source == null)
        {
            throw new InvalidDataException("Null shared pin.");
        }
        if (!IsFinite(source.X) || !IsFinite(source.Y) || !IsFinite(source.Z) ||
            Math.Abs(source.X) > 20000 || Math.Abs(source.Z) > 20000 || Math.Abs(source.Y) > 20000)
        {
            throw new InvalidDataException("Invalid shared-pin position.");
        }
        if (source.TypeValue < -1 || source.TypeValue > ushort.MaxValue)
        {
            throw new InvalidDataException("Invalid shared-pin type.");
        }
        var displayType = string.IsNullOrWhiteSpace(source.DisplayTypeName)
            ? source.TypeValue
            : source.DisplayTypeValue;
        if (displayType < -1 || displayType > ushort.MaxValue)
        {
            throw new InvalidDataException("Invalid shared-pin display type.");
        }
        var pin = new SharedPin
        {
            Name = CleanName(source.Name),
            TypeName = Sanitize(source.TypeName, 48, "Pin"),
            TypeValue = source.TypeValue,
            DisplayTypeName = string.IsNullOrWhiteSpace(source.DisplayTypeName)
                ? Sanitize(source.TypeName, 48, "Pin")
                : Sanitize(source.DisplayTypeName, 48, "Pin"),
            DisplayTypeValue = displayType,
            X = source.X,
            Y = source.Y,
            Z = source.Z,
            Checked = source.Checked
        };
        pin.PinId = PinIdentity.Create(pin.TypeValue, pin.TypeName, pin.Name, pin.X, pin.Z);
        if (!string.IsNullOrEmpty(source.PinId) && !string.Equals(source.PinId, pin.PinId, StringComparison.Ordinal))
        {
            throw new InvalidDataException("Shared-pin fingerprint mismatch.");
        }
        return pin;
    }

    /// <summary>
    /// Writes to a .tmp file and then swaps it in. File.Replace keeps the previous file as .bak. If
    /// the replace throws, the old file is deleted and the temp file moved into place. The field
    /// order here must match Load.
    /// </summary>
    private static void Save(string path, string uuid, string ownerName, string color, string emblem, List<SharedPin> pins)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        var tmp = path + ".tmp";
        using (var writer = new BinaryWriter(File.Create(tmp), Encoding.UTF8))
        {
            writer.Write(Magic);
            writer.Write(uuid ?? "");
            writer.Write(ownerName ?? "Unknown");
            writer.Write(color ?? "#56B4E9");
            writer.Write(emblem ?? "Compass");
            writer.Write(pins.Count);
            foreach (var pin in pins)
            {
                writer.Write(pin.PinId ?? "");
                writer.Write(pin.Name ?? "");
                writer.Write(pin.TypeName ?? "Pin");
                writer.Write(pin.TypeValue);
                // The display name and value are written as a pair, falling back to the base type
                // when DisplayTypeName is blank. This follows the rule in ValidateAndNormalize.
                writer.Write(string.IsNullOrWhiteSpace(pin.DisplayTypeName)
                    ? pin.TypeName ?? "Pin"
                    : pin.DisplayTypeName);
                writer.Write(string.IsNullOrWhiteSpace(pin.DisplayTypeName)
                    ? pin.TypeValue
                    : pin.DisplayTypeValue);
                writer.Write(pin.X);
                writer.Write(pin.Y);
                writer.Write(pin.Z);
                writer.Write(pin.Checked);
            }
        }
        if (File.Exists(path))
        {
            try
            {
                File.Replace(tmp, path, path + ".bak", true);
            }
            catch
            {
                File.Delete(path);
                File.Move(tmp, path);
            }
        }
        else
        {
            File.Move(tmp, path);
        }
    }

    private static List<SharedPin> Load(string path)
    {
        using (var stream = File.OpenRead(path))
        using (var reader = new BinaryReader(stream, Encoding.UTF8))
        {
            var magic = reader.ReadString();
            var legacy = string.Equals(magic, LegacyMagic, StringComparison.Ordinal);
            if (!legacy && !string.Equals(magic, Magic, StringComparison.Ordinal))
            {
                throw new InvalidDataException("Invalid shared-pin file.");
            }
            var uuid = reader.ReadString();
            var ownerName = reader.ReadString();
            var color = reader.ReadString();
            var emblem = reader.ReadString();
            var count = reader.ReadInt32();
            // Throws on an unsafe uuid or a count outside 0 to 500, before any pins are allocated
            // or read.
            if (!IdentityOptions.IsSafeUuid(uuid) || count < 0 || count > MaximumPinsPerPlayer)
            {
                throw new InvalidDataException("Invalid shared-pin header.");
            }
            var result = new List<SharedPin>(count);
            for (var i = 0; i < count; i++)
            {
                var pin = new SharedPin
                {
                    PinId = reader.ReadString(),
                    Name = reader.ReadString(),
                    TypeName = reader.ReadString(),
                    TypeValue = reader.ReadInt32(),
                    DisplayTypeName = legacy ? "" : reader.ReadString(),
                    DisplayTypeValue = legacy ? 0 : reader.ReadInt32(),
                    X = reader.ReadSingle(),
                    Y = reader.ReadSingle(),
                    Z = reader.ReadSingle(),
                    Checked = reader.ReadBoolean(),
                    OwnerUuid = uuid,
                    OwnerName = ownerName,
                    OwnerColorHex = color,
                    OwnerEmblem = emblem
                };
                // The owner fields are set again after normalizing, because ValidateAndNormalize
                // returns a new pin without them.
                var normalized = ValidateAndNormalize(pin);
                normalized.OwnerUuid = uuid;
                normalized.OwnerName = ownerName;
                normalized.OwnerColorHex = color;
                normalized.OwnerEmblem = emblem;
                result.Add(normalized);
            }
            return result;
        }
    }

    /// <summary>
    /// The folder is ConfigPath/PlayerMapLayers/world_&lt;uid&gt;/pins, so pins from different
    /// worlds never mix.
    /// </summary>
    private static string PinsDirectory() =>
        Path.Combine(BepInEx.Paths.ConfigPath, "PlayerMapLayers", "world_" + LayerStore.CurrentWorldUid(), "pins");

    private static string PinPath(string uuid) => Path.Combine(PinsDirectory(), uuid + ".pmp");

    internal static string CleanName(string name) => Sanitize(name, 80, "");

    /// <summary>
    /// Removes control characters, keeps the first maximum characters, then trims, so the result
    /// can be shorter than maximum. For example, "  ab\ncd" with maximum 3 becomes "  a" and then
    /// "a". Blank input, or text that ends up empty, returns the fallback.
    /// </summary>
    private static string Sanitize(string value, int maximum, string fallback)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }
        var text = new string(value.Where(x => !char.IsControl(x)).Take(maximum).ToArray()).Trim();
        return text.Length == 0 ? fallback : text;
    }

    /// <summary>
    /// Rejects NaN and both infinities.
    /// </summary>
    private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
}
