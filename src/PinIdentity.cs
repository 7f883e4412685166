/*
 * Builds a pin fingerprint by hashing the type value, the trimmed lower-case type name and name,
 * and x and z rounded to one decimal.
 */
using System.Globalization;

namespace PlayerMapLayers;

internal static class PinIdentity
{
    /// <summary>
    /// Formatted with the invariant culture, so the result does not depend on locale. For example,
    /// x 12.34 and 12.31 both become "12.3", so both give the same ID.
    /// </summary>
    internal static string Create(int typeValue, string typeName, string name, float x, float z)
    {
        var input =
            typeValue + "|" +
            (typeName ?? "").Trim().ToLowerInvariant() + "|" +
            (name ?? "").Trim().ToLowerInvariant() + "|" +
            System.Math.Round(x, 1).ToString("0.0", CultureInfo.InvariantCulture) + "|" +
            System.Math.Round(z, 1).ToString("0.0", CultureInfo.InvariantCulture);
        return BinaryProtocol.StableHash(input);
    }
}
