using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PlayerMapLayers;

// Reapplies the author halos after the minimap has updated its pins.
[HarmonyPatch]
internal static class PinLayoutRefreshPatch
{
    private static MethodBase TargetMethod() =>
        typeof(Minimap).GetMethod("UpdatePins", BindingFlags.NonPublic |
            BindingFlags.Public | BindingFlags.Instance, null, System.Type.EmptyTypes, null);

    /// <summary>
    /// Runs after other postfixes so the halos attach to the final icon objects.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void Postfix()
    {
        PinBridge.RefreshAuthorHalos();
    }
}
