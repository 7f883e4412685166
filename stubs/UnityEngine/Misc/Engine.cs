// Stand-in for Unity's plain engine parts: Animator parameters, renderers, SystemInfo, QualitySettings and SceneManager.
using System.Collections.Generic;
using StandIn;

namespace UnityEngine {
    /// <summary>Keeps the bool parameters set on it (e.g. the HUD bars' "Visible").</summary>
    public sealed class Animator : Behaviour {
        readonly Parameters _bools = new Parameters();

        public static int StringToHash(string name) {
            unchecked {
                var hash = (int)2166136261;
                foreach (var c in name) hash = (hash ^ c) * 16777619;
                return hash;
            }
        }

        public void SetBool(int id, bool value) => _bools[id] = value;
        public bool GetBool(int id) => _bools.TryGetValue(id, out var value) && value;

        sealed class Parameters : Dictionary<int, bool>, ICopiedOnInstantiate {
            public object CopyForInstantiate() {
                var copy = new Parameters();
                foreach (var pair in this) copy[pair.Key] = pair.Value;
                return copy;
            }
        }
    }

    public class Renderer : Component {
        public bool enabled { get; set; } = true;
    }

    public sealed class SkinnedMeshRenderer : Renderer {
        public Transform[] bones { get; set; } = new Transform[0];
    }

    public static class SystemInfo {
        /// <summary>
        /// A fixed value in this stub, whereas Unity reports the texture size limit of the running
        /// graphics device.
        /// </summary>
        public static int maxTextureSize => 16384;
    }

    public enum ColorSpace { Gamma, Linear }

    public static class QualitySettings {
        /// <summary>
        /// Always Gamma in this stub, whereas Unity returns the color space set in the project's
        /// player settings.
        /// </summary>
        public static ColorSpace activeColorSpace => ColorSpace.Gamma;
    }
}

namespace UnityEngine.SceneManagement {
    public struct Scene {
        public string name { get; internal set; }
    }

    public static class SceneManager {
        /// <summary>The game's one scene, "main".</summary>
        public static Scene GetActiveScene() => new Scene { name = "main" };
    }
}
