// Stand-in for the game's characters: Character, Humanoid, Player (foods, gauges, crafting checks), PlayerController, HitData.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class HitData {
    public struct DamageTypes {
        /// <summary>
        /// This stub has only two damage types. The game's DamageTypes has many more, such as
        /// blunt, pierce, chop, fire, frost, lightning, poison and spirit, all counted in its
        /// total.
        /// </summary>
        public float m_damage, m_slash;

        public float GetTotalDamage() => m_damage + m_slash;
    }

    public DamageTypes m_damage;
    public bool m_dodgeable = true, m_ignorePVP;
    public Skills.SkillType m_skill;
    Character m_attacker;

    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public Character GetAttacker() => m_attacker;
    public void SetAttacker(Character attacker) => m_attacker = attacker;
}

public class Character : MonoBehaviour {
    static readonly List<Character> s_characters = new List<Character>();

    public new string m_name = "";
    public float m_health = 25f;
    public Transform m_eye;
    public bool m_pvp, m_boss;
    protected float m_hp = -1f;
    protected SEMan m_seman;
    protected ZNetView m_nview;
    protected CapsuleCollider m_collider;
    protected GameObject m_visual;
    protected bool m_teleporting, m_dodgeInvincible, m_inCutscene;

    protected virtual void Awake() {
        s_characters.Add(this);
        m_seman = new SEMan(this);
        m_nview = GetComponent<ZNetView>();
        m_collider = GetComponent<CapsuleCollider>();
        if (m_hp < 0f) m_hp = m_health;
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters;

    public SEMan GetSEMan() => m_seman;
    public float GetHealth() => m_hp;
    public virtual float GetMaxHealth() => m_health;
    public void SetHealth(float health) => m_hp = Mathf.Clamp(health, 0f, GetMaxHealth());
    public void Heal(float hp) { if (!IsDead()) SetHealth(m_hp + hp); }
    public bool IsDead() => m_hp <= 0f;
    public bool IsTeleporting() => m_teleporting;
    public bool InCutscene() => m_inCutscene;
    public bool IsDodgeInvincible() => m_dodgeInvincible;
    public virtual bool IsPlayer() => false;
    public bool IsBoss() => m_boss;
    public bool IsPVPEnabled() => m_pvp;
    public string GetHoverName() => Localization.instance.Localize(m_name);
    public CapsuleCollider GetCollider() => m_collider;
    public GameObject GetVisual() => m_visual;
    public Vector3 GetEyePoint() => m_eye ? m_eye.position : transform.position + Vector3.up * 1.6f;
    public Vector3 GetCenterPoint() => m_collider ? m_collider.bounds.center : transform.position + Vector3.up;
    public ZDOID GetZDOID() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;

    /// <summary>Takes a hit: the status effects hear of it, then the health drops by its total damage.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) {
        if (IsDead() || IsTeleporting() || hit.m_dodgeable && IsDodgeInvincible()) return;
        m_seman.OnDamaged(hit, hit.GetAttacker());
        // Health drops at once in this stub. The game sends the hit over the network to the
        // object's owner and applies blocking, armour and damage modifiers first.
        SetHealth(m_hp - hit.GetTotalDamage());
        OnDamaged(hit);
        if (hit.GetAttacker() is Player attacker) attacker.OnHit(hit);
    }

    protected virtual void OnDamaged(HitData hit) { }

    protected void Update() => m_seman.Update(Time.deltaTime);
}

public class Humanoid : Character {
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    protected ItemDrop.ItemData m_rightItem, m_leftItem, m_trinketItem;
    readonly List<StatusEffect> m_equipmentStatusEffects = new List<StatusEffect>();

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetRightItem() => m_rightItem;

    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && Equipped().Contains(item);

    IEnumerable<ItemDrop.ItemData> Equipped() =>
        new[] { m_rightItem, m_leftItem, m_trinketItem }.Where(i => i != null);

    static bool TwoHanded(ItemDrop.ItemData item) => item?.m_shared.m_itemType is ItemDrop.ItemData.ItemType.TwoHandedWeapon or ItemDrop.ItemData.ItemType.Bow;

