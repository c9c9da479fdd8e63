// Stand-in for the game's status effects and item database (the game can't be had here): an effect
// added to a character is a copy that is set up for it, counts down each frame and ends.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    protected float m_time;
    protected Character m_character;

    public virtual void Setup(Character character) => m_character = character;
    public virtual string GetTooltipString() => m_tooltip;
    public virtual string GetIconText() => "";
    public float GetRemaningTime() => m_ttl - m_time;
    public int NameHash() => name.GetStableHashCode();
    public bool IsDone() => m_ttl > 0f && m_time >= m_ttl;
    public void UpdateStatusEffect(float dt) => m_time += dt;
    internal StatusEffect Clone() => (StatusEffect)MemberwiseClone();
}

public class SE_Stats : StatusEffect
{
    public float m_addMaxCarryWeight;
    public float m_speedModifier;
    public float m_healthRegenMultiplier = 1f;
    public float m_staminaRegenMultiplier = 1f;
    public float m_eitrRegenMultiplier = 1f;
}

public class SEMan
{
    private readonly Character m_character;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character)
    {
        m_character = character;
    }

    /// <summary>Adds a copy of the effect, set up for this character; with resetTime, a running one starts over as the new copy.</summary>
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int variant = -1)
    {
        StatusEffect existing = GetStatusEffect(statusEffect.NameHash());
        if (existing != null)
        {
            if (!resetTime)
            {
                return existing;
            }
            m_statusEffects.Remove(existing);
        }
        StatusEffect copy = statusEffect.Clone();
        m_statusEffects.Add(copy);
        copy.Setup(m_character);
        return copy;
    }

    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;

    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(effect => effect.NameHash() == nameHash);

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    public void Update(float dt)
    {
        foreach (var effect in m_statusEffects.ToArray())
        {
            effect.UpdateStatusEffect(dt);
            if (effect.IsDone())
            {
                m_statusEffects.Remove(effect);
            }
        }
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
    }

    /// <summary>Takes the other database's contents in place of its own.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);
    }

    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.Find(effect => effect.NameHash() == nameHash);
}
