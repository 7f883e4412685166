/*
 * Copies a region of any texture into a new readable RGBA32 texture by blitting it through a
 * temporary render target and reading the pixels back.
 */
using UnityEngine;

namespace PlayerMapLayers
{
    internal static class UiTexture
    {
        internal static Texture2D Read(Texture source, Rect region, int width, int height)
        {
            var target = RenderTexture.GetTemporary(width, height, 0,
                RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            var previous = RenderTexture.active;
            try
            {
                // Scale and offset are the region as fractions of the source: region (64, 0, 32,
                // 32) on a 256×128 texture gives scale (0.125, 0.25) and offset (0.25, 0),
                // stretched to width×height.
                Graphics.Blit(source, target,
                    new Vector2(region.width / source.width, region.height / source.height),
                    new Vector2(region.x / source.width, region.y / source.height));
                RenderTexture.active = target;
                var result = new Texture2D(width, height, TextureFormat.RGBA32, false)
                {
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear,
                    hideFlags = HideFlags.HideAndDontSave
                };
                result.ReadPixels(new Rect(0f, 0f, width, height), 0, 0, false);
                result.Apply(false, false);
                return result;
            }
            finally
            {
                // The previous render target is restored and the temporary one released even when
                // reading throws.
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(target);
            }
        }
    }
}
