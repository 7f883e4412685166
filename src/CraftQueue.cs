using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PlayerMapLayers;

// Crafts a queue of recipes from nearby unlocked containers: the missing
// ingredients are moved from the chosen chests, then the craft runs by itself.
// This is deliberately a macro for the ordinary crafting button rather than a
// separate crafting system: the game still validates recipes, station level,
// crafting position, cooking time, experience, and output slots.
internal static class CraftQueue
{
    private static readonly Action<InventoryGui> Press = AccessTools.MethodDelegate<Action<InventoryGui>>(
        AccessTools.Method(typeof(InventoryGui), "OnCraftPressed"));
    private static readonly AccessTools.FieldRef<InventoryGui, bool> Multi = AccessTools.FieldRefAccess<InventoryGui, bool>("m_multiCrafting");
    private static readonly AccessTools.FieldRef<InventoryGui, bool> Touch = AccessTools.FieldRefAccess<InventoryGui, bool>("m_touchMultiCrafting");
    /// <summary>
    /// Orders still to craft. The head is the order in progress, and its batches left are kept in
    /// _remaining rather than in the queue entry. Busy is true exactly while this is non-empty.
    /// </summary>
    private static readonly Queue<CraftOrder> Pending = new();
    /// <summary>
    /// Chests already asked for ownership during the current batch, so each chest gets one request
    /// per batch. It is cleared after every batch and on Stop.
    /// </summary>
    private static readonly HashSet<Container> Asked = new();
    private static Player _player;
    private static CraftingStation _station;
    private static Recipe _crafting;
    private static bool _starting;
    private static bool _completing;
    private static bool _produced;
    private static long _done;
    private static long _total;
    private static int _remaining;
    private static int _quantity;
    private static int _variant;
    private static float _deadline;
    private static float _checkAfter;

    internal static bool Busy => Pending.Count > 0;
    internal static bool HasProgress { get; private set; }
    internal static string Status { get; private set; } = "";

    internal static void ClearNotice()
    {
        if (!Busy)
        {
            HasProgress = false;
            Status = "";
        }
    }

    /// <summary>
    /// Returns 1 unless a multi-craft input is active. Only then does the game's own multi-craft
    /// amount apply.
    /// </summary>
    internal static int Multiplier(InventoryGui gui)
    {
        // Steam Deck plays over the touch path; holding AltPlace still crafts straight off it.
        if (!ZInput.GetButton("AltPlace") && !ZInput.GetButton("JoyLStick") && !Touch(gui))
            return 1;
        return gui.m_multiCraftAmount;
    }

    internal static bool Start(IReadOnlyList<Recipe> recipes, int quantity = 1, int variant = 0) =>
        Start(recipes.Select(r => new CraftOrder(r, 1)), quantity, variant);
    internal static bool Start(IEnumerable<CraftOrder> orders, int quantity = 1, int variant = 0)
    {
        var gui = InventoryGui.instance;
        var player = Player.m_localPlayer;
        // A running vanilla timer (>= 0) means a craft is already in progress, so a queue never
        // starts on top of it.
        if (!CraftProjects.Active || !player || !gui || !InventoryGui.IsVisible() || Busy || CraftList.Timer(gui) >= 0f)
            return false;
        var plan = new CraftPlan(player, orders, CraftChests.Nearby(player), quantity);
        if (!plan.Ready)
        {
            HasProgress = false;
            Report(plan.Problem);
            return false;
        }
        _player = player;
        _station = player.GetCurrentCraftingStation();
        _quantity = quantity;
        _variant = variant;
        foreach (CraftOrder order in plan.Orders)
            Pending.Enqueue(order);
        _done = 0;
        _total = plan.Orders.Sum(o => o.Batches);
        _remaining = Pending.Peek().Batches;
        HasProgress = true;
        // Chest ownership requests get 8 seconds. This deadline is renewed after every finished
        // batch.
        _deadline = Time.unscaledTime + 8f;
        // Zero lets the first Tick plan immediately instead of waiting for the 0.2 s throttle.
        _checkAfter = 0f;
        Progress();
        CraftList.Refresh(gui, false);
        CraftingWindow.Invalidate();
        return true;
    }

