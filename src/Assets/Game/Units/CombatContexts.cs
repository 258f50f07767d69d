using UnityEngine;

namespace Phalanx.Units
{
    /// <summary>
    /// THE UNIT-CONTEXT COMBAT API: every combat event fills a context object; the character's layers
    /// process it in order and may adjust the fields they are allowed to write.
    /// </summary>

    /// <summary>"Can this unit use the ability?" Memory/stamina spending is deferred until execution.
    /// A layer (e.g. StatusEffectLayer) sets IsSilenced to block it.</summary>
    public class AbilityUseContext
    {
        public string AbilityId;       // which ability the user is asking about
        public bool IsInSpellbook;      // present in this unit's spellbook
        public bool IsSilenced;         // a layer can flip this (silence/seal statuses)
        /// <summary>
        /// Both must hold: silence blocks even spellbook abilities, and clearing IsSilenced cannot
        /// grant an ability outside the spellbook.
        /// </summary>
        public bool CanUse => IsInSpellbook && !IsSilenced; // memory/stamina spend is deferred to execution.
    }

    /// <summary>CT accrual context. Layers may slow or speed up the accrual multiplier.</summary>
    public class CtAccrualContext
    {
        public float SpeedMult = 1f;
    }

    /// <summary>Attacker context: dealer layers adjust the outgoing FinalDamage.</summary>

    public class DamageDealContext
    {
        public DamagePacket Packet;
        public AbilityCategory Category;
        public CombatStat ScaleStat;
        public float FinalDamage;   // what dealer layers would change

        // Non-blockable attack accuracy hook. 1 changes nothing; a buff, debuff, status, or
        // equipment layer can adjust the non-blockable direct hit's final health damage.
        public float AccuracyModifier = 1f;
    }

    /// <summary>One hit's payload: its elements, category, the defender's guard stat, base magnitude and source tile.</summary>
    public class DamagePacket
    {
        public ElementFlags Elements;
        public AbilityCategory Category;
        public CombatStat GuardStat;
        public float BaseMagnitude;
        public Vector2Int SourceCoord;
    }

    /// <summary>Defender context. Layers mutate it: element mitigation/immunity, passive chance-defense
    /// REQUESTS (no rolls — the shell rolls), and the defender's resource pass. The shell applies the final damage.</summary>

    public class DamageReceiveContext
    {
        public DamagePacket Packet;
        public FacingRelation FacingRelation;
        /// <summary>0..1: defender's stamina ÷ its MAX stamina.</summary>
        public float DefenderStaminaRatio;
        public float IncomingDamage;
        public float FlatReduction;
        public float FinalDamage;
        public float MitigatedAmount;
        public float BlockedAmount;
        public int Prevented;  // the amount of damage prevented

        // Chance-defense requests and their stamina costs; the shell rolls them.
        public int DodgeChance;
        public int CounterChance;
        public int BlockChance;
        public int BlockAmount;
        public int DodgeStaminaCost;
        public int CounterStaminaCost;
        public int BlockStaminaCost;
        public bool WasDodged;   // dodged. (avoid and dodging are one)
        public bool WasCountered; // the hit was countered
        public bool WasBlocked;   // a full blocked hit
        public bool WasPartiallyBlocked; // The block check passed but only part of the soak is available
        public bool WasReflected; // the hit was reflected
        public bool WasAbsorbed;   // the element was absorbed
        public bool WasImmune;     // the element was immune

        /// <summary>Mitigation multiplier applied on top of the flat-reduced damage; status layers multiply into it.</summary>
        public float MitigationMultiplier = 1f;
        /// <summary>Element multiplier (weakness → higher, resist → lower); element layers multiply into it.</summary>
        public float ElementMultiplier = 1f;
        /// <summary>FinalDamage = (Incoming − Flat) × Element × Mitigation multipliers; MitigatedAmount = what that removed.
        /// Call again after editing the inputs.</summary>
        public void Recompute()
        {
            // Flat reduction comes first and is clamped at zero, so multipliers never act on a
            // negative amount. Example: incoming 100, flat 20, element 1.5, mitigation 0.5 gives
            // 80 × 0.75 = 60 final and 40 mitigated.
            float preMit = Mathf.Max(0f, IncomingDamage - FlatReduction);
            FinalDamage = preMit * ElementMultiplier * MitigationMultiplier;
            // If multipliers raise damage above incoming (weakness 2 on 100 gives 200), this
            // clamps to 0 instead of going negative.
            MitigatedAmount = Mathf.Max(0f, IncomingDamage - FinalDamage);
        }
        /// <summary>How much of FinalDamage the BlockAmount would soak on top of the flat reduction.</summary>
        public float BlockedPreview()
        {
            // This reads FinalDamage as last computed, so Recompute must run first. Continuing the
            // example with BlockAmount 30: (100 − 50) × 0.75 = 37.5, so the preview is 60 − 37.5 =
            // 22.5.
            float preMit = Mathf.Max(0f, IncomingDamage - (FlatReduction + BlockAmount)) * ElementMultiplier * MitigationMultiplier;
            return Mathf.Max(0f, FinalDamage - preMit);
        }
    }

