/*
 * Draws a small framed tab with a chevron that flips with its open state, and hooks Valheim's
 * player and inventory code so a character window can take input first. CharacterShortcut hands
 * every Player.Update to CharacterWindow before the game processes it.
 * CharacterSheetInventoryInput records the inventory root's direct children at Awake; Owns later
 * uses that set to tell whether a transform lies inside one of those panels, and
 * InventoryGui.Update is skipped while CharacterWindow.BlocksInventory is true.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using Splatform;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Path = System.IO.Path;

namespace PlayerMapLayers;

internal sealed class CharacterTabGraphic : HudStyleGraphic
{
    private bool _open;
    private Color _metal;

    internal void Display(bool open, Color metal)
    {
        // Skips the mesh rebuild when nothing changed, since SetVerticesDirty causes
        // OnPopulateMesh to run again.
        if (_open == open && _metal == metal) return;
        _open = open;
        _metal = metal;
        SetVerticesDirty();
    }

    protected override void OnPopulateMesh(VertexHelper v)
    {
        v.Clear();
        Rect r = rectTransform.rect;
        Vector2 c = r.center;
        Color32 fill = new(38, 33, 29, 244);
        Color frame = Color.Lerp(fill, _metal, 0.52f);
        Quad(v, new Vector2(r.xMin, r.yMin), new Vector2(r.xMax, r.yMin), new Vector2(r.xMax, r.yMax), new Vector2(r.xMin, r.yMax), frame, _metal);
        // Inset by one unit on each side, so the outer quad shows as a 1-unit frame.
        Quad(v, r.min + Vector2.one, new Vector2(r.xMax - 1f, r.yMin + 1f), r.max - Vector2.one, new Vector2(r.xMin + 1f, r.yMax - 1f), fill, fill);
        // A closed tab puts the chevron tip at (+3, 0) from the center, pointing right; an open
        // tab mirrors it to point left.
        float dir = _open ? -1 : 1;
        Line(v, c + new Vector2(-3f * dir, 5f), c + new Vector2(3f * dir, 0f), 2.6f, _metal);
        Line(v, c + new Vector2(3f * dir, 0f), c + new Vector2(-3f * dir, -5f), 2.6f, _metal);
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.Update))]
internal static class CharacterShortcut
{
    private static void Prefix(Player __instance) => CharacterWindow.BeforePlayerInput(__instance);
}

[HarmonyPatch(typeof(InventoryGui))]
internal static class CharacterSheetInventoryInput
{
    private static readonly HashSet<Transform> NativePanels = new();

    // Remember Valheim's real inventory panels after Awake.
    [HarmonyPrefix]
    [HarmonyPatch(nameof(InventoryGui.Awake))]
    [HarmonyPriority(Priority.First)]
    private static void RememberPanels(InventoryGui __instance)
    {
        // Cleared first so panels from an earlier InventoryGui do not linger in the set.
        NativePanels.Clear();
        foreach (Transform child in __instance.m_inventoryRoot) NativePanels.Add(child);
    }

    internal static bool Owns(Transform target, Transform inventoryRoot)
    {
        if (target == inventoryRoot) return true;
        // Climbs the parent chain, stopping at the root or when no parent remains, so any
        // descendant of a recorded panel also counts.
        for (Transform current = target; current && current != inventoryRoot; current = current.parent)
            if (NativePanels.Contains(current)) return true;
        return false;
    }

    [HarmonyPrefix]
    [HarmonyPatch(nameof(InventoryGui.Update))]
    private static bool UpdateAllowed() => !CharacterWindow.BlocksInventory;
}