    private static void Progress() =>
        Status = string.Format(L10n.Pick("Crafted {0}/{1}", "Fabrications terminées {0}/{1}"), _done, _total);

    private static void Report(string message)
    {
        Status = message;
        if (message.Length > 0 && Player.m_localPlayer)
            Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, message);
    }

    /// <summary>
    /// Replays the queue with the head order cut down to its unfinished batches. For example, an
    /// order of 5 with 2 done is planned as 3.
    /// </summary>
    private static IEnumerable<CraftOrder> RemainingOrders()
    {
        bool first = true;
        foreach (var order in Pending)
        {
            yield return first ? new CraftOrder(order.Recipe, _remaining) : order;
            first = false;
        }
    }

    internal static void Stop(string reason)
    {
        if (!Busy) return;
        var gui = InventoryGui.instance;
        // Setting the timer to -1 cancels a vanilla craft that this queue started. It is left
        // untouched when no craft of ours is running.
        if (_crafting && gui)
            CraftList.Timer(gui) = -1f;
        Pending.Clear();
        Asked.Clear();
        CraftChests.FinishRequests();
        _crafting = null;
        _player = null;
        _station = null;
        Progress();
        if (!string.IsNullOrEmpty(reason))
            Status += " · " + reason;
        Report(Status);
        // Rebuild the grid to the list's own filter (so the leftover work and the
        // rejected item reappear) without touching the selection the player had.
        if (gui && Player.m_localPlayer && InventoryGui.IsVisible())
            CraftList.Refresh(gui, false);
        CraftingWindow.Invalidate();
    }

    /// <summary>
    /// Each call advances at most one step: it checks for interruption, waits for a running craft
    /// or for chest ownership, and otherwise moves one batch's materials and presses craft.
    /// </summary>
    internal static void Tick()
    {
        if (!Busy) return;
        var gui = InventoryGui.instance;
        if (!CraftProjects.Active || !_player || _player != Player.m_localPlayer || _player.IsDead() ||
            !gui || !InventoryGui.IsVisible() || _player.GetCurrentCraftingStation() != _station || !gui.InCraftTab())
        {
            Stop(L10n.Pick("Crafting interrupted", "Fabrication interrompue"));
            return;
        }
        if (_crafting)
        {
            // The vanilla craft timer is the source of truth: a repeated press,
            // station changes, and punctual inventory cheats all resolve in DoCrafting.
            if (CraftList.Timer(gui) < 0f)
                Stop(L10n.Pick("Crafting interrupted", "Fabrication interrompue"));
            return;
        }
        // Steam Deck's left stick starts a multi-craft that uses only the stock
        // material check (it ignores chest contents). Calculate the first window
        // only after that mode has stopped; afterwards we only verify that the
        // first moved batch is present, preserving Ctrl+Place's own timer.
        if (_quantity == 1 && Multiplier(gui) > 1)
            return;
        if (Time.unscaledTime < _checkAfter) return;
        // The plan is rebuilt at most five times per second, because it scans every nearby chest.
        _checkAfter = Time.unscaledTime + 0.2f;
        var plan = new CraftPlan(_player, RemainingOrders(), CraftChests.Nearby(_player), _quantity);
        if (!plan.Ready)
        {
            Stop(plan.Problem);
            return;
        }
        var row = plan.Next;
        var chests = row.Moves.Select(m => m.Chest).Distinct().ToArray();
        foreach (var chest in chests)
        {
            if (chest.IsOwner()) continue;
            if (Asked.Add(chest))
                CraftChests.RequestAccess(chest, _player);
            // Without ownership the move cannot happen yet, so this call ends and a later one
            // retries. Only an explicit refusal or the 8 s deadline ends the queue.
            if (!chest.IsOwner())
            {
                if (CraftChests.Refused(chest) || Time.unscaledTime > _deadline)
                    Stop(L10n.Pick("Chest unavailable", "Coffre indisponible"));
                return;
            }
        }
        // Selecting first means nothing is moved out of a chest for a recipe the station will not
        // accept.
        if (!CraftList.Select(gui, row.Recipe))
        {
            Stop(L10n.Pick("Recipe unavailable here", "Recette indisponible ici"));
            return;
        }
        foreach (var move in row.Moves)
        {
            var chest = move.Chest;
            var inventory = chest.GetInventory();
            // The plan may be up to 0.2 s old. Each move is checked again against the chest's
            // current owner, item and stack before it goes into the planned player slot.
            if (!CraftChests.Eligible(chest, _player) || !chest.IsOwner() ||
                !inventory.ContainsItem(move.Item) || move.Item.m_stack < move.Amount ||
                !_player.GetInventory().MoveItemToThis(inventory, move.Item, move.Amount, move.Into.x, move.Into.y))
            {
                Stop(L10n.Pick("Chest contents changed", "Le contenu du coffre a changé"));
                return;
            }
        }
        // Without this, an ephemeral FIFO chest can be emptied again before the next
        // tick reads it, deceiving both our window calculation and vanilla crafting.
        foreach (var chest in chests)
            CraftChests.Flush(chest);
        // After the moves, the game's own requirement check for the whole quantity has the final
        // say, unless crafting costs are switched off.
        if (!_player.HaveRequirements(row.Recipe, false, 1, _quantity) && !_player.NoCostCheat() &&
            !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost))
        {
            Stop(CraftPlan.Missing);
            return;
        }
        CraftList.Variant(gui) = _variant;
        _crafting = row.Recipe;
        // Lets BeforePress pass this synthetic press through to vanilla instead of intercepting it
        // as a player press.
        _starting = true;
        try
        {
            // The vanilla timer distinguishes single from multi start sounds; an intentional
            // Ctrl+Place queue carries its own amount while its timer already exists.
            Touch(gui) = _quantity > 1;
            Press(gui);
            Multi(gui) = _quantity > 1;
        }
        finally { _starting = false; }
        // If the press did not start a timer, vanilla refused the craft. This is reported as a
        // lack of space.
        if (CraftList.Timer(gui) < 0f)
            Stop(CraftPlan.Space);
    }

    /// <summary>
    /// Returning true runs the vanilla press, and false swallows it. A press is only turned into a
    /// queue when the selected recipe lacks materials in the player's own inventory.
    /// </summary>
    internal static bool BeforePress(InventoryGui gui)
    {
        if (_starting) return true;
        // While a queue runs, presses by the player are swallowed so they cannot restart or alter
        // the current craft.
        if (Busy || CraftingWindow.InBook(gui)) return false;
        if (!CraftProjects.Active || !CraftProjects.Chests.Value || !gui.InCraftTab() || !Player.m_localPlayer ||
            RunicStorage.AtStation(Player.m_localPlayer) || CraftList.Timer(gui) >= 0f)
            return true;
        var recipe = CraftList.Selected(gui);
        int multi = Multiplier(gui);
        var player = Player.m_localPlayer;
        if (!recipe || player.NoCostCheat() || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost) ||
            player.HaveRequirements(recipe, false, 1, multi))
            return true;
        // The press is consumed even when Start fails, because Start has already reported the
        // problem.
        Start(new[] { recipe }, multi, CraftList.Variant(gui));
        return false;
    }

    /// <summary>
    /// Runs right before vanilla consumes ingredients. Returning false skips that completion, and
    /// every condition the batch was started under is checked again here.
    /// </summary>
    internal static bool BeforeFinish(Recipe recipe)
    {
        if (!Busy) return true;
        if (!_crafting || _crafting != recipe || !_player || _player != Player.m_localPlayer ||
            _player.GetCurrentCraftingStation() != _station || !_player.RequiredCraftingStation(recipe, 1, true) ||
            (recipe.GetRequiredStation(1) && (!_station || !_station.CheckUsable(_player, false))) ||
            (recipe.m_requireOnlyOneIngredient && _player.GetFirstRequiredItem(_player.GetInventory(), recipe, 1, out _, out _, _quantity) == null))
        {
            Stop(L10n.Pick("Crafting interrupted", "Fabrication interrompue"));
            return false;
        }
        // Runic storage has already moved/transformed ingredients, so its original
        // chest-only plan no longer describes the vanilla station check. Validate
        // the game's ordinary pooled cost immediately before vanilla consumption.
        if (RunicStorage.AtStation(_player) && !CraftProjects.Chests.Value &&
            !new CraftPlan(_player, new[] { recipe }, Array.Empty<Container>(), _quantity).Ready)
        {
            Stop(CraftPlan.Missing);
            return false;
        }
        if (!_player.NoCostCheat() && !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost) &&
            !_player.HaveRequirements(recipe, false, 1, _quantity))
        {
            Stop(CraftPlan.Missing);
            return false;
        }
        // Produced may only count items added between here and AfterFinish.
        _produced = false;
        _completing = true;
        return true;
    }

    /// <summary>
    /// Marks success only for the recipe's own prefab landing in the player's inventory. A failed
    /// add (null item) does not count.
    /// </summary>
    internal static void Produced(Inventory inventory, string prefab, ItemDrop.ItemData item)
    {
        if (_completing && item != null && _player && _player.GetInventory() == inventory &&
            _crafting.m_item.name == prefab)
            _produced = true;
    }

    internal static void AfterFinish()
    {
        // Harmony runs this postfix even when BeforeFinish skipped the original, so this guard
        // keeps a skipped or unrelated finish from counting.
        if (!_completing) return;
        _completing = false;
        if (!_produced)
        {
            Stop(L10n.Pick("Crafting interrupted", "Fabrication interrompue"));
            return;
        }
        _done++;
        _crafting = null;
        if (--_remaining == 0)
        {
            // Stop is called before Dequeue because Stop does nothing once the queue is empty. The
            // empty reason leaves a final "Crafted N/N".
            if (Pending.Count == 1)
            {
                Stop("");
                return;
            }
            Pending.Dequeue();
            _remaining = Pending.Peek().Batches;
        }
        // A new batch may need different chests, so ownership is requested again with a fresh
        // deadline.
        Asked.Clear();
        CraftChests.FinishRequests();
        _deadline = Time.unscaledTime + 8f;
        Progress();
        CraftingWindow.Invalidate();
    }
}

