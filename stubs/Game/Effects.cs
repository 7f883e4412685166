// Stand-in for the game's skills and status effects: Skills, StatusEffect, SE_Stats, SEMan.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Skills : MonoBehaviour {
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed, Pickaxes, Crossbows, Run, Fishing, Farming, All = 999 }

    public class Skill {
        public float m_level;
    }

    Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    /// <summary>The learned skill, learned at level 0 on first use.</summary>
    public Skill GetSkill(SkillType skillType) {
        if (!m_skillData.TryGetValue(skillType, out var skill))
            m_skillData[skillType] = skill = new Skill();
        return skill;
    }

    public float GetSkillLevel(SkillType skillType) => m_skillData.TryGetValue(skillType, out var skill) ? skill.m_level : 0f;
}

public class StatusEffect : ScriptableObject {
    public new string m_name = "";
    public Sprite m_icon;
    public bool m_flashIcon, m_cooldownIcon;
    public float m_ttl, m_time;
    public bool m_hidden;
    public Character m_character;

    public virtual void Setup(Character character) => m_character = character;

    public virtual void UpdateStatusEffect(float dt) => m_time += dt;

    public virtual bool IsDone() => m_ttl > 0f && m_time >= m_ttl;

    public float GetRemaningTime() => m_ttl - m_time;

    public virtual void ModifySkillLevel(Skills.SkillType skill, ref float level) { }

    public virtual void OnDamaged(HitData hit, Character attacker) { }

    /// <summary>The remaining time shown under the icon: "1:05" from a minute, "42s" below.</summary>
    public virtual string GetIconText() {
        if (m_ttl <= 0f) return "";
        var left = Mathf.CeilToInt(Mathf.Max(0f, GetRemaningTime()));
        return left >= 60 ? $"{left / 60}:{left % 60:00}" : left + "s";
    }

    /// <summary>A hash of the asset name that is the same in every process.</summary>
    public int NameHash() => StandIn.Network.Hash(name);

    public StatusEffect Clone() => (StatusEffect)CopyAsset();
}

public class SE_Stats : StatusEffect {
    public float m_healthUpFront, m_staminaUpFront, m_eitrUpFront, m_eitrOverTime;
    public float m_eitrRegenMultiplier = 1f, m_damageModifier = 1f;
    public Skills.SkillType m_skillLevel, m_skillLevel2, m_raiseSkill, m_modifyAttackSkill;
    public float m_skillLevelModifier, m_skillLevelModifier2, m_raiseSkillModifier;

    /// <summary>Potions act at once: the up-front health, stamina and eitr.</summary>
    public override void Setup(Character character) {
        base.Setup(character);
        if (m_healthUpFront > 0f) character.Heal(m_healthUpFront);
        if (character is Player player) {
            if (m_staminaUpFront > 0f) player.AddStamina(m_staminaUpFront);
            if (m_eitrUpFront > 0f) player.AddEitr(m_eitrUpFront);
        }
    }

    public override void ModifySkillLevel(Skills.SkillType skill, ref float level) {
        if (m_skillLevel == Skills.SkillType.All || m_skillLevel == skill) level += m_skillLevelModifier;
        if (m_skillLevel2 == Skills.SkillType.All || m_skillLevel2 == skill) level += m_skillLevelModifier2;
    }
}

/// <summary>A character's active status effects, advanced by its Update.</summary>
public class SEMan {
    readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    Character m_character;

    public SEMan(Character character) { m_character = character; }

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(s => s.NameHash() == nameHash);

    /// <summary>Starts an effect (a copy of the asset); one already running is restarted when resetTime is set.</summary>
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false) {
        var running = GetStatusEffect(statusEffect.NameHash());
        if (running) {
            if (resetTime) running.m_time = 0f;
            return running;
        }
        var effect = statusEffect.Clone();
        effect.name = statusEffect.name;
        m_statusEffects.Add(effect);
        effect.Setup(m_character);
        return effect;
    }

    public bool RemoveStatusEffect(int nameHash) => m_statusEffects.RemoveAll(s => s.NameHash() == nameHash) > 0;

    public void Update(float dt) {
        foreach (var effect in m_statusEffects.ToArray()) {
            effect.UpdateStatusEffect(dt);
            if (effect.IsDone()) m_statusEffects.Remove(effect);
        }
    }

    public void ModifySkillLevel(Skills.SkillType skill, ref float level) {
        foreach (var effect in m_statusEffects) effect.ModifySkillLevel(skill, ref level);
    }

    /// <summary>Told of every hit the character takes, before its health changes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDamaged(HitData hit, Character attacker) {
        foreach (var effect in m_statusEffects) effect.OnDamaged(hit, attacker);
    }
}