    /// <summary>Puts an item of the bag in its slot (the right hand, both for two-handed ones; the left hand for shields; the trinket slot), replacing what was there.</summary>
    public bool EquipItem(ItemDrop.ItemData item) {
        if (item == null || !m_inventory.ContainsItem(item) || !item.IsEquipable()) return false;
        if (IsItemEquiped(item)) return true;
        var type = item.m_shared.m_itemType;
        if (type == ItemDrop.ItemData.ItemType.Trinket) {
            UnequipItem(m_trinketItem, false);
            m_trinketItem = item;
        } else if (type == ItemDrop.ItemData.ItemType.Shield) {
            if (TwoHanded(m_rightItem)) UnequipItem(m_rightItem, false);
            UnequipItem(m_leftItem, false);
            m_leftItem = item;
        } else {
            UnequipItem(m_rightItem, false);
            if (TwoHanded(item)) UnequipItem(m_leftItem, false);
            m_rightItem = item;
        }
        item.m_equipped = true;
        SetupEquipment();
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true) {
        if (item == null || !IsItemEquiped(item)) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_trinketItem == item) m_trinketItem = null;
        item.m_equipped = false;
        if (triggerEquipEffects) SetupEquipment();
    }

    /// <summary>Brings the status effects of the equipped items in line with the equipment.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void SetupEquipment() {
        var wanted = Equipped().Select(i => i.m_shared.m_equipStatusEffect).Where(e => e).ToList();
        foreach (var effect in m_equipmentStatusEffects.ToArray())
            if (!wanted.Exists(w => w.NameHash() == effect.NameHash())) {
                m_seman.RemoveStatusEffect(effect.NameHash());
                m_equipmentStatusEffects.Remove(effect);
            }
        foreach (var effect in wanted)
            if (!m_equipmentStatusEffects.Exists(e => e.NameHash() == effect.NameHash()))
                m_equipmentStatusEffects.Add(m_seman.AddStatusEffect(effect));
    }
}

public class Player : Humanoid {
    public static Player m_localPlayer;

    public class Food {
        public ItemDrop.ItemData m_item;
        public float m_time, m_health, m_stamina, m_eitr;

        /// <summary>A meal can be eaten again once half of its time has passed.</summary>
        public bool CanEatAgain() => m_time < m_item.m_shared.m_foodBurnTime / 2f;
    }

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public float m_baseHP = 25f, m_baseStamina = 50f, m_staminaRegen = 6f, m_eitrRegen = 2f, m_adrenalineDecay = 1f;
    public bool m_noPlacementCost;
    readonly List<Food> m_foods = new List<Food>();
    string m_playerName = "";
    long m_playerID;
    float m_stamina = 50f, m_eitr, m_adrenaline;
    CraftingStation m_currentStation;

    protected override void Awake() {
        m_health = m_baseHP;
        base.Awake();
    }

