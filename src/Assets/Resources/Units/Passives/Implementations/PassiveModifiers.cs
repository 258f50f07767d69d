using UnityEngine;

namespace Phalanx.Units
{
    /// <summary>
    /// Behaviour slots for <see cref="CompositePassiveSO"/>. Each modifier is a
    /// plain [Serializable] type — the author combines 0..N of these on one
    /// passive, which then composes them at runtime.
    /// </summary>
    [System.Serializable]
    public abstract class PassiveModifier
    {
        public virtual void Apply(object context) { }
        public virtual void OnEquip(Unit owner) { }
        public virtual void OnUnequip(Unit owner) { }
        public virtual float StaminaCostMultiplier(AbilityCategory category) => 1f;
        public virtual AbilityEffect OnHitEffect => null;
    }

    /// <summary>Flat and/or element-scoped reduction to incoming damage.</summary>
    [System.Serializable]
    public class DamageReductionModifier : PassiveModifier
    {
        [Min(0)] public int       Flat;
        [Range(0, 100)] public int Percent = 15;
        public ElementFlags       Element; // None = all elements

        public override void Apply(object context)
        {
            if (context is not DamageReceiveContext recv || recv.Packet == null) return;
            if (Element != ElementFlags.None && (recv.Packet.Elements & Element) == 0) return;

            if (Flat > 0)    recv.FlatReduction     += Flat;
            if (Percent > 0) recv.MitigationMultiplier *= 1f - (Percent / 100f);
        }
    }

    /// <summary>Extra damage dealt, optionally gated by element and/or an ability category.</summary>
    [System.Serializable]
    public class BonusDamageModifier : PassiveModifier
    {
        [Min(0)] public int        Flat;
        [Range(0, 200)] public int Percent;
        public ElementFlags        Element; // None = all elements
        public bool                CategoryScoped;
        public AbilityCategory     Category;

        public override void Apply(object context)
        {
            if (context is not DamageDealContext deal) return;
            if (CategoryScoped && deal.Category != Category) return;
            if (Element != ElementFlags.None && (deal.Packet == null || (deal.Packet.Elements & Element) == 0)) return;

            deal.FinalDamage += Flat;
            if (Percent > 0) deal.FinalDamage *= 1f + (Percent / 100f);
        }
    }

    /// <summary>Regenerates HP (and/or restored stamina) at the start of the owner's turn.</summary>
    [System.Serializable]
    public class RegenModifier : PassiveModifier
    {
        [Min(0)] public int HpPerTurn;
        [Min(0)] public int StaminaPerTurn;

        public override void Apply(object context)
        {
            if (context is not TurnStartContext turn) return;
            turn.HpRecovery              += HpPerTurn;
            turn.PassiveStaminaRecovery  += StaminaPerTurn;
        }
    }

    /// <summary>Raises the unit's incoming dodge chance, flat, clamped to 0..100.</summary>
    [System.Serializable]
    public class DodgeBonusModifier : PassiveModifier
    {
        [Range(0, 100)] public int DodgeBonus = 10;

        public override void Apply(object context)
        {
            if (context is not DamageReceiveContext recv) return;
            recv.DodgeChance = UnityEngine.Mathf.Clamp(recv.DodgeChance + DodgeBonus, 0, 100);
        }
    }

    /// <summary>
    /// Passive bonus to one COMBAT STAT (strength/speed/…), additive over the base
    /// <see cref="StatBlock"/> and clamped at 0 — the same modifier slot as
    /// <see cref="DamageReductionModifier"/> and <see cref="DodgeBonusModifier"/>, so
    /// compose it on a <see cref="CompositePassiveSO"/> alongside them.
    /// </summary>
    [System.Serializable]
    public class StatBoostModifier : PassiveModifier
    {
        public CombatStat Stat   = CombatStat.Strength;
        public int        Amount = 1;

        /// <summary>Equipping the passive raises the stat; unequipping removes it. Runtime
        /// unit state, so no asset mutation. The <see cref="Unit"/> resolves to its
        /// <see cref="ResourceLayer"/> (the resources layer owns stat-derived values).</summary>
        public override void OnEquip(Unit owner)   => owner?.State.Resources.AddStatBonus(Stat,  Amount);
        public override void OnUnequip(Unit owner) => owner?.State.Resources.AddStatBonus(Stat, -Amount);
    }

    /// <summary>Discounts an ability category's stamina cost by a percentage.</summary>
    [System.Serializable]
    public class StaminaCostReductionModifier : PassiveModifier
    {
        [Range(0, 100)] public int     Percent = 10;
        public bool                    CategoryScoped;
        public AbilityCategory         Category;

        // Discount on an ability's stamina cost, limited to Category when scoped.
        public override float StaminaCostMultiplier(AbilityCategory category)
            => (CategoryScoped && category != Category) ? 1f : 1f - (Percent / 100f);

        // Discounts the defender's dodge/counter/block stamina costs.
        public override void Apply(object context)
        {
            if (context is not DamageReceiveContext recv) return;
            if (CategoryScoped && Category != AbilityCategory.Defense) return;

            float multiplier = 1f - (Percent / 100f);
            recv.DodgeStaminaCost   = UnityEngine.Mathf.CeilToInt(recv.DodgeStaminaCost   * multiplier);
            recv.CounterStaminaCost = UnityEngine.Mathf.CeilToInt(recv.CounterStaminaCost * multiplier);
            recv.BlockStaminaCost   = UnityEngine.Mathf.CeilToInt(recv.BlockStaminaCost   * multiplier);
        }
    }

    /// <summary>Applies a status effect whenever the owner's ability deals damage.</summary>
    [System.Serializable]
    public class OnHitStatusModifier : PassiveModifier
    {
        public StatusEffectSO Status;
        [Min(0)] public int   Duration;

        public override AbilityEffect OnHitEffect
            => Status == null ? null
               : new ApplyStatusEffect { Status = Status, Duration = Duration };
    }
}
