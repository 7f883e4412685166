/*
 * Draws one on-screen marker per call for a danger alert, using immediate-mode GUI, so it must run
 * inside a GUI pass. Draw projects the alert's point to the screen and skips it if the point is
 * behind the camera or off-screen. It then picks a shape: an arrow orbit (Orbit) or a diamond
 * while the alert is tracking, and an amber stick otherwise. Each shape moves the name's anchor
 * upward, and DrawName draws the name there with a halo. GUI.color is left as the last tint drawn,
 * while GUI.matrix is always restored after the arrows.
 */
using UnityEngine;

namespace PlayerMapLayers;

/// <summary>
/// Immediate-mode marker drawn over a danger: an orbit of arrows or a diamond while it is tracked, a short
/// amber stick for other sightings, and its name above.
/// </summary>
internal sealed class DangerTargetGraphic
{
    internal static readonly Color32 Coral = new Color32(255, 133, 111, 255);
    internal static readonly Color32 Red = new Color32(255, 78, 80, 255);
    internal static readonly Color32 Amber = new Color32(255, 183, 97, 255);
    /// <summary>
    /// Ink is the dark outline behind the amber stick and the halo behind every name.
    /// </summary>
    private static readonly Color32 Ink = new Color32(26, 17, 22, 255);
    /// <summary>
    /// Reused for each name rather than allocating new content every frame.
    /// </summary>
    private readonly GUIContent _text = new GUIContent();
    /// <summary>
    /// Built lazily in DrawName because GUI.skin can only be read during a GUI call.
    /// </summary>
    private GUIStyle _type;

    internal void Draw(Camera camera, DangerAlert alert, DangerTargetStyle style, float now)
    {
        Vector3 point = alert.DrawPoint(now);
        Vector3 screen = camera.WorldToScreenPoint(point);
        // A z value of zero or less means the point lies behind the camera.
        if (screen.z <= 0f || screen.x < 0f || screen.x > Screen.width ||
            screen.y < 0f || screen.y > Screen.height) return;
        // Example: a 1080-pixel-high screen gives 1080/900 = 1.2; a 720-pixel screen gives 0.8,
        // which is raised to .85.
        float scale = Mathf.Clamp(Screen.height / 900f, .85f, 1.65f);
        // Screen y runs upward but GUI y runs downward, so the value is flipped.
        Vector2 feet = new Vector2(screen.x, Screen.height - screen.y);
        Vector2 name = feet;
        Color tint;
        if (alert.Phase == DangerPhase.Tracking)
        {
            Vector2 body = DangerSample.ValidBody(alert.Body);
            // Projects a point one world unit to the camera's right, giving pixels per world unit
            // at the danger's depth.
            float pixelsPerUnit = Mathf.Abs(camera.WorldToScreenPoint(point + camera.transform.right).x - screen.x);
            float headY = Screen.height - camera.WorldToScreenPoint(point + Vector3.up * body.y).y;
            float bodyTop = body.x * pixelsPerUnit * Mathf.Abs(camera.transform.forward.y);
            // Example: feet at y 500 and head at y 440 give 60; if bodyTop is 20, the 60 wins. The
            // result never falls below 8*scale.
            float top = Mathf.Max(Mathf.Max(feet.y - headY, bodyTop), 8f * scale);
            if (style == DangerTargetStyle.Diamond)
            {
                tint = Red;
                const float simpleSide = 15f;
                float side = simpleSide * scale;
                // The diamond sits a 3*scale gap above the body's top, with its centre half a side
                // higher still.
                Vector2 simpleCenter = new Vector2(feet.x, feet.y - top - 3f * scale - side * .5f);
                GUI.color = tint;
                GUI.DrawTexture(Centred(simpleCenter, side), NavigationArt.Texture("target_diamond"));
                name.y = simpleCenter.y - side * .5f - 2f * scale;
            }
            else
            {
                tint = Coral;
                // Each radius has a floor of 16*scale or 15*scale and a cap of 42% of the screen.
                float radiusX = Mathf.Clamp(body.x * pixelsPerUnit + 4f * scale, 16f * scale, Screen.width * .42f);
                float radiusY = Mathf.Clamp(top + 4f * scale, 15f * scale, Screen.height * .42f);
                // Example at scale 1: a 50-pixel radius gives 14-pixel arrows, inside the 12 to 21
                // range.
                float size = Mathf.Clamp(Mathf.Max(radiusX, radiusY) * .28f, 12f * scale, 21f * scale);
                // Lifetime minus the remaining time, kept within 0 to Lifetime; it drives the
                // orbit's spin and its opening pulse.
                float age = Mathf.Clamp(DangerAlert.Lifetime - (alert.Expires - now), 0f, DangerAlert.Lifetime);
                Orbit(feet, radiusX, radiusY, size, age, tint);
                // Raises the name above both the body top and the uppermost arrow.
                name.y = feet.y - Mathf.Max(top, radiusY + size * .5f) - 4f * scale;
            }
        }
        else
        {
            tint = Amber;
            // A 4x12 ink bar is drawn first, then a 2x10 amber bar inset by one scale unit, so a
            // dark rim shows around the amber.
            GUI.color = Ink;
            GUI.DrawTexture(new Rect(feet.x - 2f * scale, feet.y - 10f * scale, 4f * scale, 12f * scale),
                Texture2D.whiteTexture);
            GUI.color = tint;
            GUI.DrawTexture(new Rect(feet.x - scale, feet.y - 9f * scale, 2f * scale, 10f * scale),
                Texture2D.whiteTexture);
            name.y -= 12f * scale;
        }

        // Approximate sightings show a generic title, because only the other phases use the
        // creature's localized name.
        string title = alert.Phase == DangerPhase.Approx ? L10n.Pick("Danger", "Danger") : Localization.instance.Localize(alert.Name);
        // Keep the name no lower than just under the creature's own name label.
        if (alert.Phase == DangerPhase.Tracking && alert.NativeName)
        {
            RectTransform nameRect = alert.NativeName;
            Canvas native = nameRect.GetComponentInParent<Canvas>();
            Vector2 measured = RectTransformUtility.WorldToScreenPoint(
                native && native.renderMode != RenderMode.ScreenSpaceOverlay ? native.worldCamera : null,
                nameRect.TransformPoint(nameRect.rect.center));
            // Min takes the higher of the two positions on screen, so the name is never drawn
            // lower than 6*scale under the native label's centre.
            name.y = Mathf.Min(name.y, Screen.height - measured.y + 6f * scale);
        }
        if (alert.Phase == DangerPhase.LastSeen) title += " · " + L10n.Pick("Last seen", "Dernière position");
        DrawName(title, name, tint, scale);
    }

