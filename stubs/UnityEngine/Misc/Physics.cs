// Stand-in for Unity's physics queries: rays and lines cast against the bounds of the colliders in the scene, by layer.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine {
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct Ray {
        public Ray(Vector3 origin, Vector3 direction) {
            this.origin = origin;
            this.direction = direction.normalized;
        }

        public Vector3 origin { get; }
        public Vector3 direction { get; }
        public Vector3 GetPoint(float distance) => origin + direction * distance;
    }

    public struct RaycastHit {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
        public Collider collider { get; internal set; }
    }

    public struct LayerMask {
        /// <summary>
        /// A fixed table stands in for the project's layer settings, which Unity reads. A name that
        /// is not in this table gives -1, as it does in Unity.
        /// </summary>
        static readonly string[] Names = {
            "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null,
            "character", "character_net", "character_noenv", "hitbox", "piece", "piece_nonsolid", "static_solid", "Default_small",
            "terrain", "vehicle", "viewblock"
        };

        public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName);

        public static int GetMask(params string[] layerNames) =>
            layerNames.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (mask, l) => mask | 1 << l);
    }

    public static class Physics {
        /// <summary>Every collider of the mask the ray enters within the distance; one that holds the origin is not hit.</summary>
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Hits(ray, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            start != end && Hits(new Ray(start, end - start), Vector3.Distance(start, end), layerMask, queryTriggerInteraction).Any();

        static IEnumerable<RaycastHit> Hits(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction triggers) {
            foreach (var collider in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None)) {
                // UseGlobal is treated here like Collide, so triggers are hit. Unity instead
                // follows Physics.queriesHitTriggers for UseGlobal.
                if (!collider.enabled || (layerMask & 1 << collider.gameObject.layer) == 0 ||
                    collider.isTrigger && triggers == QueryTriggerInteraction.Ignore) continue;
                // Only the collider's axis-aligned world box is tested. A rotated box or a capsule
                // can therefore be hit where Unity, which tests the exact shape, would report a
                // miss.
                if (Enter(ray, collider.bounds, out var distance, out var normal) && distance <= maxDistance)
                    yield return new RaycastHit { point = ray.GetPoint(distance), normal = normal, distance = distance, collider = collider };
            }
        }

        /// <summary>Where the ray enters the box, and the normal of the face it crosses.</summary>
        static bool Enter(Ray ray, Bounds box, out float distance, out Vector3 normal) {
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            normal = Vector3.zero;
            for (var axis = 0; axis < 3; axis++) {
                float o = ray.origin[axis], d = ray.direction[axis], lo = box.min[axis], hi = box.max[axis];
                if (Mathf.Abs(d) < 1e-8f) {
                    if (o < lo || o > hi) { distance = 0f; return false; }
                    continue;
                }
                float t1 = (lo - o) / d, t2 = (hi - o) / d;
                var enter = Mathf.Min(t1, t2);
                if (enter > near) {
                    near = enter;
                    normal = Vector3.zero;
                    normal[axis] = -Mathf.Sign(d);
                }
                far = Mathf.Min(far, Mathf.Max(t1, t2));
            }
            distance = near;
            return near >= 0f && near <= far;
        }
    }

    public abstract class Collider : Component {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        /// <summary>The world-space box around the collider.</summary>
        public abstract Bounds bounds { get; }

        /// <summary>The world box around a local box of the collider's transform.</summary>
        private protected Bounds WorldBox(Vector3 center, Vector3 size) {
            var matrix = transform.localToWorldMatrix;
            var box = new Bounds(matrix.MultiplyPoint3x4(center), Vector3.zero);
            for (var i = 0; i < 8; i++)
                box.Encapsulate(matrix.MultiplyPoint3x4(center + Vector3.Scale(size * 0.5f, new Vector3(i & 1, i >> 1 & 1, i >> 2 & 1) * 2f - Vector3.one)));
            return box;
        }
    }

    public sealed class BoxCollider : Collider {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds => WorldBox(center, size);
    }

    /// <summary>Its bounds are the box around the capsule, along the X (0), Y (1) or Z (2) axis.</summary>
    public sealed class CapsuleCollider : Collider {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        public override Bounds bounds {
            get {
                var size = Vector3.one * (2f * radius);
                size[direction] = Mathf.Max(height, 2f * radius);
                return WorldBox(center, size);
            }
        }
    }
}
