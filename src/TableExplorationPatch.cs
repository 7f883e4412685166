/*
 * Acts only while a read scope from MapTableReadPatch is open; otherwise the original runs
 * untouched. HasExploration accepts data whose first Int32 is a version from 1 to 3 and whose
 * second Int32 equals the explored bit count. It also needs that many cell bytes after the 8-byte
 * header. ReadExploration turns those bytes into bits and encodes them as a layer.
 */
using System.Collections;
using System.IO;
using HarmonyLib;

namespace PlayerMapLayers
{
    /// <summary>
    /// Data-only table reads clear the exploration bytes from the input;
    /// preview reads capture the exploration and skip the native application.
    /// </summary>
    [HarmonyPatch(typeof(Minimap), nameof(Minimap.AddSharedMapData))]
    internal static class TableExplorationPatch
    {
        private static bool HasExploration(byte[] data, int expectedCells)
        {
            // All cell bytes must fit after the header: 100 cells need at least 108 bytes.
            if (data == null || expectedCells < 1 || expectedCells > data.Length - 8) return false;
            using BinaryReader reader = new BinaryReader(new MemoryStream(data, false));
            int version = reader.ReadInt32();
            return version >= 1 && version <= 3 && reader.ReadInt32() == expectedCells;
        }

        internal static byte[] ReadExploration(byte[] data, int expectedCells)
        {
            if (!HasExploration(data, expectedCells)) return null;
            BitArray bits = new BitArray(expectedCells);
            // Cell bytes start at offset 8, and any nonzero byte counts as explored.
            for (int i = 0; i < expectedCells; i++) bits[i] = data[8 + i] != 0;
            return ExplorationLayerData.Encode(bits);
        }

        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        private static bool Prefix(ref byte[] dataArray, BitArray ___m_explored, ref bool __result)
        {
            MapTableReadPatch.ReadScope scope = MapTableReadPatch.Active;
            if (scope == null) return true;
            if (!scope.ShowPreview)
            {
                int expected = ___m_explored.Length;
                if (HasExploration(dataArray, expected))
                {
                    // Clones before zeroing the cell bytes so the caller's array is left
                    // unchanged; the original then runs on the stripped copy.
                    byte[] stripped = (byte[])dataArray.Clone();
                    System.Array.Clear(stripped, 8, expected);
                    dataArray = stripped;
                }
                return true;
            }
            scope.Exploration = ReadExploration(dataArray, ___m_explored.Length);
            // Data without valid exploration falls back to the normal application.
            if (scope.Exploration == null) return true;
            // Reports success and skips the original, so only the captured preview is kept.
            __result = true;
            return false;
        }
    }
}
