/*
 * Finds chests within a configured radius of the player and gets local ownership of them, and
 * adapts to two optional plugins. Chests register on Awake and unregister on destruction. Nearby
 * filters and sorts them. When a chest has an owner other than this client, RequestAccess asks
 * that owner through a ticketed Request/Reply RPC pair to hand over ownership, and Refused reports
 * a declined ticket. RunicStorage reads the Runic Crafting plugin by reflection and turns chest
 * lookups off while the player is at a station under its control. RecycleAppearance recolors the
 * RecyclePlus trash label and forwards clicks to its button.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using TMPro;

namespace PlayerMapLayers;

internal static class CraftChests
{
    /// <summary>
    /// RPC names registered on each bound chest. Both sides must use the same strings, or requests
    /// and replies never meet.
    /// </summary>
    private const string Request = "PML_CraftChestRequest_v1";
    private const string Reply = "PML_CraftChestReply_v1";
    /// <summary>
    /// Chests bound on Awake. Destroyed ones are pruned in Nearby and removed on OnDestroyed.
    /// </summary>
    private static readonly HashSet<Container> Loaded = new();
    private static readonly AccessTools.FieldRef<Container, ZNetView> ViewOf = AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");
    private static readonly Func<Container, long, bool> CanOpen = AccessTools.MethodDelegate<Func<Container, long, bool>>(AccessTools.Method(typeof(Container), "CheckAccess"));
    /// <summary>
    /// Container.Load, called on each chest Nearby returns.
    /// </summary>
    private static readonly Func<Container, bool> Refresh = AccessTools.MethodDelegate<Func<Container, bool>>(AccessTools.Method(typeof(Container), "Load"));
    /// <summary>
    /// Handoff state per chest: a positive ticket while a reply is pending, 0 once granted, -1 once
    /// declined.
    /// </summary>
    private static readonly Dictionary<Container, int> Requests = new();
    private static readonly AccessTools.FieldRef<List<PrivateArea>> Wards = AccessTools.StaticFieldRefAccess<List<PrivateArea>>(AccessTools.Field(typeof(PrivateArea), "m_allAreas"));
    private static readonly Func<PrivateArea, bool> WardEnabled = AccessTools.MethodDelegate<Func<PrivateArea, bool>>(AccessTools.Method(typeof(PrivateArea), "IsEnabled"));
    private static readonly Func<PrivateArea, Vector3, float, bool> Inside = AccessTools.MethodDelegate<Func<PrivateArea, Vector3, float, bool>>(AccessTools.Method(typeof(PrivateArea), "IsInside"));
    private static readonly Func<PrivateArea, long, bool> Permitted = AccessTools.MethodDelegate<Func<PrivateArea, long, bool>>(AccessTools.Method(typeof(PrivateArea), "IsPermitted"));
    /// <summary>
    /// Last ticket issued. RequestAccess keeps it positive so it never collides with the 0 and -1
    /// states.
    /// </summary>
    private static int _ticket;

    internal static void Unregister(Container chest)
    {
        Loaded.Remove(chest);
        Requests.Remove(chest);
    }

    /// <summary>
    /// A chest on a wagon also counts as occupied while the wagon is in use.
    /// </summary>
    private static bool Occupied(Container c) => c.IsInUse() || c.m_wagon && c.m_wagon.InUse();

    /// <summary>
    /// Compares squared distances to avoid a square root. With radius 10 the limit is 100, so a
    /// chest offset by (8, 6) gives 64 + 36 = 100 and still passes. The guard stone check runs for
    /// the local player, and CheckAccess runs with the player's own ID.
    /// </summary>
    internal static bool Eligible(Container c, Player p)
    {
        if (!p || !c || !c.isActiveAndEnabled || !CraftProjects.Chests.Value || RunicStorage.AtStation(p)
            || (c.transform.position - p.transform.position).sqrMagnitude > CraftProjects.Radius.Value * CraftProjects.Radius.Value)
            return false;
        var view = ViewOf(c);
        return view && view.IsValid() && c.GetInventory() != null && !Occupied(c) && !view.GetZDO().GetBool("MUC_Ignore")
            && (!c.m_checkGuardStone || PrivateArea.CheckAccess(c.transform.position, 0f, false, false)) && CanOpen(c, p.GetPlayerID());
    }   

    /// <summary>
    /// Returns an empty list when the feature is off or Runic Crafting is handling the station.
    /// Otherwise it returns the eligible chests nearest first, each reloaded via Refresh.
    /// </summary>
    internal static List<Container> Nearby(Player player)
    {
        var nearby = new List<Container>();
        if (!CraftProjects.Chests.Value || RunicStorage.AtStation(player)) return nearby;
        // Destroyed Unity objects compare as false, so stale entries drop out here before Eligible
        // touches them.
        Loaded.RemoveWhere(c => !c);
        foreach (var c in Loaded) if (Eligible(c, player)) { Refresh(c); nearby.Add(c); }
        nearby.Sort((a, b) => (a.transform.position - player.transform.position).sqrMagnitude
            .CompareTo((b.transform.position - player.transform.position).sqrMagnitude));
        return nearby;
    }

    internal static void Bind(Container c)
    {
        // Skips tombstones, the player's own inventory and chests that are neither public nor
        // built pieces.
        if (c.GetInventory() == null || c.GetComponentInParent<TombStone>() || c.GetComponentInParent<Player>())
            return;
        if (c.m_privacy != Container.PrivacySetting.Public && !c.GetComponent<Piece>()) return;
        // A repeated Awake for the same chest returns here, so the RPC handlers are registered
        // only once.
        if (!Loaded.Add(c))
            return;
        var view = ViewOf(c);
        view.Register<ZDOID, int>(Request, (peer, avatar, ticket) => Answer(c, view, peer, avatar, ticket));
        // A reply only updates the state if its ticket matches the pending one. A late answer to
        // an older request is therefore ignored.
        view.Register<int, bool>(Reply, (_, ticket, ok) =>
        { if (Requests.TryGetValue(c, out var pending) && pending == ticket) Requests[c] = ok ? 0 : -1; });
    }

    /// <summary>
    /// Runs on every peer that receives the request, but only the current owner with a valid view
    /// answers.
    /// </summary>
    private static void Answer(Container c, ZNetView view, long peer, ZDOID avatarId, int ticket)
    {
        if (!view.IsValid() || !view.IsOwner())
            return;
        var avatar = ZDOMan.instance.GetZDO(avatarId);
        // An unknown avatar yields player ID 0, which fails the check below.
        var character = avatar?.GetLong(ZDOVars.s_playerID) ?? 0L;
        var prefab = avatar != null ? ZNetScene.instance.GetPrefab(avatar.GetPrefab()) : null;
        // The avatar must be a Player prefab owned by the requesting peer and within 30 m of the
        // chest (900 squared). Chest, container and ward access are then re-checked for that
        // player ID.
        var granted = Plugin.IsEnabled && character != 0 && avatar.GetOwner() == peer && prefab && prefab.GetComponent<Player>()
            && (avatar.GetPosition() - c.transform.position).sqrMagnitude <= 30f * 30f && !Occupied(c)
            && !view.GetZDO().GetBool("MUC_Ignore") && CanOpen(c, character) && WardAccess(c, character);
        if (granted)
        {
            // The chest's data is sent to the peer before ownership moves, so the new owner starts
            // from the current contents.
            ZDOMan.instance.ForceSendZDO(peer, view.GetZDO().m_uid);
            view.GetZDO().SetOwner(peer);
        }
        Plugin.Debug("Crafting chest " + view.GetZDO().m_uid + " handoff " + (granted ? "granted" : "declined"));
        // The reply is sent even when declined, so the requester's pending state resolves to -1
        // instead of waiting.
        view.InvokeRPC(peer, Reply, ticket, granted);
    }

    /// <summary>
    /// On a client, pushes the chest's network data to the server at once. On the server there is
    /// no one to push to.
    /// </summary>
    internal static void Flush(Container c)
    {
        if (ZNet.instance.IsServer()) return;
        var server = ZNet.instance.GetServerPeer();
        if (server != null) ZDOMan.instance.ForceSendZDO(server.m_uid, ViewOf(c).GetZDO().m_uid);
    }

    /// <summary>
    /// Without guard stone checking the ward test is skipped. Otherwise any enabled ward covering
    /// the chest whose creator is the player, or that permits the player, grants access. A chest
    /// covered only by wards that allow neither is refused, and a chest no ward covers is allowed.
    /// </summary>
    private static bool WardAccess(Container chest, long character)
    {
        if (!chest.m_checkGuardStone) return true;
        var enclosed = false;
        foreach (var ward in Wards())
        {
            if (!ward || !WardEnabled(ward) || !Inside(ward, chest.transform.position, 0f)) continue;
            enclosed = true;
            if (ward.GetComponent<Piece>().GetCreator() == character || Permitted(ward, character)) return true;
        }
        return !enclosed;
    }

    /// <summary>
    /// Does nothing if the chest is ineligible or already owned here.
    /// </summary>
    internal static void RequestAccess(Container c, Player player)
    {
        if (!Eligible(c, player) || c.IsOwner())
            return;
        var view = ViewOf(c);
        // An unowned chest is claimed directly, with no RPC round trip.
        if (!view.HasOwner()) { view.ClaimOwnership(); return; }
        // Wraps from int overflow back to 1.
        if (++_ticket <= 0) _ticket = 1;
        Requests[c] = _ticket;
        Plugin.Debug("Requesting remote crafting chest " + view.GetZDO().m_uid);
        view.InvokeRPC(Request, player.GetZDOID(), _ticket);
    }

    /// <summary>
    /// True only after a declined reply for the current ticket. A pending or granted request reads
    /// as not refused.
    /// </summary>
    internal static bool Refused(Container c) => Requests.TryGetValue(c, out var state) && state < 0;
    /// <summary>
    /// Drops every pending and resolved handoff state at once.
    /// </summary>
    internal static void FinishRequests() => Requests.Clear();
}

[HarmonyPatch(typeof(Container), "Awake")]
internal static class CraftChestSpawn
{
    private static void Postfix(Container __instance) => CraftChests.Bind(__instance);
}

[HarmonyPatch(typeof(Container), "OnDestroyed")]
internal static class CraftChestRemoved
{
    private static void Postfix(Container __instance) => CraftChests.Unregister(__instance);
}

/// <summary>
/// Optional bridge to the Runic Crafting plugin. Every member degrades to a neutral answer when the
/// plugin or its expected methods are absent.
/// </summary>
internal static class RunicStorage
{
    internal const string Guid = "chazman.RunicCrafting";
    internal static bool Installed { get; private set; }
    private static bool _warned;
    private static ConfigEntry<bool> _enabled;
    private static MethodInfo _breakdown;
    private delegate bool StationCheck(CraftingStation station, Player player, out string reason);
    private static StationCheck _canUse;

    internal static void Bind()
    {
        // Installed needs both the plugin entry and a live instance.
        Installed = BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(Guid, out var info) && info.Instance;
        if (!Installed) return;

        // A missing entry leaves _enabled null, and AtStation then treats the plugin as enabled.
        info.Instance.Config.TryGetEntry("General", "Enabled", out _enabled);
        var runtime = info.Instance.GetType().Assembly.GetType("RunicCrafting.Integration.CraftingRuntime");
        var features = info.Instance.GetType().Assembly.GetType("RunicCrafting.Domain.NearbyCraftingFeatureState");
        if (runtime != null && features != null)
        {
            // The three optional int parameters are by-reference, so the signature lookup needs
            // int& types.
            var optional = typeof(int).MakeByRefType();
            _breakdown = runtime.GetMethod("TryGetAvailabilityBreakdown",
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null,
                new[] { typeof(Player), typeof(Recipe), typeof(Piece.Requirement), typeof(int), typeof(int),
                    optional, optional, optional, features.MakeByRefType() }, null);

            var station = AccessTools.Method(runtime, "CanUseStation", new[] { typeof(CraftingStation), typeof(Player), typeof(string).MakeByRefType() });
            if (station is { ReturnType: var access } && access == typeof(bool))
                _canUse = (StationCheck)Delegate.CreateDelegate(typeof(StationCheck), station);
        }

        // Also covers a method that was not found, since null differs from bool. The warning is
        // then logged once.
        if (_breakdown?.ReturnType != typeof(bool))
        {
            _breakdown = null;
            WarnPreview("unrecognized preview API");
        }
    }

    /// <summary>
    /// True while Runic Crafting is installed, enabled and the player is at a crafting station.
    /// Eligible and Nearby then yield no chests.
    /// </summary>
    internal static bool AtStation(Player player) =>
        Installed && (_enabled?.Value ?? true) && player && player.GetCurrentCraftingStation();

    /// <summary>
    /// With no station check found, stations are always allowed.
    /// </summary>
    internal static bool AllowsStation(Player player) =>
        _canUse == null || _canUse(player.GetCurrentCraftingStation(), player, out _);

    /// <summary>
    /// Reflection writes by-reference results back into the args array. Index 6 is the second of
    /// the three ints, read after a true return and clamped at 0.
    /// </summary>
    internal static int NearbyCount(Player player, Recipe recipe, Piece.Requirement cost)
    {
        if (_breakdown == null) return 0;
        var args = new object[] { player, recipe, cost, 1, 1, 0, 0, 0, null };
        try
        {
            return (bool)_breakdown.Invoke(null, args) ? Math.Max(0, (int)args[6]) : 0;
        }
        catch (TargetInvocationException failure)
        {
            WarnPreview(failure.GetBaseException().Message);
            return 0;
        }
    }

    private static void WarnPreview(string reason)
    {
        if (_warned) return;
        _warned = true;
        Plugin.Log.LogWarning("Runic Crafting material preview unavailable (" + reason + "). Station withdrawals remain with Runic Crafting.");
    }
}

[HarmonyPatch(typeof(InventoryGui), "SetupRequirement")]
[HarmonyAfter("chazman.RunicCrafting")]
internal static class RunicMaterialCaption
{
    /// <summary>
    /// Harmony skips this patch entirely unless Runic Crafting is installed.
    /// </summary>
    private static bool Prepare() => RunicStorage.Installed;

    private static void Postfix(Transform elementRoot, Player player, bool craft)
    {
        if (!craft || !NativeMenuTheme.Active || !RunicStorage.AtStation(player)) return;
        var text = elementRoot.Find("res_amount")?.GetComponent<TMP_Text>();
        var palette = WindowAppearance.Palette;
        // Only pure white text is recolored, so colors set by the game or by Runic Crafting for
        // other states stay as they are.
        if (palette > 0 && text && text.color == Color.white)
            text.color = WindowAppearance.Ink(palette);
    }
}

/// <summary>
/// Soft integration with RecyclePlus. Bind reads its sprites, button type and color setting, then
/// Apply lazily finds the trash label each frame and tints it.
/// </summary>
internal static class RecycleAppearance
{
    internal const string Guid = "TastyChickenLegs.RecyclePlus";
    private static Sprite _can, _frame;
    private static Type _buttonType;
    private static ConfigEntry<Color> _color;
    private static TMP_Text _label;
    private static RecycleBinClick _hit;
    private static Color _original;
    private static float _retry;
    private static bool _painted;

    internal static void Bind()
    {
        if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(Guid, out var info) || !info.Instance) return;
        var exact = info.Instance.GetType();
        _can = exact.GetField("trashSprite")?.GetValue(null) as Sprite;
        _frame = exact.GetField("bgSprite")?.GetValue(null) as Sprite;
        _buttonType = exact.GetNestedType("TrashButton");
        info.Instance.Config.TryGetEntry("General", "TrashColor", out _color);
    }

    /// <summary>
    /// Maps the plugin's sprites to display names and returns null for any other sprite.
    /// </summary>
    internal static string Artwork(Sprite sprite) =>
        sprite == _can ? "RecyclePlus bin" : sprite == _frame ? "RecyclePlus frame" : null;

    internal static void Apply(int palette)
    {
        if (_buttonType == null) return;
        // Keeps the click forwarder active only while this plugin is enabled.
        if (_hit && _hit.enabled != Plugin.IsEnabled) _hit.enabled = Plugin.IsEnabled;

        if (!_label)
        {
            var gui = InventoryGui.instance;
            if (!Plugin.IsEnabled || !gui || !gui.m_player || !InventoryGui.IsVisible()
                || Time.unscaledTime < _retry) return;
            var trash = gui.m_player.transform.Find("Trash");
            if (!trash || !trash.GetComponent(_buttonType))
            {
                // A missing or unrecognized bin is retried at most every quarter second.
                _retry = Time.unscaledTime + 0.25f;
                return;
            }
            _label = trash.Find("ac_text")?.GetComponent<TMP_Text>();
            if (!_label) return;
            // Remembered so palette 0 can restore the label when no color is configured.
            _original = _label.color;
            var button = trash.Find("ButtonCanvas")?.GetComponent<Button>();
            if (button)
            {
                // Reuses an existing forwarder instead of stacking a second one on the bin.
                _hit = trash.GetComponent<RecycleBinClick>() ?? trash.gameObject.AddComponent<RecycleBinClick>();
                _hit.Button = button;
            }
        }

        // With palette 0, the label is left alone unless this code tinted it earlier.
        if (palette == 0 && !_painted) return;
        var chosen = _color?.Value ?? _original;
        var target = palette == 0 ? chosen : (Color)WindowAppearance.Ink(palette);
        // The alpha always comes from the configured or original color, even under a palette.
        target.a = chosen.a;
        if (_label.color != target) _label.color = target;
        // Records whether a tint is now applied, so the next palette 0 restores the label exactly
        // once.
        _painted = palette != 0;
    }

    /// <summary>
    /// Restores the label color and removes the forwarder.
    /// </summary>
    internal static void Stop()
    {
        Apply(0);
        if (_hit)
        {
            _hit.enabled = false;
            Object.Destroy(_hit);
        }
        // Forgetting the label makes the next Apply find the bin again and add a new forwarder.
        _label = null;
    }
}

/// <summary>
/// Forwards left clicks that land on the bin to its button, and only while the button is active and
/// interactable.
/// </summary>
internal sealed class RecycleBinClick : MonoBehaviour, UnityEngine.EventSystems.IPointerClickHandler
{
    internal Button Button;

    public void OnPointerClick(UnityEngine.EventSystems.PointerEventData e)
    {
        if (e.button == UnityEngine.EventSystems.PointerEventData.InputButton.Left && Button
            && Button.isActiveAndEnabled && Button.IsInteractable())
            Button.OnPointerClick(e);
    }
}
