/*
 * Adds a postfix to every bool-returning OnWrite method of MapTable. After a successful write at a
 * table the player may access, and with both the cartography-table setting and upload-on-write
 * enabled, it captures the player's personal exploration layer and submits it over the network.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace PlayerMapLayers
{
    [HarmonyPatch]
    internal static class MapTableWritePatch
    {
        /// <summary>
        /// Returns each instance OnWrite overload with a bool return, public or not, so Harmony
        /// patches all of them.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (MethodInfo method in typeof(MapTable).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (method.Name == "OnWrite" && method.ReturnType == typeof(bool))
                    yield return method;
        }

        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(bool __runOriginal, bool __result, MapTable __instance)
        {
            // A false __result means the write itself failed, so nothing is uploaded; the ward
            // access check runs last.
            if (!(__runOriginal && __result && NavigationSettings.UsesCartographyTable &&
                Plugin.UploadOnCartographyWrite.Value) ||
                !PrivateArea.CheckAccess(__instance.transform.position, 0f, false, false)) return;
            byte[] layer = ClientState.CapturePersonalLayerForUpload();
            // A null capture means there is no layer to send, so nothing is logged or submitted.
            if (layer != null)
            {
                Plugin.Log.LogInfo($"Cartography write succeeded; submitting the player's {layer.Length} byte exploration layer.");
                NetworkHub.SubmitLayer(layer);
            }
        }
    }

}
