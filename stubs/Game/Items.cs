// Stand-in for the game's items: ItemDrop and its ItemData, Inventory, Recipe, Piece, PieceTable, CraftingStation and ObjectDB.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct Vector2i : IEquatable<Vector2i> {
    public int x, y;

    public Vector2i(int x, int y) { this.x = x; this.y = y; }

    public bool Equals(Vector2i other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2i other && Equals(other);
    public override int GetHashCode() => x * 397 ^ y;
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
    public override string ToString() => $"({x}, {y})";
}

public enum DestructibleType { None, Default, Tree, Character }

public class Attack {
    public float m_attackEitr, m_drawEitrDrain, m_reloadEitrDrain, m_attackEitrAdd;
    public DestructibleType m_skillHitType = DestructibleType.Character;
    public DestructibleType m_specialHitType = DestructibleType.None;
    public Skills.SkillType m_specialHitSkill;
    public bool m_harvest;
}

public class ItemDrop : MonoBehaviour {
    public ItemData m_itemData = new ItemData();

    public class ItemData {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Legs, TwoHandedWeapon, Torch, Shoulder, Utility, Tool, AmmoNonEquipable, Trinket }
        public enum AnimationState { Unarmed, OneHanded, Bow, Staves, FishingRod }

        public int m_stack = 1, m_quality = 1, m_variant, m_worldLevel;
        public bool m_equipped, m_pickedUp;
        public Vector2i m_gridPos;
        public long m_crafterID;
        public string m_crafterName = "";
        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();

        public class SharedData {
            public string m_name = "", m_description = "";
            public ItemType m_itemType = ItemType.Material;
            public AnimationState m_animationState;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public Skills.SkillType m_placementDurabilitySkill = Skills.SkillType.None;
            public Sprite[] m_icons = Array.Empty<Sprite>();
            public int m_maxStackSize = 1, m_maxQuality = 1;
            public float m_food, m_foodStamina, m_foodEitr, m_foodBurnTime;
            public float m_eitrRegenModifier, m_maxAdrenaline;
            public PieceTable m_buildPieces;
            public Attack m_attack, m_secondaryAttack;
            public StatusEffect m_equipStatusEffect, m_setStatusEffect, m_consumeStatusEffect;
        }

        public ItemData Clone() {
            var copy = (ItemData)MemberwiseClone();
            copy.m_equipped = false;
            return copy;
        }

        public Sprite GetIcon() => m_shared.m_icons.Length == 0 ? null : m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)];

        public bool IsWeapon() => m_shared.m_itemType is ItemType.OneHandedWeapon or ItemType.Bow or ItemType.TwoHandedWeapon or ItemType.Torch;

        public bool IsEquipable() => IsWeapon() || m_shared.m_itemType is ItemType.Shield or ItemType.Tool or ItemType.Trinket;

        public bool HavePrimaryAttack() => m_shared.m_attack != null;

        public bool HaveSecondaryAttack() => m_shared.m_secondaryAttack != null;

        public bool IsSameType(ItemData other) => other != null && m_shared.m_name == other.m_shared.m_name &&
            m_quality == other.m_quality && m_variant == other.m_variant && m_worldLevel == other.m_worldLevel;
    }
}

/// <summary>A grid of item stacks (the player's bag, a chest): each stack has a slot of its own inside the grid.</summary>
public class Inventory {
    readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;
    readonly string m_name;
    readonly int m_width, m_height;

    /// <summary>
    /// The background sprite argument is dropped in this stub, while the game's Inventory keeps it
    /// for its container view; the stub keeps only the name and the grid width and height.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_width = w; m_height = h; }

    public string GetName() => m_name;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public ItemDrop.ItemData GetItem(string name) => m_inventory.Find(i => i.m_shared.m_name == name);