    /// <summary>Context for healing received by members. No clamps here; the shell applies the amount.
    /// A layer may set InvertToDamage to turn the restoration into damage.</summary>
    public class HealReceiveContext
    {
        public EffectType Kind; // Health (Heal) or Stamina (Restore)
        public int Amount;
        public bool InvertToDamage; // the effect is inverted into damage
    }

    /// <summary>The caster's MEMORY-POINTS context: the in-battle pool of "memory points" a unit spends to act.
    /// Base value: 6; layers may modify it.</summary>
    public class MemoryContext
    {
        public const int Base = 6;

        public int Memory = Base;                     // the caster's usable memory this turn — layers may modify
    }

    /// <summary>Combatant MOVEMENT context — layers modify the move range, jump height, cost and movement mode.</summary>

    public class MovementContext
    {
        /// <summary>Base tiles this unit may move; a layer may still modify via Query.</summary>
        public int MoveRange;
        public int JumpHeight;
        public int StaminaCost;
        /// <summary>The movement mode in use. The highest priority offer wins unless an equipped mode was offered.</summary>
        public MovementModeSO Mode { get; private set; }
        /// <summary>
        /// EffectiveMoveRange truncates toward zero: 5 × 1.5 = 7.5 gives 7, and 3 × 0.3 gives 0.
        /// </summary>
        public float RangeMultiplier = 1f;
        /// <summary>MoveRange after the range multiplier; the composer reads this.</summary>
        public int EffectiveMoveRange => (int)(MoveRange * RangeMultiplier);
        /// <summary>A layer's vote for this unit's movement mode. RESIDENT layers (passive/status) only
        /// win on priority; the character's EQUIPPED mode goes through OfferEquipped, which
        /// always wins.</summary>
        public void Offer(MovementModeSO mode)
        {
            // Once an equipped mode is set, resident offers are ignored whatever their priority.
            if (mode == null || _equipped) return;
            // The comparison is strictly greater, so on equal priority the earlier offer keeps the
            // slot and layer order decides ties. The first non-null offer always lands because
            // Mode starts null.
            if (Mode == null || mode.Priority > _offeredPriority) { Mode = mode; _offeredPriority = mode.Priority; }
        }
        /// <summary>The character's equipped movement mode — authoritative over resident offers.</summary>
        public void OfferEquipped(MovementModeSO mode)
        {
            if (mode == null) return;
            // If called twice, the last equipped mode wins. _offeredPriority is not updated, which
            // is harmless since Offer returns early from now on.
            Mode = mode;
            _equipped = true;
        }
        bool _equipped;
        int _offeredPriority = int.MinValue;
    }

    /// <summary>
    /// StatusApply context. A layer sets CanApply=false to block the status; a layer that needs a different
    /// duration may override it before the shell applies it.
    /// </summary>
    public class StatusApplyContext
    {
        public string StatusId;     // the STATUS being applied TO the target unit
        public bool CanApply = true;      // a layer (immunity item, legendary fight, leader-immunity) sets this false
        /// <summary>
        /// 0 also replaces, giving a zero-tick duration. Only negative values keep the incoming
        /// ticks.
        /// </summary>
        public int  DurationOverride = -1; // > -1 replaces incoming ticks so duration is policy, not fixed code
    }

    /// <summary>Upkeep context — at the start of a unit's turn: what it recovers and whether it may act or move.
    /// </summary>

    public class TurnStartContext
    {
        public int HpRecovery;
        public int PassiveStaminaRecovery = 10; // the context's default packet; layers raise it.
        public bool CanAct = true;  // a layer sets this false to make the unit forgo acting
        public bool CanMove = true; // a layer (e.g. Rooted) sets this false
    }
}
