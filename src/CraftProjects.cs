/*
 * Keeps a per-player craft list and optional batch quantities in the player's custom data, and
 * narrows and reorders the recipe list that InventoryGui shows. Entries parses two tab-and-newline
 * encoded strings into one cached list. Toggle, Remove and SetBatches each call Entries first so
 * the cache belongs to the given player, edit it in place, then write it back through Save or
 * SaveQuantities. CraftList reaches private InventoryGui members by reflection to read, select and
 * reorder recipe rows. Filter swaps in a new list through its ref parameter, while Sort rewrites
 * the gui's own list and moves each row.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PlayerMapLayers;

// A craft list is a user-editable selection of recipes from vanilla's recipe panel.
// Search and filters are shared display criteria applied to vanilla's recipe list.
internal static class CraftProjects
{
    internal static ConfigEntry<bool> Enabled, Chests;
    internal static ConfigEntry<int> Radius;
    internal static ConfigEntry<RecipeOrder> Order;
    internal static ConfigEntry<RecipeGroup> Group;
    internal static ConfigEntry<float> ProjectsX, ProjectsY, FilterX, FilterY;
    private const string DataKey = "ellavex.playermaplayers.craft-projects.v1";
    private const string QuantitiesKey = "ellavex.playermaplayers.craft-quantities.v1";
    /// <summary>
    /// Cache for _player, rebuilt only when the player or either raw custom-data string changes;
    /// every mutator edits this list directly and then serializes it.
    /// </summary>
    private static readonly List<Entry> Saved = [];

    private static Player _player;
    /// <summary>
    /// Last raw strings seen or written; Save and SaveQuantities update them so the next Entries
    /// call sees no change and does not re-parse.
    /// </summary>
    private static string _stored;
    private static string _storedQuantities;

    internal static string Title =>
        L10n.Pick("Craft List", "À fabriquer");
    internal static string FilterTitle =>
        L10n.Pick("Filters", "Filtres");
    internal static string BatchTitle =>
        L10n.Pick("Craft all", "Fabriquer tout");
    internal static string SourceTitle =>
        L10n.Pick("Use nearby chests", "Utiliser les coffres proches");
    internal static string RadiusTitle =>
        L10n.Pick("Chest radius", "Rayon des coffres");

    /// <summary>
    /// Before Bind runs, Enabled is null and the feature counts as off.
    /// </summary>
    internal static bool Active =>
        Plugin.IsEnabled && (Enabled?.Value ?? false);

    internal static IReadOnlyList<Entry> Entries(Player player)
    {
        // A missing or destroyed player, or an absent key, gives an empty string; that splits into
        // one empty row, which fails the field-count checks, so the list comes out empty.
        string data = player && player.m_customData.TryGetValue(DataKey, out string value)
            ? value : "";
        string quantityData = player &&
            player.m_customData.TryGetValue(QuantitiesKey, out string counts) ? counts : "";
        if (player != _player || data != _stored || quantityData != _storedQuantities)
        {
            _player = player;
            _stored = data;
            _storedQuantities = quantityData;
            Saved.Clear();
            var quantities = new Dictionary<(string Id, string Item), int>();
            // Each quantity row is id, item and count separated by tabs. NumberStyles.None rejects
            // signs and spaces, and an overflowing count fails to parse. Counts of one or less are
            // dropped, so "a\tb\t3" maps (a, b) to 3 while "a\tb\t1" is ignored. A repeated key
            // keeps the last count.
            foreach (string row in quantityData.Split('\n'))
            {
                string[] fields = row.Split('\t');
                if (fields.Length == 3 &&
                    int.TryParse(fields[2], NumberStyles.None,
                        CultureInfo.InvariantCulture, out int batches) && batches > 1)
                    quantities[(Uri.UnescapeDataString(fields[0]),
                        Uri.UnescapeDataString(fields[1]))] = batches;
            }
            // Rows without exactly three fields are skipped. An entry with no stored quantity gets
            // one batch. Quantities whose id and item match no list row are discarded.
            foreach (string row in data.Split('\n'))
            {
                string[] fields = row.Split('\t');
                if (fields.Length != 3) continue;
                var id = Uri.UnescapeDataString(fields[0]);
                var item = Uri.UnescapeDataString(fields[1]);
                Saved.Add(new Entry(id, item, Uri.UnescapeDataString(fields[2]),
                    quantities.TryGetValue((id, item), out int batch) ? batch : 1));
            }
        }
        return Saved;
    }

    internal static bool Has(Player p, Recipe r) =>
        Entries(p).Any(e => e.Matches(r));

    // Player-scoped queued-order quantity.
    internal static void SetBatches(Player player, Entry entry, int batches)
    {
        // Zero or negative batch counts are ignored. An unchanged count causes no write.
        if (!player || batches < 1) return;
        Entries(player); // establish the cache for this player/custom-data pair
        // Identity is Id plus Item; Label is not compared, and only the first matching row
        // changes.
        int index = Saved.FindIndex(e => e.Id == entry.Id && e.Item == entry.Item);
        if (index < 0 || Saved[index].Batches == batches) return;
        Entry current = Saved[index];
        Saved[index] = new Entry(current.Id, current.Item, current.Label, batches);
        SaveQuantities(player);
    }

    // Quantity choices represent a temporary queue plan. Write only non-empty
    // plans so ordinary list membership data stays unchanged when quantities do
    // not exist, then remove the custom-data key after the last plan returns to one.
    private static void SaveQuantities(Player player)
    {
        // Only plans above one batch are written, e.g. entries with 1, 4 and 1 batches produce a
        // single row. When nothing remains, the key is removed rather than stored empty.
        _storedQuantities = string.Join("\n", Saved.Where(e => e.Batches > 1).Select(e =>
            string.Join("\t", Uri.EscapeDataString(e.Id), Uri.EscapeDataString(e.Item),
                e.Batches.ToString(CultureInfo.InvariantCulture))));
        if (_storedQuantities.Length == 0) player.m_customData.Remove(QuantitiesKey);
        else player.m_customData[QuantitiesKey] = _storedQuantities;
    }

    internal static void Toggle(Player p, Recipe r)
    {
        // Recipes without an item, or marked upgrade-only, cannot join the list.
        if (!p || !r || !r.m_item || r.m_noCraftOnlyUpgrade) return;
        Entries(p); // establish the cache for this player
        int index = Saved.FindIndex(e => e.Matches(r));
        // Removes only the first match. A new entry goes at the end with one batch, and its label
        // is the unlocalized shared name token.
        if (index >= 0) Saved.RemoveAt(index);
        else Saved.Add(new Entry(r.name, r.m_item.name, r.m_item.m_itemData.m_shared.m_name));
        // Save also rewrites quantities, so a removed entry's plan disappears with it.
        Save(p);
    }

    internal static void Remove(Player p, Entry entry)
    {
        Entries(p);
        // Unlike Toggle, this drops every duplicate of the entry.
        Saved.RemoveAll(e => e.Id == entry.Id && e.Item == entry.Item);
        Save(p);
    }

    private static void Save(Player p)
    {
        // Each field is URI-escaped so tabs or newlines inside a name cannot break the row format
        // that Entries splits on.
        _stored = string.Join("\n", Saved.Select(e =>
            string.Join("\t", Uri.EscapeDataString(e.Id), Uri.EscapeDataString(e.Item),
                Uri.EscapeDataString(e.Label))));
        p.m_customData[DataKey] = _stored;
        // Keep an abbreviated quantity map only while a non-default plan exists.
        SaveQuantities(p);
    }

    internal static void Bind(ConfigFile file)
    {
        // Window positions default to -1 and are limited to the range -1 to 1.
        ConfigEntry<float> Position(string key) => file.Bind("Crafting", key, -1f,
            new ConfigDescription(L10n.Pick("Personal window position", "Position personnelle de la fenêtre"),
                new AcceptableValueRange<float>(-1f, 1f)));
        Enabled = file.Bind("Crafting", "CraftingProjects", true,
            L10n.Pick("Recipe search and craft list", "Recherche de recettes et liste de fabrication"));
        Chests = file.Bind("Crafting", "NearbyChests", false, SourceTitle);
        // The radius is limited to 2 to 30, matching the slider bounds in DrawSource.
        Radius = file.Bind("Crafting", "ChestRadius", 10,
            new ConfigDescription(RadiusTitle, new AcceptableValueRange<int>(2, 30)));
        Order = file.Bind("Crafting", "RecipeOrder", RecipeOrder.Vanilla,
            L10n.Pick("Recipe order", "Ordre des recettes"));
        Group = file.Bind("Crafting", "RecipeType", RecipeGroup.All, FilterTitle);
        ProjectsX = Position("ProjectsX");
        ProjectsY = Position("ProjectsY");
        FilterX = Position("FiltersX");
        FilterY = Position("FiltersY");
    }

    internal static void DrawSettings()
    {
        Enabled.Value = GUILayout.Toggle(Enabled.Value, L10n.Pick("Recipe search and craft list", "Recherche de recettes et liste de fabrication"));
        if (Enabled.Value) DrawSource();
    }
    internal static void DrawSource()
    {
        Chests.Value = GUILayout.Toggle(Chests.Value, SourceTitle);
        if (!Chests.Value) return;
        // While RunicStorage reports the local player at a station, the radius slider is replaced
        // by a note.
        if (RunicStorage.AtStation(Player.m_localPlayer))
            GUILayout.Label(L10n.Pick("Runic Crafting sets the station range and storage access.",
                "Runic Crafting règle la portée de l’atelier et l’accès aux coffres."));
        else
            Radius.Value = Mathf.RoundToInt(PlayerMapLayersUi.Slider(Radius.Value, RadiusTitle, 2, 30f,
                Radius.Value + " m"));
    }

    internal static string Name(Recipe r) =>
        Localization.instance.Localize(r.m_item.m_itemData.m_shared.m_name);

    /// <summary>
    /// Uses the required level of the station needed for quality 1, or 0 when the recipe needs no
    /// station.
    /// </summary>
    internal static int Tier(Recipe r) =>
        r.GetRequiredStation(1) ? r.GetRequiredStationLevel(1) : 0;

    // Search within the recipe's displayed name.
    internal static bool MatchesName(string name, string term, CultureInfo culture) =>
        culture.CompareInfo.IndexOf(name, term.Trim(),
            CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0;

    internal static string OrderLabel(RecipeOrder order) => order switch
    {
        RecipeOrder.Name => L10n.Pick("Alphabetical", "Alphabétique"),
        RecipeOrder.Tier => L10n.Pick("Station tier", "Palier d’atelier"),
        _ => L10n.Pick("Vanilla", "Vanilla")
    };

    // Groups are Valheim inventory item types. Keep them broad and recognizable;
    // secondary stat filters would make this feel like a second item database.
    internal static string Label(RecipeGroup group) => group switch
    {
        RecipeGroup.All => L10n.Pick("All types", "Tous les types"),
        RecipeGroup.Swords => L10n.Pick("Swords", "Épées"),
        RecipeGroup.Shields => L10n.Pick("Shields", "Boucliers"),
        RecipeGroup.Pickaxes => L10n.Pick("Pickaxes", "Pioches"),
        RecipeGroup.Axes => L10n.Pick("Axes", "Haches"),
        RecipeGroup.Blades => L10n.Pick("Knives", "Couteaux"),
        RecipeGroup.Blunt => L10n.Pick("Clubs and fists", "Massues et poings"),
        RecipeGroup.Spears => L10n.Pick("Spears and polearms", "Lances et armes d’hast"),
        RecipeGroup.Ranged => L10n.Pick("Bows and crossbows", "Arcs et arbalètes"),
        RecipeGroup.Magic => L10n.Pick("Magic weapons", "Armes magiques"),
        RecipeGroup.Tools => L10n.Pick("Tools", "Outils"),
        RecipeGroup.Armour => L10n.Pick("Armour and accessories", "Armures et accessoires"),
        RecipeGroup.Food => L10n.Pick("Consumables", "Consommables"),
        RecipeGroup.Ammo => L10n.Pick("Ammunition", "Munitions"),
        _ => L10n.Pick("Other items", "Autres objets")
    };

    /// <summary>
    /// Checks run in order: item type first, so any Consumable is Food. Then fishing rods and items
    /// with build pieces count as Tools. Other non-weapons are Other, and the remaining weapons are
    /// grouped by skill. A weapon with an unlisted skill falls to Other.
    /// </summary>
    internal static RecipeGroup Classify(ItemDrop.ItemData item)
    {
        var shared = item.m_shared;
        return shared.m_itemType switch
        {
            ItemDrop.ItemData.ItemType.Shield => RecipeGroup.Shields,
            ItemDrop.ItemData.ItemType.Tool => RecipeGroup.Tools,
            ItemDrop.ItemData.ItemType.Helmet or ItemDrop.ItemData.ItemType.Shoulder or
            ItemDrop.ItemData.ItemType.Utility or ItemDrop.ItemData.ItemType.Chest or
            ItemDrop.ItemData.ItemType.Legs or ItemDrop.ItemData.ItemType.Trinket => RecipeGroup.Armour,
            ItemDrop.ItemData.ItemType.Consumable => RecipeGroup.Food,
            ItemDrop.ItemData.ItemType.Ammo or ItemDrop.ItemData.ItemType.AmmoNonEquipable => RecipeGroup.Ammo,
            _ when shared.m_animationState == ItemDrop.ItemData.AnimationState.FishingRod ||
                shared.m_buildPieces => RecipeGroup.Tools,
            _ when !item.IsWeapon() => RecipeGroup.Other,
            _ => shared.m_skillType switch
            {
                Skills.SkillType.Swords => RecipeGroup.Swords,
                Skills.SkillType.Pickaxes => RecipeGroup.Pickaxes,
                Skills.SkillType.Axes => RecipeGroup.Axes,
                Skills.SkillType.Knives => RecipeGroup.Blades,
                Skills.SkillType.Clubs or Skills.SkillType.Unarmed => RecipeGroup.Blunt,
                Skills.SkillType.Polearms or Skills.SkillType.Spears => RecipeGroup.Spears,
                Skills.SkillType.Bows or Skills.SkillType.Crossbows => RecipeGroup.Ranged,
                Skills.SkillType.ElementalMagic or Skills.SkillType.BloodMagic => RecipeGroup.Magic,
                _ => RecipeGroup.Other
            }
        };
    }

    /// <summary>
    /// Immutable; changing batches means replacing the entry in Saved. Label is kept only for
    /// display.
    /// </summary>
    internal readonly struct Entry(string id, string item, string label, int batches = 1)
    {
        internal readonly string Id = id, Item = item, Label = label;
        internal readonly int Batches = batches;
        internal bool Matches(Recipe recipe) =>
            recipe && recipe.m_item && recipe.name == Id && recipe.m_item.name == Item;
        /// <summary>
        /// Looks up the first ObjectDB recipe with the same name and item; if none matches, the
        /// order is built with a null recipe.
        /// </summary>
        internal CraftOrder Order() =>
            new(ObjectDB.instance.m_recipes.FirstOrDefault(Matches), Batches);
    }
}

// Cache the reflected InventoryGui state.
internal static class CraftList
{
    /// <summary>
    /// Field and method names are resolved once when the class loads.
    /// </summary>
    private static readonly FieldInfo Recipes = AccessTools.Field(typeof(InventoryGui), "m_availableRecipes");
    private static readonly FieldInfo Selection = AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");
    /// <summary>
    /// Both properties come from the selected-recipe field's type and are also read from each
    /// element of the available-recipes list, so those elements must share that type.
    /// </summary>
    private static readonly PropertyInfo Data = Selection.FieldType.GetProperty("Recipe");
    private static readonly PropertyInfo Element = Selection.FieldType.GetProperty("InterfaceElement");
    /// <summary>
    /// Calls SetRecipe with a visible-list index; the bool argument is always true here.
    /// </summary>
    private static readonly Action<InventoryGui, int, bool> Set =
        AccessTools.MethodDelegate<Action<InventoryGui, int, bool>>(
            AccessTools.Method(typeof(InventoryGui), "SetRecipe"));
    internal static readonly Action<InventoryGui, bool> Refresh =
        AccessTools.MethodDelegate<Action<InventoryGui, bool>>(
            AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel"));
    internal static readonly AccessTools.FieldRef<InventoryGui, float> Timer =
        AccessTools.FieldRefAccess<InventoryGui, float>("m_craftTimer");
    internal static readonly AccessTools.FieldRef<InventoryGui, int> Variant =
        AccessTools.FieldRefAccess<InventoryGui, int>("m_selectedVariant");

    internal static Recipe Selected(InventoryGui gui) =>
        (Recipe)Data.GetValue(Selection.GetValue(gui));

    internal static List<Recipe> Visible(InventoryGui gui) => ((System.Collections.IList)
        Recipes.GetValue(gui)).Cast<object>().Select(r => (Recipe)Data.GetValue(r)).ToList();

    internal static bool Select(InventoryGui gui, Recipe r)
    {
        // Index is taken in the currently visible, possibly filtered list; a filtered-out recipe
        // returns false and changes nothing.
        var index = Visible(gui).IndexOf(r);
        if (index < 0) return false;
        Set(gui, index, true);
        return true;
    }

    // Replaces the recipe list with a filtered copy; otherwise vanilla's list stays.
    internal static void Filter(InventoryGui gui, ref List<Recipe> recipes)
    {
        // Does nothing when inactive, outside the craft tab, or while the craft queue is busy.
        if (!CraftProjects.Active || !gui.InCraftTab() || CraftQueue.Busy) return;
        string term = CraftingWindow.Search; RecipeGroup group = CraftProjects.Group.Value;
        // With no term and all types, the original list reference is kept.
        if (term.Length == 0 && group == RecipeGroup.All) return;
        var culture = L10n.Culture(L10n.Current);
        // While filtering, null recipes and recipes without items are dropped as well.
        recipes = recipes.Where(r => r && r.m_item &&
            (group == RecipeGroup.All || CraftProjects.Classify(r.m_item.m_itemData) == group) &&
            (term.Length == 0 || CraftProjects.MatchesName(CraftProjects.Name(r), term, culture)))
            .ToList();
    }

    internal static void Sort(InventoryGui gui)
    {
        // Vanilla order leaves the list untouched.
        if (!CraftProjects.Active || !gui.InCraftTab() ||
            CraftProjects.Order.Value == RecipeOrder.Vanilla) return;
        var list = (System.Collections.IList)Recipes.GetValue(gui);
        // In Name mode every tier key is 0, so only the case-insensitive, culture-aware name
        // comparison decides; in Tier mode, lower station levels come first, with names breaking
        // ties. OrderBy keeps equal items in their original order.
        var ordered = list.Cast<object>()
            .Select(v => (Value: v, Recipe: (Recipe)Data.GetValue(v)))
            .OrderBy(e => CraftProjects.Order.Value == RecipeOrder.Tier
                ? CraftProjects.Tier(e.Recipe) : 0)
            .ThenBy(e => CraftProjects.Name(e.Recipe), StringComparer.Create(
                L10n.Culture(L10n.Current), true)).ToArray();
        // The sorted objects are written back into the gui's own list, and row i moves to y = -i
        // times the list spacing, e.g. the third row sits at -2 spacings, so rows match list
        // indexes used by SetRecipe.
        for (var i = 0; i < ordered.Length; ++i)
        {
            list[i] = ordered[i].Value;
            var item = (GameObject)Element.GetValue(ordered[i].Value);
            ((RectTransform)item.transform).anchoredPosition = new(0, -i * gui.m_recipeListSpace);
        }
    }
}

/// <summary>
/// Name sorts alphabetically; Tier sorts by station level then name.
/// </summary>
internal enum RecipeOrder { Vanilla, Name, Tier }

/// <summary>
/// In the order of CraftProjects.Label.
/// </summary>
internal enum RecipeGroup
{
    All, Swords, Shields, Pickaxes, Axes, Blades, Blunt, Spears, Ranged, Magic, Tools, Armour, Food, Ammo, Other
}