    protected override void OnDestroy() {
        base.OnDestroy();
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public void SetLocalPlayer() => m_localPlayer = this;

    /// <summary>Names the character; its id is a hash of the name: the same in every process, and other than the session uid of that name.</summary>
    public void SetPlayerID(string playerName) {
        m_playerName = playerName;
        // The game's SetPlayerID takes the id from its caller together with the name; here the id
        // is only derived from the name.
        m_playerID = StandIn.Network.Hash64("character of " + playerName);
    }

    public string GetPlayerName() => m_playerName;
    public long GetPlayerID() => m_playerID;
    public override bool IsPlayer() => true;
    public Skills GetSkills() => GetComponent<Skills>();
    public List<Food> GetFoods() => m_foods;
    public Heightmap.Biome GetCurrentBiome() => Heightmap.FindBiome(transform.position);
    public bool InInterior() => transform.position.y > 3000f;
    public bool InIntro() => false;
    public bool NoCostCheat() => m_noPlacementCost;

    public override float GetMaxHealth() => m_baseHP + m_foods.Sum(f => f.m_health);
    public float GetStamina() => m_stamina;
    public float GetMaxStamina() => m_baseStamina + m_foods.Sum(f => f.m_stamina);
    public float GetEitr() => m_eitr;
    public float GetMaxEitr() => m_foods.Sum(f => f.m_eitr);
    public float GetAdrenaline() => m_adrenaline;
    public float GetMaxAdrenaline() => m_trinketItem != null ? m_trinketItem.m_shared.m_maxAdrenaline : 0f;
    public void AddStamina(float v) => m_stamina = Mathf.Clamp(m_stamina + v, 0f, GetMaxStamina());
    public void AddEitr(float v) => m_eitr = Mathf.Clamp(m_eitr + v, 0f, GetMaxEitr());
    public void AddAdrenaline(float v) => m_adrenaline = Mathf.Clamp(m_adrenaline + v, 0f, GetMaxAdrenaline());

    /// <summary>Eats a meal or drinks a potion from the bag; false when this meal cannot be eaten yet or three meals are still fresh.</summary>
    public bool EatFood(ItemDrop.ItemData item) {
        if (item == null || !m_inventory.ContainsItem(item) || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable) return false;
        if (item.m_shared.m_food > 0f || item.m_shared.m_foodStamina > 0f || item.m_shared.m_foodEitr > 0f) {
            var same = m_foods.Find(f => f.m_item.m_shared.m_name == item.m_shared.m_name);
            if (same != null && !same.CanEatAgain()) return false;
            if (same == null && m_foods.Count >= 3) {
                same = m_foods.Find(f => f.CanEatAgain());
                if (same == null) return false;
                m_foods.Remove(same);
                same = null;
            }
            if (same == null) m_foods.Add(same = new Food());
            same.m_item = item.Clone();
            same.m_item.m_stack = 1;
            same.m_time = item.m_shared.m_foodBurnTime;
            same.m_health = item.m_shared.m_food;
            same.m_stamina = item.m_shared.m_foodStamina;
            same.m_eitr = item.m_shared.m_foodEitr;
        }
        if (item.m_shared.m_consumeStatusEffect) m_seman.AddStatusEffect(item.m_shared.m_consumeStatusEffect, true);
        m_inventory.RemoveItem(item, 1);
        return true;
    }

    public void SetCraftingStation(CraftingStation station) => m_currentStation = station;
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public PieceTable GetBuildTool() => m_rightItem?.m_shared.m_buildPieces;

    /// <summary>The enabled recipes that can be made at the current station (or anywhere, for those needing none).</summary>
    public void GetAvailableRecipes(ref List<Recipe> available) {
        available.Clear();
        if (!ObjectDB.instance) return;
        // Known recipes are not checked here. The game lists only recipes the player has learned,
        // unless the no-cost cheat is on.
        foreach (var recipe in ObjectDB.instance.m_recipes)
            if (recipe.m_enabled && recipe.m_item && RequiredCraftingStation(recipe, 1, false)) available.Add(recipe);
    }

    /// <summary>Whether the current station is the one the recipe needs (and of a high enough level when checked).</summary>
    public bool RequiredCraftingStation(Recipe recipe, int qualityLevel, bool checkStationLevel) {
        var required = recipe.GetRequiredStation(qualityLevel);
        if (!required) return true;
        if (!m_currentStation || m_currentStation.m_name != required.m_name) return false;
        return !checkStationLevel || m_currentStation.GetLevel() >= recipe.GetRequiredStationLevel(qualityLevel);
    }

    /// <summary>Whether the bag holds each requirement for the amount of crafts (the discovery check: at least one of each).</summary>
    public bool HaveRequirements(Recipe piece, bool discover, int qualityLevel, int amount = 1) {
        // Only the bag is checked here. The game's HaveRequirements also checks the crafting
        // station, and for discovery it looks at materials the player has ever known rather than
        // those held.
        foreach (var requirement in piece.m_resources) {
            if (!requirement.m_resItem) continue;
            var name = requirement.m_resItem.m_itemData.m_shared.m_name;
            var need = discover ? 1 : requirement.GetAmount(qualityLevel) * amount;
            var have = m_inventory.CountItems(name);
            if (piece.m_requireOnlyOneIngredient) { if (have >= need) return true; }
            else if (have < need) return false;
        }
        return !piece.m_requireOnlyOneIngredient;
    }

    /// <summary>For a recipe needing one of its ingredients: the first stack that covers the amount.</summary>
    public ItemDrop.ItemData GetFirstRequiredItem(Inventory inventory, Recipe recipe, int qualityLevel, out int amount, out int extraAmount, int craftMultiplier) {
        foreach (var requirement in recipe.m_resources) {
            if (!requirement.m_resItem) continue;
            var need = requirement.GetAmount(qualityLevel) * craftMultiplier;
            var item = inventory.GetAllItems().Find(i => i.m_shared.m_name == requirement.m_resItem.m_itemData.m_shared.m_name && i.m_stack >= need);
            if (item == null) continue;
            amount = need;
            extraAmount = requirement.m_extraAmountOnlyOneIngredient;
            return item;
        }
        amount = extraAmount = 0;
        return null;
    }

    /// <summary>Shows a message on the HUD.</summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) {
        if (MessageHud.instance) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    internal void OnHit(HitData hit) => AddAdrenaline(2f);

    protected override void OnDamaged(HitData hit) => AddAdrenaline(2f);

    /// <summary>Whether the player's own controls act: not dead, no menu, inventory, console or large map open, no pin being named.</summary>
    bool TakeInput() => !IsDead() && !GameCamera.ScreenOpen() && !Minimap.InTextInput();

    /// <summary>Each frame: meals burn down, status effects run, stamina and eitr refill, adrenaline fades, a station left behind is let go.</summary>
    public new void Update() {
        var dt = Time.deltaTime;
        base.Update();
        foreach (var food in m_foods.ToArray()) {
            food.m_time -= dt;
            if (food.m_time <= 0f) m_foods.Remove(food);
        }
        SetHealth(m_hp);
        // Stamina refills every frame in this stub. In the game it starts refilling only after a
        // delay since it was last spent.
        AddStamina(m_staminaRegen * dt);
        AddEitr(m_eitrRegen * dt);
        AddAdrenaline(-m_adrenalineDecay * dt);
        if (m_currentStation && !m_currentStation.CheckUsable(this, false)) m_currentStation = null;
    }
}

public class PlayerController : MonoBehaviour {
    Player m_character;

    void Awake() => m_character = GetComponent<Player>();

    /// <summary>Whether movement and look input reach the character.</summary>
    bool TakeInput(bool look) => m_character && m_character == Player.m_localPlayer && !m_character.IsDead() &&
        !Menu.IsActive() && !Console.IsVisible() && (look || !InventoryGui.IsVisible()) && !Minimap.InTextInput();
}
