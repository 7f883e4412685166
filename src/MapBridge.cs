/*
 * Reads and rewrites the game's minimap exploration data through reflection on three Minimap
 * fields: a personal BitArray, an optional shared BitArray and the fog texture. Capture methods
 * encode these arrays, or unions of them, into byte arrays through ExplorationLayerData. Restore,
 * merge and undo methods change the arrays in place and then redraw the fog texture from them in
 * RefreshFog so the map shows the result. PreviewLayers instead swaps the large-map material's fog
 * texture for a temporary one built from given layers, keeping the game's texture so EndPreview
 * can put it back. Reflected FieldInfo lookups are kept in static fields once found.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace PlayerMapLayers
{
    internal static class MapBridge
    {
        private static FieldInfo _exploredField;
        private static FieldInfo _exploredOthersField;
        private static FieldInfo _fogTextureField;
        /// <summary>
        /// Makes the "storage resolved" info line appear once per process.
        /// </summary>
        private static bool _explorationStorageLogged;
        /// <summary>
        /// The preview fields hold the material being drawn over, its original fog texture and the
        /// temporary texture; all three are null when no preview is active.
        /// </summary>
        private static UnityEngine.Material _previewMaterial;
        private static Texture _gameFog;
        private static Texture2D _previewFog;

        internal static bool Available { get { return Minimap.instance != null; } }

        /// <summary>
        /// Returns null when the arrays cannot be read or encoding throws.
        /// </summary>
        internal static byte[] CaptureExplorationState()
        {
            BitArray personal, shared;
            if (!TryGetExplorationArrays(out personal, out shared)) return null;
            try { return ExplorationLayerData.EncodeState(personal, shared); }
            catch (Exception ex) { Plugin.Log.LogWarning("Could not capture the exploration-only map state: " + Unwrap(ex).Message); return null; }
        }

        /// <summary>
        /// Decodes a full state and requires matching personal lengths; when the state has a shared
        /// layer, the map must also have one of the same length. A state without a shared layer
        /// clears the map's shared array. Failures are logged and give false.
        /// </summary>
        internal static bool RestoreExplorationState(byte[] data)
        {
            if (data == null || data.Length == 0) return false;
            try
            {
                BitArray personal, shared;
                ExplorationLayerData.DecodeState(data, out personal, out shared);
                BitArray currentPersonal, currentShared;
                if (!TryGetExplorationArrays(out currentPersonal, out currentShared)) return false;
                if (personal.Length != currentPersonal.Length || (shared != null && (currentShared == null || shared.Length != currentShared.Length)))
                    throw new InvalidOperationException("Exploration-state dimensions do not match this world map.");

                // Contents are replaced in place with SetAll then Or, instead of assigning new
                // arrays, because the Minimap fields keep pointing at these same BitArray objects.
                currentPersonal.SetAll(false);
                currentPersonal.Or(personal);
                if (currentShared != null)
                {
                    currentShared.SetAll(false);
                    if (shared != null) currentShared.Or(shared);
                }
                return RefreshFog(currentPersonal, currentShared);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Could not restore the exploration-only map state: " + Unwrap(ex).Message); return false; }
        }

        /// <summary>
        /// Returns the cells set in the after-state's shared layer but not in the before-state's.
        /// BitArray.Not and And modify their receivers, so the decoded copies are consumed.
        /// Example: before 0110, after 0111: Not gives 1001, And gives 0001. A state without a
        /// shared layer or a length mismatch makes this throw to the caller.
        /// </summary>
        internal static byte[] ImportDelta(byte[] before, byte[] after)
        {
            BitArray beforePersonal, beforeShared, afterPersonal, afterShared;
            ExplorationLayerData.DecodeState(before, out beforePersonal, out beforeShared);
            ExplorationLayerData.DecodeState(after, out afterPersonal, out afterShared);
            return ExplorationLayerData.Encode(afterShared.And(beforeShared.Not()));
        }

        /// <summary>
        /// Accepts two undo formats: a plain layer that passes Validate, whose set bits are cleared
        /// from the shared array, or a full state whose shared layer replaces it. Example for a
        /// plain layer: shared 1011 and undo 0011 leave 1000.
        /// </summary>
        internal static void UndoSharedCells(BitArray currentShared, byte[] undo)
        {
            string error;
            if (ExplorationLayerData.Validate(undo, out error))
            {
                currentShared.And(ExplorationLayerData.Decode(undo).Not());
                return;
            }
            // Legacy full-state undo snapshots are decoded only to recover their
            // shared layer.
            BitArray personal, legacyShared;
            ExplorationLayerData.DecodeState(undo, out personal, out legacyShared);
            if (legacyShared == null || legacyShared.Length != currentShared.Length)
                throw new ArgumentException("Different map dimensions");
            currentShared.SetAll(false);
            currentShared.Or(legacyShared);
        }

        /// <summary>
        /// Returns false when the map has no shared array, since undo only changes that array;
        /// errors from either format are logged and give false.
        /// </summary>
        internal static bool UndoImport(byte[] undo)
        {
            BitArray personal, shared;
            if (!TryGetExplorationArrays(out personal, out shared) || shared == null) return false;
            try
            {
                UndoSharedCells(shared, undo);
                return RefreshFog(personal, shared);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Could not undo this import: " + ex.Message); return false; }
        }

        internal static byte[] CapturePersonalLayer()
        {
            BitArray personal, shared;
            if (!TryGetExplorationArrays(out personal, out shared)) return null;
            try { return ExplorationLayerData.Encode(personal); }
            catch (Exception ex) { Plugin.Log.LogWarning("Could not encode the personal exploration layer: " + ex.Message); return null; }
        }

        /// <summary>
        /// Extracts only the personal layer from a saved full state; empty input gives null without
        /// logging.
        /// </summary>
        internal static byte[] CapturePersonalLayerFromState(byte[] state)
        {
            if (state == null || state.Length == 0) return null;
            try
            {
                BitArray personal, shared;
                ExplorationLayerData.DecodeState(state, out personal, out shared);
                return ExplorationLayerData.Encode(personal);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Could not extract the personal layer from the saved exploration state: " + ex.Message); return null; }
        }

        /// <summary>
        /// The personal array is copied first so the Or below builds the union without altering the
        /// game's own array.
        /// </summary>
        internal static byte[] CaptureVisibleLayer()
        {
            BitArray personal, shared;
            if (!TryGetExplorationArrays(out personal, out shared)) return null;
            var visible = new BitArray(personal);
            if (shared != null) visible.Or(shared);
            try { return ExplorationLayerData.Encode(visible); }
            catch (Exception ex) { Plugin.Log.LogWarning("Could not encode the visible exploration layer: " + ex.Message); return null; }
        }

        internal static byte[] CaptureSharedLayer()
        {
            BitArray personal, shared;
            if (!TryGetExplorationArrays(out personal, out shared)) return null;
            // Without a shared array, an all-false layer of the personal length is encoded, so
            // callers still get a layer of the map's size.
            try { return ExplorationLayerData.Encode(shared ?? new BitArray(personal.Length)); }
            catch (Exception ex) { Plugin.Log.LogWarning("Could not encode the shared cartography-table layer: " + ex.Message); return null; }
        }

        internal static byte[] CaptureSharedLayerFromState(byte[] state)
        {
            if (state == null || state.Length == 0) return null;
            try
            {
                BitArray personal, shared;
                ExplorationLayerData.DecodeState(state, out personal, out shared);
                return ExplorationLayerData.Encode(shared ?? new BitArray(personal.Length));
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Could not extract the shared layer from the saved exploration state: " + ex.Message); return null; }
        }

        /// <summary>
        /// Puts the game's texture back only if the material still shows the preview texture, then
        /// destroys the temporary texture and clears all preview state; with no preview active it
        /// only clears fields.
        /// </summary>
        internal static void EndPreview()
        {
            if (_previewMaterial && _previewMaterial.GetTexture("_FogTex") == _previewFog) _previewMaterial.SetTexture("_FogTex", _gameFog);
            if (_previewFog) UnityEngine.Object.Destroy(_previewFog);
            _previewFog = null; _previewMaterial = null; _gameFog = null;
        }

        /// <summary>
        /// Shows the union of the given layers on the large map without touching the exploration
        /// arrays. Returns false when the minimap, its large image or the fog size is unavailable.
        /// The temporary texture is reused while the material and size match; otherwise the old
        /// preview is ended and a new texture made with the game fog's filter mode.
        /// </summary>
        internal static bool PreviewLayers(IEnumerable<byte[]> layers)
        {
            var minimap = Minimap.instance;
            int width, height;
            if (!minimap || !minimap.m_mapImageLarge || !TryGetFogDimensions(out width, out height)) return false;
            try
            {
                // A decoded layer whose length differs from width*height makes Or throw, which
                // ends the preview in the catch. Layers 1100 and 0110 combine to 1110.
                var combined = new BitArray(width * height);
                foreach (var layer in layers) combined.Or(ExplorationLayerData.Decode(layer));

                var material = minimap.m_mapImageLarge.material;
                if (_previewMaterial != material || _previewFog == null || _previewFog.width != width || _previewFog.height != height)
                {
                    EndPreview();
                    _previewMaterial = material;
                    _gameFog = material.GetTexture("_FogTex");
                    _previewFog = new Texture2D(width, height, TextureFormat.RGBA32, false, true) { name = "PML_LargeMapPreview" };
                    _previewFog.wrapMode = TextureWrapMode.Clamp;
                    _previewFog.filterMode = _gameFog ? _gameFog.filterMode : FilterMode.Bilinear;
                }

                var pixels = new Color32[combined.Length];
                for (var i = 0; i < pixels.Length; i++)
                    pixels[i] = new Color32(combined[i] ? (byte)0 : (byte)255, (byte)255, (byte)255, (byte)255);
                _previewFog.SetPixels32(pixels);
                _previewFog.Apply(false, false);
                material.SetTexture("_FogTex", _previewFog);
                return true;
            }
            catch (Exception ex) { EndPreview(); Plugin.Log.LogWarning("Could not draw the exploration preview: " + ex.Message); return false; }
        }

        /// <summary>
        /// Ors every layer into the shared array when the game has one, otherwise into the personal
        /// array, then redraws the fog. A null sequence merges nothing but still refreshes. A layer
        /// of the wrong length stops the loop and gives false.
        /// </summary>
        internal static bool MergeLayers(IEnumerable<byte[]> layers)
        {
            BitArray personal, shared;
            if (!TryGetExplorationArrays(out personal, out shared)) return false;
            var target = shared ?? personal;
            try
            {
                foreach (var layer in layers ?? Enumerable.Empty<byte[]>())
                {
                    var decoded = ExplorationLayerData.Decode(layer);
                    if (decoded.Length != target.Length) throw new InvalidOperationException("Exploration layer dimensions do not match this world map.");
                    target.Or(decoded);
                }
                return RefreshFog(personal, shared);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Could not merge exploration layers: " + ex.Message); return false; }
        }

        internal static bool OpenLargeMap()
        {
            if (!Minimap.instance) return false;
            Minimap.instance.SetMapMode(Minimap.MapMode.Large);
            // Reports whether the mode is Large after the request, not whether the request was
            // made.
            return IsLargeMapOpen();
        }

        internal static bool IsLargeMapOpen()
        {
            return Minimap.instance && Minimap.instance.m_mode == Minimap.MapMode.Large;
        }

        /// <summary>
        /// Both outputs stay 0 and the result is false when the minimap, the reflected field or a
        /// positive-size texture is missing, or reflection throws.
        /// </summary>
        internal static bool TryGetFogDimensions(out int width, out int height)
        {
            width = 0; height = 0;
            if (Minimap.instance == null) return false;
            try
            {
                if (_fogTextureField == null) _fogTextureField = AccessTools.Field(typeof(Minimap), "m_fogTexture");
                var texture = _fogTextureField != null ? _fogTextureField.GetValue(Minimap.instance) as Texture2D : null;
                if (texture == null || texture.width <= 0 || texture.height <= 0) return false;
                width = texture.width;
                height = texture.height;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// The personal array is required and must be non-empty; the shared array may be absent
        /// but, when present, must have the same length. The warning names the actual runtime type
        /// of the field value, or "missing" when it is null.
        /// </summary>
        private static bool TryGetExplorationArrays(out BitArray personal, out BitArray shared)
        {
            personal = null; shared = null;
            if (Minimap.instance == null) return false;
            try
            {
                if (_exploredField == null) _exploredField = AccessTools.Field(typeof(Minimap), "m_explored");
                if (_exploredOthersField == null) _exploredOthersField = AccessTools.Field(typeof(Minimap), "m_exploredOthers");

                personal = _exploredField != null ? _exploredField.GetValue(Minimap.instance) as BitArray : null;
                shared = _exploredOthersField != null ? _exploredOthersField.GetValue(Minimap.instance) as BitArray : null;
                if (personal == null || personal.Length == 0)
                {
                    var actual = _exploredField != null && _exploredField.GetValue(Minimap.instance) != null ? _exploredField.GetValue(Minimap.instance).GetType().FullName : "missing";
                    Plugin.Log.LogWarning("Valheim's personal exploration BitArray was not found (actual=" + actual + ").");
                    return false;
                }
                if (shared != null && shared.Length != personal.Length)
                {
                    Plugin.Log.LogWarning("Valheim's shared exploration BitArray has an unexpected size.");
                    return false;
                }

                if (!_explorationStorageLogged)
                {
                    _explorationStorageLogged = true;
                    Plugin.Log.LogInfo("Exploration storage resolved: BitArray, cells=" + personal.Length + ".");
                }
                return true;
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Could not access Valheim exploration arrays: " + Unwrap(ex).Message); return false; }
        }

        /// <summary>
        /// Rebuilds the whole fog texture from the arrays and requires width*height to equal the
        /// personal length. Red is 0 where the personal layer is explored, green 0 where the shared
        /// layer is; blue and alpha stay 255. A cell explored only personally becomes
        /// (0,255,255,255), one in both layers (0,0,255,255).
        /// </summary>
        private static bool RefreshFog(BitArray personal, BitArray shared)
        {
            try
            {
                if (_fogTextureField == null) _fogTextureField = AccessTools.Field(typeof(Minimap), "m_fogTexture");
                var fog = _fogTextureField != null ? _fogTextureField.GetValue(Minimap.instance) as Texture2D : null;
                if (fog == null || fog.width * fog.height != personal.Length)
                {
                    Plugin.Log.LogWarning("Valheim's fog texture was not found or has unexpected dimensions.");
                    return false;
                }

                var pixels = new Color32[personal.Length];
                for (var i = 0; i < pixels.Length; i++)
                {
                    var explored = personal[i];
                    var other = shared != null && shared[i];
                    pixels[i] = new Color32(explored ? (byte)0 : (byte)255, other ? (byte)0 : (byte)255, (byte)255, (byte)255);
                }
                fog.SetPixels32(pixels);
                // Apply uploads the pixels without rebuilding mipmaps and keeps the texture
                // readable, so later SetPixels32 calls still work.
                fog.Apply(false, false);
                return true;
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Could not refresh Valheim's fog texture: " + Unwrap(ex).Message); return false; }
        }

        /// <summary>
        /// Reports the inner exception when a reflection call wrapped it in
        /// TargetInvocationException, so logs show the underlying message.
        /// </summary>
        private static Exception Unwrap(Exception exception)
        {
            return exception is TargetInvocationException && exception.InnerException != null ? exception.InnerException : exception;
        }
    }
}