[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateRecipeList))]
internal static class CraftListPatch
{
    /// <summary>
    /// Filtering runs before vanilla builds the list, and sorting runs after the rows exist.
    /// </summary>
    private static void Prefix(InventoryGui __instance, ref List<Recipe> recipes) => CraftList.Filter(__instance, ref recipes);
    private static void Postfix(InventoryGui __instance) => CraftList.Sort(__instance);
}

// Buttons matter as much as list handling: Valheim also wires the craft button to a
// hold-repeat, and its multi-craft variant uses only local materials.
[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnCraftPressed))]
internal static class CraftButtonPatch
{
    private static bool Prefix(InventoryGui __instance) => CraftQueue.BeforePress(__instance);
}

[HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
internal static class CraftResultPatch
{
    private static bool Prefix(Recipe ___m_craftRecipe) => CraftQueue.BeforeFinish(___m_craftRecipe);
    private static void Postfix() => CraftQueue.AfterFinish();
}

// A pooled transform consumes the source and creates its output in a
// bridge container. Observe only the produced stack of the craft we started;
// this does not change craft timing, requirements, consumption, or inventory.
[HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), typeof(string), typeof(int), typeof(int), typeof(int),
    typeof(long), typeof(string), typeof(Vector2i), typeof(bool), typeof(bool), typeof(bool))]
internal static class CraftOutputPatch
{
    private static void Postfix(Inventory __instance, string name, ItemDrop.ItemData __result) =>
        CraftQueue.Produced(__instance, name, __result);
}
