// Stand-in for the member that BepInEx's bundled Harmony (HarmonyX) adds to Lib.Harmony: Harmony.UnpatchSelf.
namespace HarmonyLib {
    public static class HarmonyXExtensions {
        /// <summary>Removes every patch this Harmony instance applied.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
