/*
 * Helpers for equipment-driven display. EitrFlask shows the eitr gauge when the reserve holds any
 * eitr or capacity. Otherwise it scans the player's equipped items for magic traits and caches the
 * answer for one player for up to one second of unscaled time. A Harmony postfix on
 * Humanoid.SetupEquipment expires that cache when the cached player's equipment is set up again.
 * EquipmentSkills lists the skills an item trains and builds a localized level line that includes
 * status-effect modifiers.
 */
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace PlayerMapLayers;

/// <summary>Shows the eitr gauge when the player has eitr or has magic equipment equipped.</summary>
[HarmonyPatch(typeof(Humanoid), "SetupEquipment")]
internal static class EitrFlask
{
    /// <summary>
    /// One shared cache: asking about a different player overwrites it and forces a rescan.
    /// </summary>
    private static Player _owner;
    private static float _refresh;
    private static bool _mageGear;

    /// <summary>
    /// Negative infinity makes the next Visible call for this player rescan at once.
    /// </summary>
    private static void Postfix(Humanoid __instance) { if (__instance == _owner) _refresh = float.NegativeInfinity; }

    internal static bool Visible(Player player, GaugeReserve reserve)
    {
        if (reserve.Capacity > 0f || reserve.Current > 0f) return true;
        if (!player) return false;
        if (_owner == player && Time.unscaledTime < _refresh) return _mageGear;
        // The cache is stamped before scanning, and _mageGear starts false so a missing inventory
        // yields false.
        _owner = player; _refresh = Time.unscaledTime + 1f; _mageGear = false;
        Inventory inventory = player.GetInventory();
        if (inventory != null)
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                if (item != null && item.m_equipped && MagicEquipment(item.m_shared)) { _mageGear = true; break; }
        return _mageGear;
    }

    private static bool Sorcery(Skills.SkillType skill)
    { return skill is Skills.SkillType.ElementalMagic or Skills.SkillType.BloodMagic; }

    private static bool UsesEitr(Attack attack)
    {
        return attack != null && (attack.m_attackEitr > 0f || attack.m_drawEitrDrain > 0f ||
            attack.m_reloadEitrDrain > 0f || attack.m_attackEitrAdd > 0f);
    }

    private static bool MagicBonus(StatusEffect effect)
    {
        if (effect is not SE_Stats stats) return false;
        // && binds tighter than ||, so each skill test is paired only with its own modifier.
        return stats.m_eitrRegenMultiplier > 1f || stats.m_eitrUpFront > 0f || stats.m_eitrOverTime > 0f ||
            Sorcery(stats.m_skillLevel) && stats.m_skillLevelModifier > 0f ||
            Sorcery(stats.m_skillLevel2) && stats.m_skillLevelModifier2 > 0f ||
            Sorcery(stats.m_raiseSkill) && stats.m_raiseSkillModifier > 0f ||
            Sorcery(stats.m_modifyAttackSkill) && stats.m_damageModifier > 1f;
    }

    internal static bool MagicEquipment(ItemDrop.ItemData.SharedData data)
    {
        return data != null && (Sorcery(data.m_skillType) || data.m_eitrRegenModifier > 0f ||
            UsesEitr(data.m_attack) || UsesEitr(data.m_secondaryAttack) ||
            MagicBonus(data.m_equipStatusEffect) || MagicBonus(data.m_setStatusEffect));
    }
}

/// <summary>Skills an item trains, and the owner's level line for one skill.</summary>
internal static class EquipmentSkills
{
    /// <summary>
    /// Reads the private m_skillData dictionary directly to get raw learned levels.
    /// </summary>
    private static readonly AccessTools.FieldRef<Skills, Dictionary<Skills.SkillType, Skills.Skill>> Learned =
        AccessTools.FieldRefAccess<Skills, Dictionary<Skills.SkillType, Skills.Skill>>("m_skillData");

    internal static void Collect(ItemDrop.ItemData item, List<Skills.SkillType> result)
    {
        result.Clear();
        ItemDrop.ItemData.SharedData data = item.m_shared;
        // Shields train only Blocking, fishing rods only Fishing, and items that are neither tools
        // nor weapons train nothing.
        if (data.m_itemType == ItemDrop.ItemData.ItemType.Shield) { result.Add(Skills.SkillType.Blocking); return; }
        if (data.m_itemType != ItemDrop.ItemData.ItemType.Tool && !item.IsWeapon()) return;
        if (data.m_animationState == ItemDrop.ItemData.AnimationState.FishingRod) { result.Add(Skills.SkillType.Fishing); return; }
        // Build tools add their build skill and their placement-durability skill.
        if (data.m_buildPieces)
        {
            Add(data.m_buildPieces.m_skill, result);
            Add(data.m_placementDurabilitySkill, result);
        }
        if (data.m_attack is { } primary && item.HavePrimaryAttack()) CollectAttack(primary, item, data, result);
        if (data.m_secondaryAttack is { } secondary && item.HaveSecondaryAttack()) CollectAttack(secondary, item, data, result);
    }

    private static void CollectAttack(Attack attack, ItemDrop.ItemData item, ItemDrop.ItemData.SharedData data, List<Skills.SkillType> result)
    {
        // The item's own skill counts only for items without build pieces, and then only when the
        // item is a weapon or the attack hits destructibles.
        if (data.m_buildPieces == null && (item.IsWeapon() || attack.m_skillHitType != DestructibleType.None))
            Add(data.m_skillType, result);
        if (attack.m_specialHitType != DestructibleType.None) Add(attack.m_specialHitSkill, result);
        if (attack.m_harvest) Add(Skills.SkillType.Farming, result);
    }

    private static void Add(Skills.SkillType skill, List<Skills.SkillType> result)
    {
        // None and All are never listed, and repeats are skipped, so the list keeps the order
        // skills were first met.
        if (skill is Skills.SkillType.None or Skills.SkillType.All || result.Contains(skill)) return;
        result.Add(skill);
    }

    internal static string LevelLine(Player owner, Skills.SkillType type)
    {
        Skills skills = owner.GetSkills();
        // An unlearned skill counts as level 0.
        float level = Learned(skills).TryGetValue(type, out Skills.Skill skill) ? skill.m_level : 0f, modified = level;
        owner.GetSEMan().ModifySkillLevel(type, ref modified);
        // Example: level 20.7 raised to 23.2 gives floor 20 and delta 3, shown as "(+3)".
        int floor = Mathf.FloorToInt(level), delta = Mathf.FloorToInt(modified) - floor;
        string line = Localization.instance.Localize("$skill_" + type.ToString().ToLowerInvariant()) +
            " · " + string.Format(L10n.Culture(L10n.Current), L10n.Pick("Level {0}", "Niv. {0}"), floor);
        // "+0;-0" prints an explicit sign for either direction, and the line has no suffix when
        // the delta is zero.
        return delta == 0 ? line : line + " (" + delta.ToString("+0;-0", CultureInfo.InvariantCulture) + ")";
    }
}
