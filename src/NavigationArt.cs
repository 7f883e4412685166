/*
 * Loads map artwork PNGs embedded in the assembly into cached textures and sprites, keyed by name,
 * or builds the horizon band in code. Icon builds on Texture, so both caches fill lazily and share
 * one texture per name. Dispose destroys everything and empties both caches, so later calls
 * rebuild the artwork.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace PlayerMapLayers {
    internal static class NavigationArt {
        private static readonly Dictionary<string, Texture2D> Textures = new();
        private static readonly Dictionary<string, Sprite> Sprites = new();
        internal static Texture2D Texture(string name) {
            if (Textures.TryGetValue(name, out Texture2D texture)) return texture;
            // The horizon band is generated procedurally instead of being read from an embedded
            // resource.
            if (name == "band_horizon") {
                texture = HorizonBand(); Textures.Add(name, texture); return texture;
            }
            using Stream source = typeof(NavigationArt).Assembly
                .GetManifestResourceStream("PlayerMapLayers." + name + ".png")
                ?? throw new InvalidDataException("Missing map artwork " + name);
            using MemoryStream bytes = new();
            source.CopyTo(bytes);
            byte[] png = bytes.ToArray();
            // Instrument artwork, the clock hand and midgard_ images get a mip chain, trilinear
            // filtering and a negative mip bias. Every other image is bilinear and has no mipmaps.
            bool shared = name == "clock_hand" || name.StartsWith("midgard_", StringComparison.Ordinal)
                || Array.Exists(InstrumentStyle.All, style => style.Dial == name || style.Band == name
                    || style.AltimeterBand == name || style.HorizonBand == name);
            // Width and height come from the PNG IHDR chunk, stored big-endian at byte offsets 16
            // and 20.
            int width = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16, 4));
            int height = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20, 4));
            texture = new Texture2D(width, height, TextureFormat.RGBA32, shared) { name = "PML_" + name };
            texture.wrapMode = TextureWrapMode.Clamp;
            // Non-shared textures drop their CPU copy during decode. Shared ones stay readable
            // until Apply below regenerates the mipmaps and then releases that copy.
            if (!texture.LoadImage(png, !shared)) {
                // A failed decode destroys the half-built texture before throwing, so it does not
                // stay alive.
                UnityEngine.Object.Destroy(texture);
                throw new InvalidDataException(name);
            }
            texture.filterMode = shared ? FilterMode.Trilinear : FilterMode.Bilinear;
            if (shared) {
                texture.mipMapBias = -0.35f;
                texture.Apply(true, true);
            }
            Textures.Add(name, texture);
            return texture;
        }
        private static Texture2D HorizonBand() {
            // Each pixel is gray with an alpha value. Alpha fades to zero toward the left and
            // right ends over 92 pixels. center is the distance inside a slanted boundary and
            // above row 5; the boundary sits 82 pixels from each end at row 0 and 4 pixels at row
            // 127. Pixels near center 1.6 form the bright line.
            Color32[] pixels = new Color32[512 * 128];
            for (int y = 0; y < 128; y++) for (int x = 0; x < 512; x++) {
                float rise = y / 127f;
                float distance = Mathf.Min(x, 511 - x);
                float center = Mathf.Min(y - 5f, distance - (4f + 78f * (1f - rise)));
                float line = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Abs(center - 1.6f) / 4f);
                float lift = Mathf.SmoothStep(0f, 1f, (center + 1f) / 4f) * (1f - rise * rise);
                float edge = Mathf.SmoothStep(0f, 1f, distance / 92f);
                float value = Mathf.Lerp(.075f, .96f, line);
                pixels[y * 512 + x] = new Color(value, value, value, edge * Mathf.Max(.6f * lift, .96f * line));
            }
            Texture2D result = new(512, 128, TextureFormat.RGBA32, true) { name = "PML_band_horizon" };
            result.wrapMode = TextureWrapMode.Clamp;
            result.filterMode = FilterMode.Trilinear;
            result.SetPixels32(pixels);
            result.Apply(true, true);
            return result;
        }
        internal static Sprite Icon(string name) {
            if (Sprites.TryGetValue(name, out Sprite sprite)) return sprite;
            Texture2D texture = Texture(name);
            // The sprite covers the whole texture and has its pivot at the center.
            sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(.5f, .5f));
            sprite.name = texture.name;
            Sprites.Add(name, sprite);
            return sprite;
        }
        internal static void Dispose() {
            // Sprites are destroyed before the textures they reference.
            foreach (Sprite sprite in Sprites.Values) UnityEngine.Object.Destroy(sprite);
            foreach (Texture2D texture in Textures.Values) UnityEngine.Object.Destroy(texture);
            Sprites.Clear();
            Textures.Clear();
        }
    }
}
