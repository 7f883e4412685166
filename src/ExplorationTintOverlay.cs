/*
 * Builds a translucent colour tint for the large map from the exploration bitmaps of several
 * stored layers, and keeps it lined up with the map view. SetLayers filters the layers and builds
 * a signature from every input that affects the pixels. It skips all work while that signature
 * matches the texture already built; otherwise it decodes each layer into a bit array, paints one
 * RGBA pixel per map cell and uploads the result into a texture. Tick creates a RawImage under the
 * large map image on first use and copies the map's uvRect on every call, so the tint pans and
 * zooms with the map. Clear destroys the overlay and the texture and resets the signature, so the
 * next SetLayers rebuilds from scratch.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace PlayerMapLayers;

internal static class ExplorationTintOverlay {
    /// <summary>
    /// Key of the inputs behind the current texture; Clear resets it to empty, so no rebuilt
    /// signature can match after a clear.
    /// </summary>
    static string _signature = "";
    static Texture2D? _texture;
    static GameObject? _overlayObject;
    static RawImage? _overlayImage;
    /// <summary>
    /// Static and never reset by Clear, so the square-size fallback warning is logged at most once
    /// per session.
    /// </summary>
    static bool _resolutionWarningLogged;

    internal static void SetLayers(IEnumerable<StoredLayer> sourceLayers) {
        if (Plugin.ExplorationTintEnabled == null || !Plugin.ExplorationTintEnabled.Value) {
            Clear();
            return;
        }

        var layers = (sourceLayers ?? Enumerable.Empty<StoredLayer>())
            .Where(x => x != null && x.Descriptor != null && x.MapData != null && x.MapData.Length > 0)
            .ToList();
        if (layers.Count == 0) {
            Clear();
            return;
        }

        // Holds each layer's account, fingerprint and resolved colour plus all four settings, so
        // moving any opacity or saturation slider yields a new string and forces a repaint.
        string signature =
            string.Join(";", layers.Select(x =>
                x.Descriptor.AccountUuid + ":" + x.Descriptor.Fingerprint + ":" +
                ClientState.MapColor(x.Descriptor.AccountUuid, x.Descriptor.ColorHex))) + "|" +
            SingleOpacity() + "|" + SharedTableOpacity() + "|" +
            OverlapOpacity() + "|" + Saturation();
        // The texture check matters because Clear or a failed build leaves no texture, and that
        // must rebuild even with an equal signature.
        if (signature == _signature && _texture != null)
            return;

        try {
            var datasets = layers.Select(x => ExplorationLayerData.Decode(x.MapData)).ToList();
            int cells = datasets[0].Length;
            if (datasets.Any(x => x.Length != cells))
                throw new InvalidOperationException("Tint layers use different map dimensions.");
            // The fog size is used only when it exists and its cell count matches. Otherwise the
            // map is assumed square: 4,194,304 cells gives 2048 × 2048, while 1000 cells is not a
            // perfect square, so it throws and the catch clears the overlay.
            if (!MapBridge.TryGetFogDimensions(out int width, out int height) || width * height != cells) {
                int square = (int)Math.Round(Math.Sqrt(cells));
                if (square * square != cells)
                    throw new InvalidOperationException("Tint texture dimensions could not be resolved.");
                width = height = square;
                if (!_resolutionWarningLogged) {
                    _resolutionWarningLogged = true;
                    Plugin.Log.LogWarning(
                        "Exploration tint is using square-map dimensions because Valheim's fog texture " +
                        "was not available yet.");
                }
            }
            var colors = layers.Select(layer =>
                ParseColor(ClientState.MapColor(
                    layer.Descriptor.AccountUuid, layer.Descriptor.ColorHex), Saturation())).ToArray();
            // Is -1 when no layer belongs to the table preview account, and Paint then skips the
            // table pass.
            int table = layers.FindIndex(x => x.Descriptor.AccountUuid == ClientState.TablePreviewUuid);
            // Opacities become byte alphas, for example 0.08 × 255 = 20.4, which rounds to 20.
            var pixels = Paint(datasets, colors, table,
                (byte)Math.Round(SingleOpacity() * 255),
                (byte)Math.Round(SharedTableOpacity() * 255),
                (byte)Math.Round(OverlapOpacity() * 255));

            // The previous Unity texture must be destroyed explicitly before it is replaced, or
            // its native memory stays allocated.
            DestroyTexture();
            _texture = new Texture2D(width, height, TextureFormat.RGBA32, false, true) {
                name = "PlayerMapLayers_ExplorationTint",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            _texture.SetPixels32(pixels);
            // The texture has no mip chain and stays CPU-readable after upload.
            _texture.Apply(updateMipmaps: false, makeNoLongerReadable: false);
            _signature = signature;
            ApplyTextureToOverlay();
            Plugin.Log.LogInfo(
                $"Prepared exploration tint for {layers.Count} layer(s); the shared table stays behind " +
                "player colors and player overlaps remain neutral.");
        } catch (Exception exception) {
            // Any failure, including dimension mismatches, leaves no tint rather than a stale one.
            Plugin.Log.LogWarning($"Could not prepare the exploration tint: {Unwrap(exception).Message}");
            Clear();
        }
    }

    /// <summary>
    /// Paints the table layer first so player tints overwrite it. owners counts player layers per
    /// cell, stopping at 2. The first player gets its tint at the single alpha, the second turns
    /// the cell neutral grey at the overlap alpha, and later players leave it grey. Example: a cell
    /// explored by the table and players A and B ends up grey; one explored by the table alone
    /// keeps the table colour.
    /// </summary>
    internal static Color32[] Paint(
        IReadOnlyList<BitArray> layers, Color32[] colors, int table, byte single, byte shared, byte overlap) {
        var pixels = new Color32[layers[0].Length];
        var owners = new byte[pixels.Length];
        if (table >= 0) {
            for (int i = 0; i < pixels.Length; i++)
                if (layers[table][i]) pixels[i] = WithAlpha(colors[table], shared);
        }
        for (int layer = 0; layer < layers.Count; layer++) {
            if (layer == table) continue;
            var owned = layers[layer];
            var tint = WithAlpha(colors[layer], single);
            for (int i = 0; i < pixels.Length; i++) {
                // Checking for 2 here keeps the byte from counting further.
                if (!owned[i] || owners[i] == 2) continue;
                pixels[i] = owners[i]++ == 0 ? tint : new Color32(220, 225, 230, overlap);
            }
        }
        return pixels;
    }

    static Color32 WithAlpha(Color32 color, byte alpha) {
        color.a = alpha;
        return color;
    }

    internal static void Tick() {
        // Does nothing until a texture exists and the large map is open; the overlay object is
        // created only once.
        if (!_texture || !MapBridge.IsLargeMapOpen()) return;
        var map = Minimap.instance.m_mapImageLarge;
        if (!map) return;
        if (!_overlayImage) {
            _overlayObject = new GameObject(
                "PlayerMapLayers_ExplorationTint", typeof(RectTransform), typeof(CanvasRenderer), typeof(RawImage));
            _overlayImage = _overlayObject.GetComponent<RawImage>();
            _overlayImage.rectTransform.SetParent(map.rectTransform, false);
            // As the first child it renders above the map image but beneath the map image's other
            // children.
            _overlayImage.rectTransform.SetAsFirstSibling();
            _overlayImage.rectTransform.anchorMin = Vector2.zero;
            _overlayImage.rectTransform.anchorMax = Vector2.one;
            _overlayImage.rectTransform.offsetMin = _overlayImage.rectTransform.offsetMax = Vector2.zero;
            _overlayImage.raycastTarget = false;
            _overlayImage.maskable = true;
            _overlayImage.texture = _texture;
        }
        // Copied on every tick so the tint follows the map's current pan and zoom.
        _overlayImage.uvRect = map.uvRect;
    }

    internal static void Clear() {
        if (_overlayObject) UnityEngine.Object.Destroy(_overlayObject);
        _overlayObject = null;
        _overlayImage = null;
        DestroyTexture();
        _signature = "";
    }

    static void ApplyTextureToOverlay() {
        Tick();
        // Tick only sets the texture when it creates the image, so an existing overlay still
        // points at the destroyed texture and must be reassigned here.
        if (_overlayImage) _overlayImage.texture = _texture;
    }

    static void DestroyTexture() {
        if (_texture) UnityEngine.Object.Destroy(_texture);
        _texture = null;
    }

    static Color32 ParseColor(string html, float saturation) {
        // Unparseable colours fall back to white.
        if (!ColorUtility.TryParseHtmlString(html, out Color color)) color = Color.white;
        // Saturate around Rec.601 luminance, clamping each component to [0, 1].
        float luminance = color.r * 0.299f + color.g * 0.587f + color.b * 0.114f;
        // Example with saturation 1.8 on (0.6, 0.4, 0.4): the luminance is 0.4598, red becomes
        // 0.4598 + 0.1402 × 1.8 ≈ 0.712 and green becomes 0.4598 − 0.0598 × 1.8 ≈ 0.352.
        color.r = Mathf.Clamp01(luminance + (color.r - luminance) * saturation);
        color.g = Mathf.Clamp01(luminance + (color.g - luminance) * saturation);
        color.b = Mathf.Clamp01(luminance + (color.b - luminance) * saturation);
        return color;
    }

    /// <summary>
    /// Each setting falls back to a default when its config entry is null and is clamped to a fixed
    /// range whatever the config holds.
    /// </summary>
    static float SingleOpacity() =>
        Mathf.Clamp(Plugin.SinglePlayerTintOpacity?.Value ?? 0.08f, 0.02f, 0.25f);
    static float SharedTableOpacity() =>
        Mathf.Clamp(Plugin.SharedTableTintOpacity?.Value ?? 0.03f, 0.01f, 0.15f);
    static float OverlapOpacity() =>
        Mathf.Clamp(Plugin.OverlapTintOpacity?.Value ?? 0.015f, 0.0f, 0.12f);
    static float Saturation() =>
        Mathf.Clamp(Plugin.ExplorationTintSaturation?.Value ?? 1.8f, 1f, 2.5f);

    /// <summary>
    /// Reflection wraps errors in TargetInvocationException, so the inner exception gives the
    /// useful message.
    /// </summary>
    static Exception Unwrap(Exception exception) =>
        exception is System.Reflection.TargetInvocationException invocation &&
        exception.InnerException != null
            ? invocation.InnerException
            : exception;
}
