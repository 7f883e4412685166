using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace PlayerMapLayers;

/// <summary>
/// Hashes, compression and the server's .pml layer files. Hashes are lowercase hex SHA-256, the
/// same on every machine, so callers may parse their first characters as hex.
/// </summary>
internal static class BinaryProtocol
{
    private const string Magic = "PML1";

    internal static string StableHash(string text) => Hex(Encoding.UTF8.GetBytes(text ?? ""));

    internal static string Fingerprint(byte[] data) => Hex(data ?? Array.Empty<byte>());

    private static string Hex(byte[] data)
    {
        var text = new StringBuilder(64);
        foreach (byte value in Sha256(data)) text.Append(value.ToString("x2"));
        return text.ToString();
    }

    private static byte[] Sha256(byte[] data)
    {
        using var sha = SHA256.Create();
        return sha.ComputeHash(data);
    }

    internal static byte[] Compress(byte[] data)
    {
        using var output = new MemoryStream();
        using (var deflate = new DeflateStream(output, CompressionLevel.Optimal, true)) deflate.Write(data, 0, data.Length);
        return output.ToArray();
    }

    /// <summary>
    /// Reads in blocks and throws as soon as the output would pass maxBytes, so a small bomb cannot
    /// fill memory.
    /// </summary>
    internal static byte[] Decompress(byte[] data, int maxBytes)
    {
        using var deflate = new DeflateStream(new MemoryStream(data), CompressionMode.Decompress);
        using var output = new MemoryStream();
        var block = new byte[81920];
        for (int read; (read = deflate.Read(block, 0, block.Length)) > 0;)
        {
            if (output.Length + read > maxBytes) throw new InvalidDataException("Decompressed data exceeds " + maxBytes + " bytes.");
            output.Write(block, 0, read);
        }
        return output.ToArray();
    }

    /// <summary>
    /// The account key and the world's salt make a Guid text. Its version bits are set to 5, so it
    /// can never equal the fixed ids such as the table's 00000000-0000-0000-0000-000000000001.
    /// </summary>
    internal static string ShortUuid(string accountKey, string salt)
    {
        byte[] hash = Sha256(Encoding.UTF8.GetBytes((salt ?? "") + "|" + (accountKey ?? "")));
        var bytes = new byte[16];
        Array.Copy(hash, bytes, 16);
        bytes[7] = (byte)((bytes[7] & 0x0F) | 0x50);
        bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80);
        return new Guid(bytes).ToString("D");
    }

    /// <summary>
    /// Field order is the file format; LoadLayer reads it back in the same order. The map data is
    /// stored compressed after its raw length.
    /// </summary>
    internal static void SaveLayer(string path, StoredLayer layer)
    {
        LayerDescriptor descriptor = layer.Descriptor;
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // Written to .tmp first so a failed write leaves the current file untouched.
        var tmp = path + ".tmp";
        using (var writer = new BinaryWriter(File.Create(tmp), Encoding.UTF8))
        {
            writer.Write(Magic);
            writer.Write(descriptor.AccountUuid ?? "");
            writer.Write(descriptor.CharacterName ?? "Unknown");
            writer.Write(descriptor.ColorHex ?? "");
            writer.Write(descriptor.Emblem ?? "");
            writer.Write(descriptor.Revision);
            writer.Write(descriptor.UpdatedUtcTicks);
            writer.Write(descriptor.Fingerprint ?? "");
            writer.Write(descriptor.PayloadBytes);
            writer.Write(descriptor.KnownCharacterNames.Count);
            foreach (string name in descriptor.KnownCharacterNames) writer.Write(name ?? "");
            byte[] compressed = Compress(layer.MapData);
            writer.Write(layer.MapData.Length);
            writer.Write(compressed.Length);
            writer.Write(compressed);
        }
        if (File.Exists(path))
        {
            // Keeps the old file as .bak. If Replace fails, falls back to delete-then-move.
            try { File.Replace(tmp, path, path + ".bak", true); }
            catch
            {
                File.Delete(path);
                File.Move(tmp, path);
            }
        }
        else File.Move(tmp, path);
    }

    /// <summary>
    /// Throws InvalidDataException on a wrong header, a size past maxBytes, or map data whose
    /// fingerprint differs from the stored one.
    /// </summary>
    internal static StoredLayer LoadLayer(string path, int maxBytes)
    {
        using var reader = new BinaryReader(File.OpenRead(path), Encoding.UTF8);
        if (reader.ReadString() != Magic) throw new InvalidDataException("Invalid layer file.");
        var descriptor = new LayerDescriptor
        {
            AccountUuid = reader.ReadString(),
            CharacterName = reader.ReadString(),
            ColorHex = reader.ReadString(),
            Emblem = reader.ReadString(),
            Revision = reader.ReadInt32(),
            UpdatedUtcTicks = reader.ReadInt64(),
            Fingerprint = reader.ReadString(),
            PayloadBytes = reader.ReadInt32()
        };
        int names = reader.ReadInt32();
        if (!IdentityOptions.IsSafeUuid(descriptor.AccountUuid) || names < 0 || names > 4096)
            throw new InvalidDataException("Invalid layer header.");
        for (int i = 0; i < names; i++) descriptor.KnownCharacterNames.Add(reader.ReadString());
        int raw = reader.ReadInt32(), packed = reader.ReadInt32();
        if (raw < 0 || raw > maxBytes || packed < 0 || packed > reader.BaseStream.Length - reader.BaseStream.Position)
            throw new InvalidDataException("Invalid layer size.");
        byte[] mapData = Decompress(reader.ReadBytes(packed), maxBytes);
        if (mapData.Length != raw || Fingerprint(mapData) != descriptor.Fingerprint)
            throw new InvalidDataException("Layer data does not match its fingerprint.");
        return new StoredLayer { Descriptor = descriptor, MapData = mapData };
    }
}
