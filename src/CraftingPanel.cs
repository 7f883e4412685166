/*
 * Provides crafting UI pieces: a title-bar drag handler for HUD panels, a craft-button caption
 * recolourer, Harmony patches that hand parts of InventoryGui's behaviour to CraftingWindow, and
 * CraftPlan, which simulates crafting a list of orders. CraftPlan's constructor snapshots the
 * player's inventory, and chests unless at a runic station, into simulated stacks, then calls Add
 * for each order. Add runs Simulate once per batch, which consumes simulated stacks and uses Place
 * to plan chest-to-bag moves and fit the output. The simulated stacks are shared across all
 * orders, so earlier orders reduce what later ones can use. NativePanelTitleDrag shares its active
 * drag through a static field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PlayerMapLayers;

/// <summary>
/// Only one drag is tracked at a time, through the static _drag, and TryPreview exposes its
/// position to other code.
/// </summary>
internal sealed class NativePanelTitleDrag : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
{
    internal HudPart Panel;
    private static NativePanelTitleDrag _drag;
    private Vector2 _preview;
    private Rect _start;
    private Vector2 _press;

    /// <summary>
    /// point receives the active drag's preview even when it belongs to another panel, or a zero
    /// vector when nothing is dragged; only the return value says whether it is this id's drag.
    /// </summary>
    internal static bool TryPreview(string id, out Vector2 point)
    {
        point = _drag ? _drag._preview : new Vector2();
        return _drag && _drag.Panel.Id == id;
    }

    public void OnBeginDrag(PointerEventData e)
    {
        // The start rect and press position are kept, so each OnDrag works from the total pointer
        // offset instead of summing per-event deltas.
        _start = Panel.ScreenRect();
        _press = e.pressPosition;
        _preview = HudPlacement.Anchor(_start);
        _drag = this;
    }

    public void OnDrag(PointerEventData e)
    {
        var rect = _start;

        // The vertical delta is negated: moving the pointer from (100, 200) to (130, 180) shifts
        // the rect by (30, 20).
        rect.position += new Vector2((e.position - _press).x, -(e.position - _press).y);
        _preview = HudPlacement.Anchor(rect);
        // When the HudLayout setting is true, the panel is not moved live and the new position is
        // only visible through TryPreview; a null setting counts as not true.
        if (NavigationSettings.HudLayout?.Value != true) Panel.Apply(_preview);
    }

    public void OnEndDrag(PointerEventData e)
    {
        // Skips saving if OnDisable or another drag has already replaced this one.
        if (_drag != this) return;
        HudPlacement.Save(Panel.Id, _preview);
        _drag = null;
    }

    private void OnDisable()
    {
        // Clears the shared drag so a panel disabled mid-drag leaves no stale preview behind.
        if (_drag == this) _drag = null;
    }
}

/// <summary>
/// Recomputes the caption colour every LateUpdate. A menu colour from SetMenuText wins, then a
/// non-zero WindowAppearance palette, then the bound normal or disabled colour.
/// </summary>
internal sealed class CraftButtonCaption : MonoBehaviour
{
    private Button _button;
    private TMPro.TMP_Text _text;
    private Color _normal;
    private Color _disabled;
    /// <summary>
    /// Null until SetMenuText is called; nothing here clears it once set.
    /// </summary>
    private Color? _menuText;

    internal void SetMenuText(Color color)
    {
        _menuText = color;
        // Applies the new colour at once instead of waiting for the next frame.
        LateUpdate();
    }

    internal void Bind(Button button, TMPro.TMP_Text text, Color normal, Color disabled)
    {
        (_button, _text, _normal, _disabled) = (button, text, normal, disabled);
        LateUpdate();
    }

    private void LateUpdate()
    {
        // Does nothing until Bind has supplied a text.
        if (!_text) return;
        bool ready = _button.IsInteractable();
        var native = ready ? _normal : _disabled;
        var palette = WindowAppearance.Palette;
        var color = native;
        if (_menuText is { } menu)
        {
            color = menu;
            // A disabled button scales the menu colour's alpha: a menu alpha of 1 and a disabled
            // alpha of 0.5 give 0.5.
            if (!ready) color.a *= _disabled.a;
        }
        else if (palette > 0)
        {
            // Disabled captions are blended 30% toward gray, and alpha always comes from the
            // native colour.
            color = WindowAppearance.Ink(palette);
            if (!ready) color = Color.Lerp(color, Color.gray, .3f);
            color.a = native.a;
        }
        // Writes only on change, so an unchanged colour causes no text update.
        if (_text.color != color) _text.color = color;
    }
}

[HarmonyLib.HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateRecipe))]
internal static class CraftAffordancePatch
{
    private static void Postfix(InventoryGui __instance) => CraftingWindow.AfterRecipe(__instance);
}

[HarmonyLib.HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.InCraftTab))]
internal static class CraftListModePatch
{
    /// <summary>
    /// Reports the craft tab as current while the book is open, the craft tab is active and no
    /// upgrade is in progress; otherwise the native result stands.
    /// </summary>
    private static void Postfix(InventoryGui __instance, ref bool __result)
    {
        if (CraftingWindow.InBook(__instance) && __instance.m_tabCraft.gameObject.activeSelf
            && !CraftingWindow.Upgrading(__instance)) __result = true;
    }
}

[HarmonyLib.HarmonyPatch]
internal static class CraftNativeTabPatch
{
    /// <summary>
    /// The same Prefix runs before each of these three methods.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods()
    {
        yield return HarmonyLib.AccessTools.Method(typeof(InventoryGui), nameof(InventoryGui.OnTabCraftPressed));
        yield return HarmonyLib.AccessTools.Method(typeof(InventoryGui), nameof(InventoryGui.OnTabUpgradePressed));
        yield return HarmonyLib.AccessTools.Method(typeof(InventoryGui), nameof(InventoryGui.Hide));
    }

    /// <summary>
    /// Closes the book panel before the native tab switch or hide runs whenever the book or a popup
    /// is showing.
    /// </summary>
    private static void Prefix(InventoryGui __instance)
    {
        if (CraftingWindow.InBook(__instance) || CraftingWindow.ShowingPopup)
            CraftingWindow.Open(CraftingWindow.Panel.Closed);
    }
}

[HarmonyLib.HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateRecipeGamepadInput))]
internal static class CraftPageGamepadPatch
{
    /// <summary>
    /// Returning false skips the native gamepad recipe handling while the book is open.
    /// </summary>
    private static bool Prefix(InventoryGui __instance) => !CraftingWindow.InBook(__instance);
}

[HarmonyLib.HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateCraftingPanel))]
internal static class CraftTabRefreshPatch
{
    private static void Postfix(InventoryGui __instance)
    {
        // Forces the craft tab button back to interactable after each native panel refresh under
        // the same conditions as CraftListModePatch.
        if (CraftingWindow.InBook(__instance) && __instance.m_tabCraft.gameObject.activeSelf
            && !CraftingWindow.Upgrading(__instance)) __instance.m_tabCraft.interactable = true;
    }
}

[HarmonyLib.HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Update))]
internal static class CraftTypingPatch
{
    private static bool Prefix()
    {
        // While typing, an Inventory, Use or Escape press skips the whole native Update for that
        // frame, so those keys cannot act on the GUI.
        if (CraftingWindow.Typing && InventoryGui.IsVisible() && Player.m_localPlayer &&
            !Player.m_localPlayer.IsDead() && (ZInput.GetButtonDown("Inventory")
                || ZInput.GetButtonDown("Use") || ZInput.GetKeyDown(KeyCode.Escape)))
            return false;
        // Otherwise Escape with a popup open dismisses only the popup and skips native Update;
        // every other frame runs normally.
        if (!(CraftingWindow.ShowingPopup && ZInput.GetKeyDown(KeyCode.Escape))) return true;
        CraftingWindow.DismissPopup();
        return false;
    }
}

internal readonly struct CraftOrder
{
    internal readonly Recipe Recipe;
    internal readonly int Batches;

    internal CraftOrder(Recipe recipe, int batches = 1) => (Recipe, Batches) = (recipe, batches);
}

/// <summary>
/// Only simulates: Moves describe chest transfers, but nothing here moves real items. Ready needs
/// at least one row and no recorded problem.
/// </summary>
internal sealed class CraftPlan
{
    internal readonly CraftOrder[] Orders;
    /// <summary>
    /// Estimates are summed over every batch in long, so large quantities times batches do not
    /// overflow int.
    /// </summary>
    internal readonly Dictionary<Recipe, Estimate> PerRecipe = new();
    internal readonly Dictionary<string, long> Total = new(StringComparer.Ordinal);
    /// <summary>
    /// Counts by shared item name, only for items at or above the current world level;
    /// RunicMaterials.Reserve overwrites entries with carried plus nearby counts.
    /// </summary>
    internal readonly Dictionary<string, int> Owned = new(StringComparer.Ordinal);
    internal Row Next { get; private set; }
    /// <summary>
    /// Holds only the first failure, because Fail ignores later reasons.
    /// </summary>
    internal string Problem { get; private set; } = "";
    internal bool Ready => Next != null && Problem.Length == 0;
    internal static string Missing => L10n.Pick("Missing materials", "Matériaux manquants");
    internal static string Space => Localization.instance.Localize("$inventory_full");
    internal sealed class Estimate { internal long Output; internal readonly Dictionary<string, long> Costs = new(StringComparer.Ordinal); }
    internal sealed class Row { internal Recipe Recipe; internal Piece.Requirement[] Costs; internal int Output; internal readonly List<Move> Moves = new(); }
    internal readonly struct Move { internal readonly Container Chest; internal readonly ItemDrop.ItemData Item; internal readonly int Amount; internal readonly Vector2i Into; internal Move(Container chest, ItemDrop.ItemData item, int count, Vector2i into) { Chest = chest; Item = item; Amount = count; Into = into; } }
    /// <summary>
    /// Count is the simulated amount and changes independently of the item's real m_stack.
    /// </summary>
    private sealed class Stack { internal readonly ItemDrop.ItemData Item; internal readonly Container Chest; internal readonly Vector2i Slot; internal int Count; internal Stack(ItemDrop.ItemData item, int count, Vector2i slot, Container chest = null) { Item = item; Count = count; Slot = slot; Chest = chest; } }

    private readonly int _width, _height;
    private readonly Player _player;
    private readonly HashSet<Recipe> _available;
    /// <summary>
    /// _bag holds the player's own stacks, _stock the chest stacks.
    /// </summary>
    private readonly List<Stack> _bag = new(), _stock = new();
    private readonly bool _free;
    private readonly RunicMaterials _runic;

    internal CraftPlan(Player player, IEnumerable<Recipe> recipes, IEnumerable<Container> chests, int quantity = 1)
        : this(player, recipes.Select(r => new CraftOrder(r)), chests, quantity) { }

    /// <summary>
    /// The inventory is read first, then either runic materials or chests; at a runic station the
    /// chests argument is ignored.
    /// </summary>
    internal CraftPlan(Player player, IEnumerable<CraftOrder> orders, IEnumerable<Container> chests, int quantity = 1)
    {
        _player = player;
        var inv = player.GetInventory();
        _width = inv.GetWidth();
        _height = inv.GetHeight();
        var known = new List<Recipe>();
        player.GetAvailableRecipes(ref known);
        _available = new HashSet<Recipe>(known);
        _free = player.NoCostCheat() || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost);
        Read(inv, null);
        if (RunicStorage.AtStation(player))
        {
            // A disallowed station records a problem but construction continues, so estimates are
            // still produced.
            if (!RunicStorage.AllowsStation(player)) Fail(L10n.Pick("Recipe unavailable here", "Recette indisponible ici"));
            if (CraftProjects.Chests.Value) _runic = new RunicMaterials(Owned);
        }
        else foreach (var chest in chests) Read(chest.GetInventory(), chest);
        // false sorts before true, so fixed-cost recipes claim materials before recipes needing
        // only one ingredient; a null recipe sorts first and Add fails it.
        Orders = orders.OrderBy(o => o.Recipe && o.Recipe.m_requireOnlyOneIngredient).ToArray();
        foreach (var order in Orders) Add(order, quantity);
    }

    private void Read(Inventory inventory, Container chest)
    {
        foreach (var item in inventory.GetAllItems())
        {
            (chest ? _stock : _bag).Add(new Stack(item, item.m_stack, item.m_gridPos, chest));
            // Items below the world level are still listed as stacks, but Count and the
            // consumption loop skip them.
            if (item.m_worldLevel >= Game.m_worldLevel)
                Owned[item.m_shared.m_name] = (Owned.TryGetValue(item.m_shared.m_name, out var n) ? n : 0) + item.m_stack;
        }
    }

    private static void Increment(Dictionary<string, long> counts, string name, long n)
        => counts[name] = (counts.TryGetValue(name, out var v) ? v : 0) + n;

    private sealed class RunicMaterials
    {
        private readonly Dictionary<string, int> _carried, _used = new();
        private readonly Dictionary<(Recipe, Piece.Requirement), int> _counts = new();

        /// <summary>
        /// Copies Owned as it stands after the inventory read, before Reserve overwrites any entry.
        /// </summary>
        internal RunicMaterials(Dictionary<string, int> carried) => _carried = new(carried);

        /// <summary>
        /// The nearby count is fetched once per recipe and requirement and cached, while usage is
        /// tallied by item name. With 10 stored and 6 used, a deficit of 5 fails and a deficit of 4
        /// brings used to 10.
        /// </summary>
        internal bool Reserve(Player player, Recipe recipe, Piece.Requirement cost, int deficit, Dictionary<string, int> owned)
        {
            string name = cost.m_resItem.m_itemData.m_shared.m_name;
            if (!_counts.TryGetValue((recipe, cost), out int stored))
            {
                _counts[(recipe, cost)] = stored = RunicStorage.NearbyCount(player, recipe, cost);
                _carried.TryGetValue(name, out int carried);
                owned[name] = (int)Math.Min(int.MaxValue, carried + (long)stored);
            }
            _used.TryGetValue(name, out int used);
            if (deficit > stored - used) return false;
            _used[name] = used + deficit;
            return true;
        }
    }

    private void Fail(string reason) { if (Problem.Length == 0) Problem = reason; }

    /// <summary>
    /// A quality of -1 matches any quality; empty and below-world-level stacks never count.
    /// </summary>
    private int Count(List<Stack> stacks, string name, int quality)
        => stacks.Where(s => s.Count > 0 && s.Item.m_shared.m_name == name
            && s.Item.m_worldLevel >= Game.m_worldLevel && (quality < 0 || s.Item.m_quality == quality)).Sum(s => s.Count);

    /// <summary>
    /// After the first check, unavailable-recipe failures are recorded but still let the costs and
    /// output be estimated.
    /// </summary>
    private void Add(CraftOrder order, int quantity)
    {
        var recipe = order.Recipe;
        if (!recipe || !recipe.m_item || order.Batches < 1) { Fail(L10n.Pick("Recipe unavailable", "Recette indisponible")); return; }
        var playerStation = _player.GetCurrentCraftingStation();
        var station = recipe.GetRequiredStation(1);
        if (recipe.m_noCraftOnlyUpgrade || !_available.Contains(recipe)
            || (playerStation && (!playerStation.m_hasCraftTab || playerStation.m_upgrader))
            || !_player.RequiredCraftingStation(recipe, 1, true)
            || (station && (!playerStation || !playerStation.CheckUsable(_player, false))))
            Fail(CraftProjects.Name(recipe) + " · " + (station
                ? Localization.instance.Localize(station.m_name) + " " + recipe.GetRequiredStationLevel(1)
                : L10n.Pick("Recipe unavailable here", "Recette indisponible ici")));
        var costs = recipe.m_resources.Where(r => r?.m_resItem && !r.m_upgraderResource && r.GetAmount(1) > 0).ToArray();
        if (!PerRecipe.TryGetValue(recipe, out var estimate)) PerRecipe.Add(recipe, estimate = new Estimate());
        var output = recipe.m_item.m_itemData.Clone();
        output.m_dropPrefab = recipe.m_item.gameObject;
        output.m_quality = 1;
        output.m_worldLevel = (byte)Game.m_worldLevel;
        int remaining = order.Batches;
        while (remaining > 0)
        {
            var row = new Row { Recipe = recipe, Costs = costs };
            // Next is the first row ever built, whether or not its simulation succeeds.
            if (Next == null) Next = row;
            // Once a batch fails, all remaining batches are counted together without simulating: 5
            // batches with the third failing count as 1, 1, then 3.
            int runs = Simulate(row, output, quantity) ? 1 : remaining;
            estimate.Output += (long)row.Output * runs;
            foreach (var cost in row.Costs)
            {
                string name = cost.m_resItem.m_itemData.m_shared.m_name;
                long count = (long)cost.GetAmount(1) * quantity * runs;
                Increment(estimate.Costs, name, count);
                Increment(Total, name, count);
            }
            remaining -= runs;
        }
    }

    /// <summary>
    /// For single-ingredient recipes, picks the first requirement the bag alone covers, then the
    /// bag plus chests, then simply the first one, and narrows the row to it.
    /// </summary>
    private bool Simulate(Row row, ItemDrop.ItemData output, int quantity)
    {
        var recipe = row.Recipe;
        if (recipe.m_requireOnlyOneIngredient)
        {
            var cost = row.Costs.FirstOrDefault(r => CoveringQuality(r, false) > 0)
                ?? row.Costs.FirstOrDefault(r => CoveringQuality(r, true) > 0)
                ?? row.Costs.FirstOrDefault();
            if (cost == null) { Fail(Missing); return false; }
            row.Costs = new[] { cost };
        }
        int quality = 1;
        bool complete = true;
        // Returns the lowest quality with enough items of exactly that quality, or 0: needing 4
        // with 2 at quality 1 and 5 at quality 2 gives 2.
        int CoveringQuality(Piece.Requirement r, bool chest)
        {
            string name = r.m_resItem.m_itemData.m_shared.m_name;
            for (int q = 1; q <= r.m_resItem.m_itemData.m_shared.m_maxQuality; q++)
                if (Count(_bag, name, q) + (chest ? Count(_stock, name, q) : 0) >= r.GetAmount(1) * quantity)
                    return q;
            return 0;
        }
        foreach (var requirement in row.Costs)
        {
            string name = requirement.m_resItem.m_itemData.m_shared.m_name;
            int needed = requirement.GetAmount(1) * quantity;
            if (_free && !recipe.m_requireOnlyOneIngredient) continue;
            // Near runic storage only the bag's shortfall is reserved from storage, and no chest
            // moves are planned.
            if (_runic != null && !recipe.m_requireOnlyOneIngredient)
            {
                int deficit = Math.Max(0, needed - Count(_bag, name, -1));
                if (!_runic.Reserve(_player, recipe, requirement, deficit, Owned))
                {
                    Fail(Missing + " · " + Localization.instance.Localize(name));
                    complete = false;
                }
                continue;
            }
            int found = CoveringQuality(requirement, false);
            if (found == 0) found = CoveringQuality(requirement, true);
            if (found == 0) { Fail(Missing + " · " + Localization.instance.Localize(name)); complete = false; continue; }
            // Keeps the quality of the last requirement checked, which sets the single-ingredient
            // output bonus.
            quality = found;
            // Pulls the shortfall of that exact quality from chest stacks in reading order,
            // placing each pull into the simulated bag.
            int fromChests = needed - Count(_bag, name, found);
            foreach (var stack in _stock)
            {
                if (fromChests <= 0) break;
                if (stack.Count == 0 || stack.Item.m_shared.m_name != name || stack.Item.m_quality != found
                    || stack.Item.m_worldLevel < Game.m_worldLevel) continue;
                int move = Math.Min(stack.Count, fromChests);
                if (!Place(stack.Item, move, stack.Chest, row)) { Fail(Space); complete = false; break; }
                stack.Count -= move;
                fromChests -= move;
            }
        }
        row.Output = recipe.m_amount * quantity;
        // Amount 1, quality 3, multiplier 0.5, extra 1 and quantity 2 give 2 + (1 + 1) × 2 = 6.
        if (recipe.m_requireOnlyOneIngredient)
            row.Output += (Mathf.CeilToInt((quality - 1) * recipe.m_amount * recipe.m_qualityResultAmountMultiplier)
                + row.Costs[0].m_extraAmountOnlyOneIngredient) * quantity;
        if (!complete) return false;
        // Output is placed before ingredients leave the bag, so slots those ingredients would free
        // do not count as space.
        if (!Place(output, row.Output, null, row)) { Fail(Space); return false; }
        if (_free) return true;
        // Chest pulls were placed into _bag above, so they are consumed here with the carried
        // items.
        foreach (var requirement in row.Costs)
        {
            int left = requirement.GetAmount(1) * quantity;
            foreach (var stack in _bag)
            {
                if (stack.Item.m_shared.m_name != requirement.m_resItem.m_itemData.m_shared.m_name
                    || stack.Item.m_worldLevel < Game.m_worldLevel
                    || (recipe.m_requireOnlyOneIngredient && stack.Item.m_quality != quality)) continue;
                int use = Math.Min(left, stack.Count);
                stack.Count -= use;
                left -= use;
                if (left == 0) break;
            }
            // With runic materials a remainder is expected, since the shortfall was reserved from
            // storage.
            if (left != 0 && (_runic == null || recipe.m_requireOnlyOneIngredient)) { Fail(Missing); return false; }
        }
        return true;
    }

    /// <summary>
    /// Tops up same-type partial stacks first, then fills empty slots row by row; moves are
    /// recorded only for chest items, and a false result keeps any partial placement already made.
    /// </summary>
    private bool Place(ItemDrop.ItemData item, int amount, Container chest, Row row)
    {
        // A stack size below 1 is treated as 1, so the loops always progress.
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        foreach (var stack in _bag.Where(s => s.Count > 0 && s.Count < max && s.Item.IsSameType(item)))
        {
            if (amount == 0) break;
            int move = Math.Min(amount, max - stack.Count);
            stack.Count += move;
            amount -= move;
            if (chest) row.Moves.Add(new Move(chest, item, move, stack.Slot));
        }
        while (amount > 0)
        {
            var slot = new Vector2i(-1, -1);
            for (int y = 0; y < _height && slot.x < 0; y++)
                for (int x = 0; x < _width; x++)
                    if (!_bag.Any(s => s.Count > 0 && s.Slot.x == x && s.Slot.y == y)) { slot = new Vector2i(x, y); break; }
            if (slot.x < 0) return false;
            int size = Math.Min(amount, max);
            _bag.Add(new Stack(item, size, slot));
            amount -= size;
            if (chest) row.Moves.Add(new Move(chest, item, size, slot));
        }
        return true;
    }
}
