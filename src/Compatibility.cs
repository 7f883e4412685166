/*
 * Detect looks for three optional plugins in the BepInEx chainloader, stores the results as flags,
 * and logs them. The GUID is checked first, then the plugin's display name or assembly name.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;

namespace PlayerMapLayers
{
    /// <summary>Known coexistence cases; the mod still works if an optional plugin is absent.</summary>
    internal static class Compatibility
    {
        internal static bool BetterMapInstalled { get; private set; }
        internal static bool TargetPortalInstalled { get; private set; }
        internal static bool SimpleAccessControlInstalled { get; private set; }

        internal static void Detect()
        {
            BetterMapInstalled = HasPlugin("xtav1m.BetterMap", "BetterMap");
            // No GUID is given, so only the name checks apply.
            TargetPortalInstalled = HasPlugin(null, "TargetPortal");
            SimpleAccessControlInstalled = HasPlugin("zephyrfit.simpleaccesscontrol", "Simple Access Control");
            Plugin.Log.LogInfo("Compatibility: BetterMap=" + BetterMapInstalled + ", TargetPortal=" + TargetPortalInstalled + ", SimpleAccessControl=" + SimpleAccessControlInstalled + ".");
        }

        /// <summary>
        /// Matches a plugin whose metadata name equals the given name (case-insensitive), or whose
        /// assembly name contains it with spaces removed, so "Simple Access Control" also matches
        /// "SimpleAccessControl". Any exception during the search counts as absent.
        /// </summary>
        static bool HasPlugin(string guid, string displayOrAssemblyName)
        {
            try
            {
                if (!string.IsNullOrEmpty(guid) && Chainloader.PluginInfos.ContainsKey(guid)) return true;
                return Chainloader.PluginInfos.Values.Any(info =>
                    string.Equals(info.Metadata.Name, displayOrAssemblyName, StringComparison.OrdinalIgnoreCase) ||
                    info.Instance.GetType().Assembly.GetName().Name.IndexOf(displayOrAssemblyName.Replace(" ", ""), StringComparison.OrdinalIgnoreCase) >= 0);
            }
            catch { return false; }
        }
    }
}
