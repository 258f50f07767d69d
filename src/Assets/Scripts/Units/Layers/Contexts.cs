/*
 * Immutable payload structs that describe what happened to units in combat, status handling,
 * reactions and progression, and every field is set once in its constructor. Most of them only
 * copy their arguments. UnitDamagedEvent is the exception: it reads the resolved
 * DamageReceiveContext and turns its block, prevention and mitigation figures into non-negative
 * whole numbers. It also copies the flags, the facing relation, the elements and the element
 * multiplier from that context.
 */
using UnityEngine;

namespace Phalanx.Units
{
    /// <summary>
    /// Published to the EventBus after a unit takes damage. Carries the
    /// resolved outcome — how much actually got through after element
    /// multipliers, blocking and mitigation — so combat-log and
    /// floating-number consumers don't have to duplicate any of that math.
    /// </summary>
    public readonly struct UnitDamagedEvent
    {
        public readonly Unit Target;
        public readonly Unit Source;
        /// <summary>
        /// Amount comes from the caller rather than from the context, so it is whatever final
        /// figure the caller hands in, separate from the Blocked, Prevented and Mitigated
        /// breakdown.
        /// </summary>
        public readonly int Amount;
        public readonly int Blocked;
        public readonly int Prevented;
        public readonly int Mitigated;
        public readonly bool WasAbsorbed;
        public readonly bool WasImmune;
        public readonly bool WasBlocked;
        public readonly bool WasCrit;
        public readonly FacingRelation FacingRelation;
        public readonly ElementFlags Element;
        /// <summary>Element multiplier after every element pass (resist/weakness/immune).</summary>
        public readonly float Effectiveness;
        /// <summary>
        /// Cause defaults to null when the caller gives no label for the damage source.
        /// </summary>
        public readonly string Cause;

        /// <summary>
        /// wasCrit and cause are optional and default to false and null. The remaining outcome
        /// fields are all read from ctx, so ctx must be non-null even though its Packet may be
        /// null.
        /// </summary>
        public UnitDamagedEvent(Unit target, Unit source, int amount,
                                DamageReceiveContext ctx,
                                bool wasCrit = false, string cause = null)
        {
            Target = target;
            Source = source;
            Amount = amount;
            // BlockedAmount is a float, so it is rounded and then clamped at zero. For example,
            // 7.6 becomes 8, while -3.4 rounds to -3 and is then raised to 0.
            Blocked = Mathf.Max(0, Mathf.RoundToInt(ctx.BlockedAmount));
            // Prevented is already an integer, so it is only clamped and not rounded.
            Prevented = Mathf.Max(0, ctx.Prevented);
            // MitigatedAmount is treated like BlockedAmount: rounded to the nearest integer, then
            // raised to 0 if negative.
            Mitigated = Mathf.Max(0, Mathf.RoundToInt(ctx.MitigatedAmount));
            WasAbsorbed = ctx.WasAbsorbed;
            WasImmune = ctx.WasImmune;
            WasBlocked = ctx.WasBlocked;
            WasCrit = wasCrit;
            FacingRelation = ctx.FacingRelation;
            // A context with no packet reports ElementFlags.None instead of dereferencing a null
            // packet.
            Element = ctx.Packet != null ? ctx.Packet.Elements : ElementFlags.None;
            // RaceLayer multiplies this value by 2 for each weak element bit and by 0.5 for each
            // resisted bit, and sets it to 0 on immunity. For example, a Fire|Frost packet against
            // a unit weak to Fire and resistant to Frost leaves it unchanged (2 × 0.5 = 1).
            Effectiveness = ctx.ElementMultiplier;
            Cause = cause;
        }
    }

    /// <summary>Published when a unit receives healing (the final number, what actually landed).</summary>
    public readonly struct UnitHealedEvent
    {
        public readonly Unit Target;
        public readonly int Amount;
        public readonly bool WasCrit;

        public UnitHealedEvent(Unit target, int amount, bool wasCrit = false)
        {
            Target = target;
            Amount = amount;
            WasCrit = wasCrit;
        }
    }

    /// <summary>Published when a hostile attack packet resolved as a miss.</summary>
    public readonly struct UnitMissedEvent
    {
        public readonly Unit Target;
        public readonly Unit Source;

        public UnitMissedEvent(Unit target, Unit source)
        {
            Target = target;
            Source = source;
        }
    }

    /// <summary>Published when a hostile attack packet was dodged.</summary>
    public readonly struct UnitDodgedEvent
    {
        public readonly Unit Target;
        public readonly Unit Source;

        public UnitDodgedEvent(Unit target, Unit source)
        {
            Target = target;
            Source = source;
        }
    }

    /// <summary>Published when a hostile attack packet was countered.</summary>
    public readonly struct UnitCounteredEvent
    {
        public readonly Unit Target;
        public readonly Unit Source;

        public UnitCounteredEvent(Unit target, Unit source)
        {
            Target = target;
            Source = source;
        }
    }

