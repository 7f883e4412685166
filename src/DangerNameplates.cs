using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PlayerMapLayers;

// Mutates Valheim's own name graphic instead of adding a second nameplate: the
// target retains its native position, camera tilt/scale, outline, and fading.
internal sealed class DangerNameplates
{
    private static readonly FieldInfo Huds = AccessTools.Field(typeof(EnemyHud), "m_huds");
    private static readonly FieldInfo Name = AccessTools.Inner(typeof(EnemyHud), "HudData")?.GetField("m_name");
    private HashSet<Graphic> _hidden = new(), _needed = new();

    internal void Update(DangerAlert own, Character target, Dictionary<long, DangerAlert> nearby, bool drawing)
    {
        // Links are reset every frame. An alert whose widget is not found again this frame
        // therefore keeps no stale name rectangle.
        if (own != null) own.NativeName = null;
        foreach (var alert in nearby.Values) alert.NativeName = null;
        if (drawing && EnemyHud.instance && (target || nearby.Count > 0) && Huds?.GetValue(EnemyHud.instance) is IDictionary huds)
        {
            if (target && !target.IsBoss() && own is { Phase: DangerPhase.Tracking })
                Use(own, huds[target]);
            // The HUD is keyed by the root Character, while DangerAlert stores
            // the matching child collider. Match the display name and a small
            // bounds tolerance; exact-point comparison is too fragile for larger
            // bodies such as the Jotun.
            foreach (var alert in nearby.Values)
            {
                if (alert.Phase != DangerPhase.Tracking) continue;
                object data = null;
                foreach (DictionaryEntry hud in huds)
                {
                    var character = (Character)hud.Key;
                    // A squared distance of 0.09 allows the alert point to lie up to 0.3 units
                    // outside the collider bounds.
                    if (character && !character.IsPlayer() && !character.IsBoss() && !character.IsDead() &&
                        character.GetCollider().bounds.SqrDistance(alert.Point) <= .09f &&
                        (character.m_name == alert.Name || character.GetHoverName() == alert.Name))
                    {
                        // If two characters match, neither widget is used, so the wrong enemy's
                        // name is never hidden.
                        if (data != null) { data = null; break; }
                        data = hud.Value;
                    }
                }
                Use(alert, data);
            }
        }
        // Only restore widgets that are no longer also the current tracking widget.
        foreach (var graphic in _hidden) if (graphic && !_needed.Contains(graphic)) graphic.enabled = true;
        (_hidden, _needed) = (_needed, _hidden);
        _needed.Clear();
    }

    private void Use(DangerAlert alert, object data)
    {
        if (data == null) return;
        var graphic = Name?.GetValue(data) as Graphic;
        // A graphic that was already disabled by something else is never claimed. Otherwise this
        // code would later re-enable a label it never hid.
        if (graphic == null || !graphic || !graphic.gameObject.activeInHierarchy ||
            (!graphic.enabled && !_hidden.Contains(graphic) && !_needed.Contains(graphic)))
            return;
        _needed.Add(graphic);
        alert.NativeName = graphic.rectTransform;
        if (graphic.enabled) graphic.enabled = false;
    }

    /// <summary>
    /// Re-enables every label hidden here and forgets both sets.
    /// </summary>
    internal void Clear()
    {
        foreach (var graphic in _hidden) if (graphic) graphic.enabled = true;
        _hidden.Clear();
        _needed.Clear();
    }
}
