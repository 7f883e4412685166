/*
 * Angle, time and layout helpers for the compass and HUD placement. CompassSpan and ExpansionFor
 * are inverses of each other.
 */
using System;
using UnityEngine;

namespace PlayerMapLayers {
    internal static class NavigationMath {
        internal const float CompassMargin = 8f;

        internal static float Wrap(float degrees) {
            // Maps any angle into [0, 360), so -30 becomes 330.
            return degrees - 360f * (float)Math.Floor(degrees / 360f);
        }

        internal static float SignedAngle(float from, float to) {
            // Gives the shortest turn from from to to, in [-180, 180); 350 to 10 gives 20.
            return Wrap(to - from + 180f) - 180f;
        }

        internal static int Minute(float fraction) {
            // Gives the minute of the day from a day fraction; 1.25 gives 360.
            return (int)Math.Floor((fraction - Math.Floor(fraction)) * 1440.0);
        }

        internal static float Anchored(float position, float extent, float item) {
            return Math.Max(0f, extent - item) * Math.Max(0f, Math.Min(1f, position));
        }

        internal static float Normalized(float pixel, float extent, float item) {
            return extent <= item ? 0f : Math.Max(0f, Math.Min(1f, pixel / (extent - item)));
        }

        internal static float CompassSpan(float hudWidth, float expansion) {
            float available = Math.Max(0f, hudWidth - CompassMargin * 2f);
            float maximumContracted = Math.Min(362f, available);
            // With hudWidth 1000, available is 984: expansion 1 gives 984, 0 gives 362 and -1
            // gives 160.
            if (expansion < 0f) return maximumContracted + (maximumContracted - Math.Min(160f, maximumContracted)) * Math.Max(-1f, expansion);
            return maximumContracted + (available - maximumContracted) * Math.Min(1f, expansion);
        }

        internal static float ExpansionFor(float hudWidth, float span) {
            float contracted = CompassSpan(hudWidth, 0f);
            // The negated test also sends NaN spans to this branch.
            if (!(span < contracted)) return Mathf.InverseLerp(contracted, CompassSpan(hudWidth, 1f), span);
            return -Mathf.InverseLerp(contracted, CompassSpan(hudWidth, -1f), span);
        }
    }
}