    public readonly struct ClassXpGainedEvent
    {
        public readonly Unit Unit;
        public readonly int Amount;
        /// <summary>
        /// LevelsGained and NewLevel default to 0, so an XP gain that causes no level-up can leave
        /// both out of the constructor call.
        /// </summary>
        public readonly int LevelsGained;
        public readonly int NewLevel;

        public ClassXpGainedEvent(Unit unit, int amount, int levelsGained = 0, int newLevel = 0)
        {
            Unit = unit;
            Amount = amount;
            LevelsGained = levelsGained;
            NewLevel = newLevel;
        }
    }

    public readonly struct AffinityGainedEvent
    {
        public readonly Unit Unit;
        public readonly ElementFlags Element;
        public readonly int Amount;

        public AffinityGainedEvent(Unit unit, ElementFlags element, int amount)
        {
            Unit = unit;
            Element = element;
            Amount = amount;
        }
    }

    public readonly struct SiphonGainedEvent
    {
        public readonly Unit Unit;
        public readonly int Amount;

        public SiphonGainedEvent(Unit unit, int amount)
        {
            Unit = unit;
            Amount = amount;
        }
    }

    public readonly struct UnitDiedEvent
    {
        public readonly Unit Unit;
        public UnitDiedEvent(Unit unit) { Unit = unit; }
    }

    /// <summary>Published when a unit becomes incapacitated.</summary>
    public readonly struct UnitDownedEvent
    {
        public readonly Unit Unit;
        public UnitDownedEvent(Unit unit) { Unit = unit; }
    }

    /// <summary>
    /// Published when an incapacitated-but-not-dead unit comes back into play.
    /// <see cref="Full"/> marks a full recovery.
    /// </summary>
    public readonly struct UnitRecoveredEvent
    {
        public readonly Unit Unit;
        public readonly bool Full;

        public UnitRecoveredEvent(Unit unit, bool full)
        {
            Unit = unit;
            Full = full;
        }
    }

    /// <summary>
    /// StatusAppliedEvent, StatusRemovedEvent and StatusResistedEvent all identify the status by
    /// its name string, and all but StatusRemovedEvent also carry the Unit that caused it.
    /// </summary>
    public readonly struct StatusAppliedEvent
    {
        public readonly Unit Target;
        public readonly string StatusName;
        public readonly int Duration;
        public readonly Unit Source;

        public StatusAppliedEvent(Unit target, string statusName, int duration, Unit source)
        {
            Target = target;
            StatusName = statusName;
            Duration = duration;
            Source = source;
        }
    }

    public readonly struct UnitStatusExpiredEvent
    {
        public readonly Unit Unit;
        /// <summary>
        /// The expiry event identifies the status by an id string, unlike the name used by the
        /// applied, removed and resisted events. Consumers matching expiries against applications
        /// must not assume the two strings are the same.
        /// </summary>
        public readonly string StatusId;

        public UnitStatusExpiredEvent(Unit unit, string statusId)
        {
            Unit = unit;
            StatusId = statusId;
        }
    }

    public readonly struct StatusRemovedEvent
    {
        public readonly Unit Target;
        public readonly string StatusName;

        public StatusRemovedEvent(Unit target, string statusName)
        {
            Target = target;
            StatusName = statusName;
        }
    }

    public readonly struct StatusResistedEvent
    {
        public readonly Unit Target;
        public readonly string StatusName;
        public readonly Unit Source;

        public StatusResistedEvent(Unit target, string statusName, Unit source)
        {
            Target = target;
            StatusName = statusName;
            Source = source;
        }
    }

    /// <summary>Published when the unit reacts to an incoming attack packet.</summary>
    public readonly struct ReactionUsedEvent
    {
        public readonly Unit Reactor;
        public readonly Unit Attacker;
        public readonly string ReactionName;
        /// <summary>
        /// Success separates a reaction that was attempted and failed from one that landed. Both
        /// cases are published with the same reactor, attacker and reaction name.
        /// </summary>
        public readonly bool Success;

        public ReactionUsedEvent(Unit reactor, Unit attacker, string reactionName, bool success)
        {
            Reactor = reactor;
            Attacker = attacker;
            ReactionName = reactionName;
            Success = success;
        }
    }

    /// <summary>Published when a spell is reflected back at its caster.</summary>
    public readonly struct SpellReflectedEvent
    {
        /// <summary>
        /// Reflector is the unit the spell was aimed at. Caster is the unit the spell is sent back
        /// toward.
        /// </summary>
        public readonly Unit Reflector;
        public readonly Unit Caster;
        public readonly string AbilityName;

        public SpellReflectedEvent(Unit reflector, Unit caster, string abilityName)
        {
            Reflector = reflector;
            Caster = caster;
            AbilityName = abilityName;
        }
    }

    /// <summary>Published when a unit crosses an evolution threshold.</summary>
    public readonly struct UnitEvolutionAvailableEvent
    {
        /// <summary>The unit that just crossed the threshold.</summary>
        public readonly Unit Unit;

        public UnitEvolutionAvailableEvent(Unit unit)
        {
            Unit = unit;
        }
    }
}
