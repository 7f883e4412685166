/*
 * Wraps MapTable.OnRead so that a read the local player makes at an accessible table with no item
 * opens a ReadScope, but only when the cartography-table setting and the preview option are on.
 * The scope is published through the thread-static Active and linked to the previous one. During
 * the read, Minimap.AddSharedMapData can fill its Exploration bytes. The Postfix then opens the
 * client view from those bytes, and the Finalizer puts the earlier scope back.
 */
using System;
using HarmonyLib;

namespace PlayerMapLayers
{
    [HarmonyPatch(typeof(MapTable), "OnRead", typeof(Switch), typeof(Humanoid), typeof(ItemDrop.ItemData), typeof(bool))]
    internal static class MapTableReadPatch
    {
        /// <summary>
        /// Innermost open scope on this thread, read by the AddSharedMapData prefix; null means no
        /// scoped read is running.
        /// </summary>
        [ThreadStatic] internal static ReadScope Active;

        /// <summary>
        /// Priority.Last runs this after other prefixes, so __runOriginal shows whether any of them
        /// skipped the read.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        private static void Prefix(Humanoid user, ItemDrop.ItemData item, bool showMessage,
            bool __runOriginal, MapTable __instance, out ReadScope __state)
        {
            __state = null;
            if (!__runOriginal || !NavigationSettings.UsesCartographyTable || !Plugin.PreviewBeforeImport.Value ||
                item != null || user != Player.m_localPlayer || !PrivateArea.CheckAccess(__instance.transform.position, 0f, false, false)) return;
            // ShowPreview follows showMessage; a scope without it only strips exploration from the
            // shared data instead of capturing it.
            __state = new ReadScope {ShowPreview = showMessage, Previous = Active};
            Active = __state;
        }

        private static void Postfix(bool __runOriginal, ReadScope __state)
        {
            if (__runOriginal && __state?.Exploration != null && NavigationSettings.UsesCartographyTable)
                ClientState.OpenFromCartographyTable(__state.Exploration);
        }

        /// <summary>
        /// Harmony finalizers run even when the original throws, so Active is restored to the outer
        /// scope in every case where a scope was opened.
        /// </summary>
        private static void Finalizer(ReadScope __state)
        {
            if (__state != null) Active = __state.Previous;
        }

        internal sealed class ReadScope
        {
            internal bool ShowPreview;
            internal byte[] Exploration;
            internal ReadScope Previous;
        }
    }
}