    private static Rect Centred(Vector2 centre, float side)
    { return new Rect(centre.x - side * .5f, centre.y - side * .5f, side, side); }

    private static void Orbit(Vector2 centre, float radiusX, float radiusY, float size, float age, Color tint)
    {
        // At age 0 the arrows sit 18% further out, easing quadratically back to normal by 0.27.
        // Example: age .135 gives 1 + .18*.25 = 1.045.
        float energy = age >= .27f ? 1f : 1f + .18f * Mathf.Pow(1f - Mathf.Clamp01(age / .27f), 2f);
        // Starts at -112 degrees and turns 45 degrees for each unit of age.
        float phase = (-112f + age * 45f) * Mathf.Deg2Rad;
        Texture2D arrow = NavigationArt.Texture("target_triangle");
        Matrix4x4 previous = GUI.matrix;
        GUI.color = tint;
        try
        {
            // Four arrows spaced a quarter turn apart.
            for (int i = 0; i < 4; i++, phase += Mathf.PI * .5f)
            {
                Vector2 offset = new Vector2(Mathf.Cos(phase) * radiusX * energy, Mathf.Sin(phase) * radiusY * energy);
                Vector2 hub = centre + offset;
                Vector2 inward = new Vector2(-offset.x, -offset.y);
                // Rotates about the arrow's own hub by the angle toward the centre less 90
                // degrees, so each arrow lines up with its path to the centre.
                GUIUtility.RotateAroundPivot(Mathf.Atan2(inward.y, inward.x) * Mathf.Rad2Deg - 90f, hub);
                GUI.DrawTexture(Centred(hub, size), arrow);
                // RotateAroundPivot compounds into GUI.matrix, so the matrix is reset after every
                // arrow; the finally block also restores it if drawing throws.
                GUI.matrix = previous;
            }
        }
        finally { GUI.matrix = previous; }
    }

    private void DrawName(string title, Vector2 bottom, Color tint, float scale)
    {
        // An ink halo keeps the name readable without a backing plate.
        if (_type == null)
        {
            _type = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, padding = new RectOffset(),
                clipping = TextClipping.Clip, richText = false, wordWrap = false
            };
            _type.normal.textColor = Color.white;
        }

        _type.font = L10n.TextFont;
        _text.text = title;
        _type.fontSize = Mathf.RoundToInt(14f * scale);
        // Adds 4 by 2 pixels of slack around the measured text.
        Vector2 size = _type.CalcSize(_text) + new Vector2(4f, 2f);
        float width = Mathf.Min(Screen.width - 6, size.x);
        // bottom is the text's lower edge; the rect is kept 3 pixels inside the screen, and its
        // width is capped at the screen width minus 6.
        Rect rect = new Rect(Mathf.Clamp(bottom.x - width * .5f, 3f, Screen.width - width - 3f),
            Mathf.Clamp(bottom.y - size.y, 3f, Screen.height - size.y - 3f), width, size.y);
        // Example: scale 1 gives round(1.25) = 1 pixel; scale 1.6 gives 2.
        float offset = Mathf.Max(1f, Mathf.Round(1.25f * scale));
        bool linear = QualitySettings.activeColorSpace == ColorSpace.Linear;
        // Halo and text go through the same gamma conversion under linear colour space.
        GUI.color = linear ? ((Color)Ink).gamma : (Color)Ink;
        // Eight copies offset to every neighbouring position except the centre form the halo, and
        // the tinted text is drawn over them.
        for (int x = -1; x <= 1; x++)
            for (int y = -1; y <= 1; y++)
                if (x != 0 || y != 0)
                    GUI.Label(new Rect(rect.x + x * offset, rect.y + y * offset, width, rect.height), _text, _type);
        GUI.color = linear ? tint.gamma : tint;
        GUI.Label(rect, _text, _type);
    }
}
