/*
 * Packs exploration bit masks into length-checked binary payloads and reads them back. A layer
 * holds a magic string, a version byte, the cell count, the byte count and the packed bits. A
 * state holds a personal layer and an optional shared layer, each behind an int length prefix; an
 * absent shared layer is stored as length zero. Decode and Validate share TryDecode, which reports
 * failure through an error string. DecodeState throws instead, and ValidateState turns its
 * exceptions into a message.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;

namespace PlayerMapLayers;

/// <summary>Versioned binary envelope for cached exploration information.</summary>
internal static class ExplorationLayerData
{
    private const string Magic = "PMLX";
    private const byte FormatVersion = 1;
    private const string StateMagic = "PMLS";
    private const byte StateFormatVersion = 1;
    /// <summary>
    /// 2^24 cells; MaximumEncodedLayerBytes is 2,097,152 packed bytes plus 64 bytes of header room,
    /// and bounds a layer before its bytes are read.
    /// </summary>
    private const int MaximumCells = 16_777_216;
    private const int MaximumEncodedLayerBytes = MaximumCells / 8 + 64;

    internal static byte[] Encode(BitArray explored)
    {
        if (explored is not { Length: > 0 }) throw new InvalidDataException("The exploration mask is empty.");
        // Rounds up to whole bytes; for example, 10 cells need 2 bytes.
        byte[] bits = new byte[(explored.Length + 7) / 8];
        explored.CopyTo(bits, 0);
        using MemoryStream output = new MemoryStream(13 + bits.Length);
        using BinaryWriter writer = new BinaryWriter(output, Encoding.UTF8);
        // BinaryWriter writes the magic with a length prefix, so it reads back only through
        // BinaryReader.ReadString.
        writer.Write(Magic); writer.Write(FormatVersion); writer.Write(explored.Length); writer.Write(bits.Length); writer.Write(bits);
        return output.ToArray();
    }

    internal static BitArray Decode(byte[] data)
    { return TryDecode(data, out BitArray decoded, out string error) ? decoded : throw new InvalidDataException(error); }

    internal static bool Validate(byte[] data, out string error)
    { return TryDecode(data, out _, out error); }

    internal static int CountExplored(byte[] data)
    { return CountExplored(Decode(data)); }

    internal static int CountExplored(BitArray explored)
    {
        if (explored == null) return 0;
        int count = 0;
        foreach (object value in explored) if ((bool)value) count++;
        return count;
    }

    /// <summary>Private header-owned state: the personal mask and the header-scoped group layer.</summary>
    internal static byte[] EncodeState(BitArray personal, BitArray shared)
    {
        if (personal is not { Length: > 0 }) throw new InvalidDataException("The personal exploration mask is empty.");
        // A shared mask may be null, but if present it must match the personal mask's cell count.
        if (shared != null && shared.Length != personal.Length) throw new InvalidDataException("The shared exploration mask has unexpected dimensions.");
        byte[] ownLayer = Encode(personal), groupLayer = shared != null ? Encode(shared) : Array.Empty<byte>();
        using MemoryStream output = new MemoryStream(ownLayer.Length + groupLayer.Length + 24);
        using BinaryWriter writer = new BinaryWriter(output, Encoding.UTF8);
        writer.Write(StateMagic); writer.Write(StateFormatVersion);
        writer.Write(ownLayer.Length); writer.Write(ownLayer); writer.Write(groupLayer.Length); writer.Write(groupLayer);
        return output.ToArray();
    }

    internal static void DecodeState(byte[] data, out BitArray personal, out BitArray shared)
    {
        personal = null; shared = null;
        // 14 bytes is the smallest state: the prefixed four-letter magic (5 bytes), the version
        // byte and two 4-byte layer lengths.
        if (data == null || data.Length < 14) throw new InvalidDataException("Invalid exploration-state snapshot.");
        using MemoryStream input = new MemoryStream(data, false);
        using BinaryReader reader = new BinaryReader(input, Encoding.UTF8);
        // A plain layer starts with a different magic, so a lone layer is never accepted as a
        // state.
        if (reader.ReadString() != StateMagic)
            throw new InvalidDataException("Legacy full-map snapshot rejected to protect map pins.");
        if (reader.ReadByte() != StateFormatVersion) throw new InvalidDataException("Unsupported exploration-state snapshot format.");
        personal = Decode(ReadStateLayer(reader, input, "personal"));
        byte[] sharedBytes = ReadStateLayer(reader, input, "shared", true);
        // A zero-length shared layer decodes to null rather than to an empty mask.
        shared = sharedBytes.Length != 0 ? Decode(sharedBytes) : null;
        if (shared != null && shared.Length != personal.Length) throw new InvalidDataException("Exploration-state dimensions do not match.");
        // Every byte must be consumed; extra bytes after the shared layer fail the whole snapshot.
        if (input.Position != input.Length) throw new InvalidDataException("Exploration-state snapshot contains trailing data.");
    }

    internal static bool ValidateState(byte[] data, out string error)
    {
        // Any exception, including end-of-stream errors from the reader, becomes a false result
        // carrying its message.
        try { DecodeState(data, out _, out _); error = ""; return true; }
        catch (Exception ex) { error = ex.Message; return false; }
    }

    private static byte[] ReadStateLayer(BinaryReader reader, Stream stream, string name, bool allowEmpty = false)
    {
        // Checks that 4 bytes remain before reading the length, so a short buffer fails with a
        // named layer rather than a generic read error.
        if (stream.Length - stream.Position < 4) throw new InvalidDataException("Truncated " + name + " exploration-state length.");
        int length = reader.ReadInt32();
        // The length is bounded before ReadBytes allocates, and it must fit in what remains of the
        // stream.
        if (length < 0 || length > MaximumEncodedLayerBytes || (!allowEmpty && length == 0) ||
            stream.Length - stream.Position < length)
            throw new InvalidDataException("Invalid " + name + " exploration-state layer.");
        byte[] bytes = reader.ReadBytes(length);
        if (bytes.Length != length) throw new InvalidDataException("Truncated " + name + " exploration-state layer.");
        return bytes;
    }

    private static bool TryDecode(byte[] data, out BitArray explored, out string error)
    {
        explored = null; error = "Invalid exploration layer.";
        if (data == null || data.Length < 13) return false;
        try
        {
            using MemoryStream input = new MemoryStream(data, false); using BinaryReader reader = new BinaryReader(input, Encoding.UTF8);
            if (reader.ReadString() != Magic) { error = "Legacy full-map payload rejected; record discoveries again with Player Map Layers 0.1.7."; return false; }
            if (reader.ReadByte() != FormatVersion) { error = "Unsupported exploration layer format."; return false; }
            int cells = reader.ReadInt32(), bytesLength = reader.ReadInt32(), expected = (cells + 7) / 8;
            // The byte count must equal ceil(cells/8) and exactly fill the rest of the data, so
            // padding or trailing bytes are rejected.
            if (cells < 1 || cells > MaximumCells || bytesLength != expected || input.Length - input.Position != bytesLength) { error = "Invalid exploration layer dimensions."; return false; }
            byte[] bytes = reader.ReadBytes(bytesLength); if (bytes.Length != bytesLength) { error = "Truncated exploration layer."; return false; }
            // A BitArray built from bytes has eight bits per byte; setting Length trims the
            // padding, so 10 cells become 16 bits cut to 10.
            explored = new BitArray(bytes) { Length = cells }; error = ""; return true;
        }
        catch (Exception ex) { error = "Invalid exploration layer: " + ex.Message; return false; }
    }
}
