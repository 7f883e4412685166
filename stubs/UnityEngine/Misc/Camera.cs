// Stand-in for Unity's Camera: a plain perspective projection from its transform onto the 1920x1080 screen.
using System.Linq;

namespace UnityEngine {
    public sealed class Camera : Behaviour {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float aspect => (float)Screen.width / Screen.height;

        static Camera s_Main;

        /// <summary>The first enabled camera tagged "MainCamera", as Unity finds it; kept until it is destroyed, disabled, inactive or retagged.</summary>
        public static Camera main {
            get {
                if (s_Main == null || !IsMain(s_Main))
                    s_Main = FindObjectsByType<Camera>(FindObjectsSortMode.None).FirstOrDefault(IsMain);
                return s_Main;
            }
        }

        static bool IsMain(Camera c) => c.isActiveAndEnabled && c.CompareTag("MainCamera");

        /// <summary>x and y from 0 to 1 across the view (origin bottom-left), z the depth in front of the camera (negative behind).</summary>
        public Vector3 WorldToViewportPoint(Vector3 position) {
            var local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            var tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            return new Vector3(0.5f + 0.5f * local.x / (local.z * tan * aspect), 0.5f + 0.5f * local.y / (local.z * tan), local.z);
        }

        /// <summary>Screen pixels, origin bottom-left; z the depth as in WorldToViewportPoint.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position) {
            var viewport = WorldToViewportPoint(position);
            return new Vector3(viewport.x * Screen.width, viewport.y * Screen.height, viewport.z);
        }

        /// <summary>The ray from the near plane through a viewport point.</summary>
        public Ray ViewportPointToRay(Vector3 position) {
            var tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            var direction = transform.rotation * new Vector3((position.x * 2f - 1f) * tan * aspect, (position.y * 2f - 1f) * tan, 1f);
            return new Ray(transform.position + direction * nearClipPlane, direction);
        }
    }
}