    public int CountItems(string name, int quality = -1) =>
        m_inventory.Where(i => i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality)).Sum(i => i.m_stack);

    /// <summary>The first empty slot row by row, or (-1, -1) when full.</summary>
    Vector2i FindEmptySlot() {
        for (var y = 0; y < m_height; y++)
            for (var x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    /// <summary>Adds a stack: tops up partial stacks of the same kind, then takes empty slots; false when it does not fit.</summary>
    public bool AddItem(ItemDrop.ItemData item) {
        var space = m_inventory.Where(i => i.IsSameType(item)).Sum(i => i.m_shared.m_maxStackSize - i.m_stack);
        var free = m_width * m_height - m_inventory.Count;
        if (space + free * item.m_shared.m_maxStackSize < item.m_stack) return false;
        var left = item.m_stack;
        foreach (var stack in m_inventory.Where(i => i.IsSameType(item) && i.m_stack < i.m_shared.m_maxStackSize)) {
            var move = Math.Min(left, stack.m_shared.m_maxStackSize - stack.m_stack);
            stack.m_stack += move;
            left -= move;
        }
        var first = true;
        while (left > 0) {
            var slot = FindEmptySlot();
            var stack = first ? item : item.Clone();
            first = false;
            stack.m_stack = Math.Min(left, item.m_shared.m_maxStackSize);
            stack.m_gridPos = slot;
            m_inventory.Add(stack);
            left -= stack.m_stack;
        }
        Changed();
        return true;
    }

    /// <summary>Creates the named item prefab's stack at a slot (the first free one when the slot is taken or -1).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName,
        Vector2i position, bool pickedUp, bool worldLevelBased, bool merge) {
        var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
        var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (!drop) return null;
        var item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = stack;
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName ?? "";
        item.m_pickedUp = pickedUp;
        item.m_worldLevel = worldLevelBased ? Game.m_worldLevel : 0;
        if (merge || position.x < 0 || GetItemAt(position.x, position.y) != null) return AddItem(item) ? item : null;
        if (position.x >= m_width || position.y < 0 || position.y >= m_height) return null;
        item.m_gridPos = position;
        m_inventory.Add(item);
        Changed();
        return item;
    }

    /// <summary>Moves an amount of another inventory's stack into this one at a slot (merging with a stack of the same kind there).</summary>
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y) {
        if (!fromInventory.ContainsItem(item) || amount < 1 || amount > item.m_stack || x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        var target = GetItemAt(x, y);
        if (target != null && (!target.IsSameType(item) || target.m_stack + amount > target.m_shared.m_maxStackSize)) return false;
        if (target != null) target.m_stack += amount;
        else {
            var moved = item.Clone();
            moved.m_stack = amount;
            moved.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(moved);
        }
        fromInventory.RemoveItem(item, amount);
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount) {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    /// <summary>Removes an amount of the named item, smallest stacks first.</summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1) {
        foreach (var item in m_inventory.Where(i => i.m_shared.m_name == name && (itemQuality < 0 || i.m_quality == itemQuality))
                     .OrderBy(i => i.m_stack).ToList()) {
            if (amount <= 0) break;
            var take = Math.Min(amount, item.m_stack);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack == 0) m_inventory.Remove(item);
        }
        Changed();
    }

    void Changed() => m_onChanged?.Invoke();
}

public class Piece : MonoBehaviour {
    public new string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    long m_creator;

    public long GetCreator() => m_creator;
    public void SetCreator(long uid) => m_creator = uid;

    [Serializable]
    public class Requirement {
        public ItemDrop m_resItem;
        public int m_amount = 1, m_amountPerLevel = 1, m_extraAmountOnlyOneIngredient;
        public bool m_upgraderResource;

        /// <summary>The amount for a quality level: the base amount at 1, the per-level amount for each upgrade.</summary>
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }
}

public class PieceTable : MonoBehaviour {
    public Skills.SkillType m_skill = Skills.SkillType.None;
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class Recipe : ScriptableObject {
    public ItemDrop m_item;
    public int m_amount = 1, m_minStationLevel = 1;
    public bool m_enabled = true, m_requireOnlyOneIngredient, m_noCraftOnlyUpgrade;
    public float m_qualityResultAmountMultiplier = 1f;
    public CraftingStation m_craftingStation;
    public Piece.Requirement[] m_resources = Array.Empty<Piece.Requirement>();

    public CraftingStation GetRequiredStation(int quality) => m_craftingStation;

    public int GetRequiredStationLevel(int quality) => Mathf.Max(1, m_minStationLevel) + quality - 1;
}

public class CraftingStation : MonoBehaviour {
    public new string m_name = "";
    public bool m_hasCraftTab = true, m_upgrader;
    public float m_rangeBuild = 20f;
    public int m_level = 1;

    public int GetLevel() => m_level;

    /// <summary>Usable by a player standing within the build range.</summary>
    public bool CheckUsable(Player player, bool showMessage) =>
        Utils.DistanceXZ(player.transform.position, transform.position) <= m_rangeBuild;

}

public class ObjectDB : MonoBehaviour {
    public static ObjectDB instance { get; private set; }
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    void Awake() => instance = this;

    void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetItemPrefab(string name) => m_items.Find(i => i && i.name == name);
}
