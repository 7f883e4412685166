// Stand-in for Unity's Material, Shader and Graphics: named textures kept per material, Blit copying pixels.
using System.Collections.Generic;

namespace UnityEngine {
    public sealed class Shader : Object {
        Shader(string name) { m_name = name; }

        /// <summary>A shader with that name (every shader the game and the plug-in name exists here).</summary>
        public static Shader Find(string name) => string.IsNullOrEmpty(name) ? null : new Shader(name);
    }

    public class Material : Object {
        Dictionary<string, Texture> m_Textures = new Dictionary<string, Texture>();

        public Material(Shader shader) { m_name = shader != null ? shader.name : ""; }

        public void SetTexture(string name, Texture value) => m_Textures[name] = value;
        public Texture GetTexture(string name) => m_Textures.TryGetValue(name, out var t) ? t : null;
        public bool SetPass(int pass) => true;

        internal override Object CopyAsset() {
            var copy = (Material)base.CopyAsset();
            copy.m_Textures = new Dictionary<string, Texture>(m_Textures);
            return copy;
        }
    }

    public static class Graphics {
        /// <summary>Copies the source's uv region (offset, offset + scale) over the whole destination, nearest pixel.</summary>
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset) {
            if (source == null || dest == null) return;
            int w = dest.m_Width, h = dest.m_Height;
            for (var y = 0; y < h; y++)
                for (var x = 0; x < w; x++)
                    dest.m_Pixels[y * w + x] = source.Sample(offset.x + (x + 0.5f) / w * scale.x, offset.y + (y + 0.5f) / h * scale.y);
        }
    }
}
