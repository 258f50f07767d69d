using System;
using UnityEngine;
using Phalanx.Core;
using Phalanx.Units;

namespace Phalanx.Combat
{
    /// <summary>How a battle stands: still going, won or lost.</summary>
    public enum BattleResult { Ongoing, Victory, Defeat }

    /// <summary>Battle has started: every unit is placed and the turn order is set.</summary>
    public readonly struct BattleStartedEvent { }
    /// <summary>Battle has ended; carries the result.</summary>
    public readonly struct BattleEndedEvent
    {
        public readonly BattleResult Result;
        public BattleEndedEvent(BattleResult result) { Result = result; }
    }
    /// <summary>A unit's turn has begun.</summary>
    public readonly struct TurnStartedEvent
    {
        public readonly Unit Unit;
        public readonly int TurnNumber;
        public TurnStartedEvent(Unit unit, int turnNumber) { Unit = unit; TurnNumber = turnNumber; }
    }
    /// <summary>The active unit's turn has ended.</summary>
    public readonly struct TurnEndedEvent
    {
        public readonly Unit Unit;
        public TurnEndedEvent(Unit unit) { Unit = unit; }
    }
    /// <summary>An ability has resolved.</summary>
    public readonly struct AbilityResolvedEvent
    {
        public readonly Unit Caster;
        public readonly AbilityData Ability;
        public AbilityResolvedEvent(Unit caster, AbilityData ability) { Caster = caster; Ability = ability; }
    }
    /// <summary>An ability is being announced: a read-only heads-up. No gameplay state changes here.</summary>
    public readonly struct AbilityAnnouncingEvent
    {
        public readonly Unit Caster;
        public readonly AbilityData Ability;
        public readonly Vector3 ImpactPoint;
        /// <summary>Announcers fire this at the moment their impact-linked feedback should land.</summary>
        public readonly Action OnImpact;
        /// <summary>Subscribers call this to signal that an announcer owns the impact event.</summary>
        public readonly Action ClaimImpact;
        public AbilityAnnouncingEvent(Unit caster, AbilityData ability, Vector3 impactPoint, Action onImpact = null, Action claimImpact = null)
        { Caster = caster; Ability = ability; ImpactPoint = impactPoint; OnImpact = onImpact; ClaimImpact = claimImpact; }
    }
    /// <summary>An ability was used; carries its targets and where it landed.</summary>
    public readonly struct AbilityUsedEvent
    {
        public readonly Unit Caster;
        public readonly AbilityData Ability;
        public readonly Unit[] Targets;
        public readonly Vector3 ImpactPoint;
        public AbilityUsedEvent(Unit caster, AbilityData ability, Unit[] targets, Vector3 impactPoint)
        { Caster = caster; Ability = ability; Targets = targets; ImpactPoint = impactPoint; }
    }
    /// <summary>A charged ability fired; carries the caster, targets and impact point.</summary>
    public readonly struct ChargeFiredEvent
    {
        public readonly Unit Caster;
        public readonly AbilityData Ability;
        public readonly Unit[] Targets;
        public readonly Vector3 ImpactPoint;
        public readonly bool WasExhausted;
        public ChargeFiredEvent(Unit caster, AbilityData ability, Unit[] targets, Vector3 impactPoint, bool wasExhausted)
        { Caster = caster; Ability = ability; Targets = targets; ImpactPoint = impactPoint; WasExhausted = wasExhausted; }
    }
    /// <summary>Read-only combat prediction for UI: expected damage and hit chance.
    /// Published before resolution; no gameplay state changes here.</summary>
    public class CombatPreviewData
    {
        public readonly Unit Defender;
        public readonly int PredictedDamage;
        public readonly int HitPercent;
        // Reaction details, computed before the roll.
        public readonly int DodgeChance;
        public readonly int CounterChance;
        public readonly int BlockChance;
        public readonly int Mitigated;
        public readonly int Blocked;
        public readonly int CritPercent;
        public readonly int MitigationPct;
        public readonly bool ReactionAvailable;
        public readonly bool Immune;
        public CombatPreviewData(Unit defender, int predictedDamage, int hitPercent,
            int dodgeChance = 0, int counterChance = 0, int blockChance = 0, int mitigated = 0, int blocked = 0,
            int critPercent = 0, int mitigationPct = 0, bool reactionAvailable = false, bool immune = false)
        { Defender = defender; PredictedDamage = predictedDamage; HitPercent = hitPercent;
          DodgeChance = dodgeChance; CounterChance = counterChance; BlockChance = blockChance;
          Mitigated = mitigated; Blocked = blocked; CritPercent = critPercent; MitigationPct = mitigationPct;
          ReactionAvailable = reactionAvailable; Immune = immune; }
    }
    /// <summary>Announces a strike preview so the UI can show it and wait.</summary>
    public readonly struct CombatPreviewShownEvent
    {
        public readonly Unit Attacker;
        public readonly Unit Defender;
        public readonly Unit[] Targets;
        public readonly AbilityData Ability;
        public readonly int PredictedDamage;
        public readonly int HitPercent;
        public readonly bool PlayerControlled;
        // Reaction details: the defender may react before the attacker commits.
        public readonly int DodgeChance;
        public readonly int CounterChance;
        public readonly int BlockChance;
        public readonly int Mitigated;
        public readonly int Blocked;
        public readonly bool ReactionPrompt;  // true while awaiting the defender's choice
        public readonly int DodgeCost;        // stamina cost of each reaction
        public readonly int CounterCost;
        public readonly int BlockCost;
        public readonly int CritPercent;
        public readonly int MitigationPct;
        public readonly bool ReactionAvailable;
        public readonly bool Immune;
        public readonly string HazardLabel;
        public readonly Vector3 AimPoint;
        public readonly bool ShowCard;
        public CombatPreviewShownEvent(Unit attacker, Unit defender, AbilityData ability,
            int predictedDamage, int hitPercent, bool playerControlled,
            int dodgeChance = 0, int counterChance = 0, int blockChance = 0, int mitigated = 0, int blocked = 0,
            bool reactionPrompt = false, int dodgeCost = 0, int counterCost = 0, int blockCost = 0,
            int critPercent = 0, int mitigationPct = 0, bool reactionAvailable = false, bool immune = false,
            Unit[] targets = null, string hazardLabel = null, Vector3 aimPoint = default, bool showCard = true)
        { Attacker = attacker; Defender = defender; Ability = ability; Targets = targets; PredictedDamage = predictedDamage; HitPercent = hitPercent; PlayerControlled = playerControlled;
          DodgeChance = dodgeChance; CounterChance = counterChance; BlockChance = blockChance; Mitigated = mitigated; Blocked = blocked;
          ReactionPrompt = reactionPrompt; DodgeCost = dodgeCost; CounterCost = counterCost; BlockCost = blockCost;
          CritPercent = critPercent; MitigationPct = mitigationPct; ReactionAvailable = reactionAvailable; Immune = immune; HazardLabel = hazardLabel; AimPoint = aimPoint; ShowCard = showCard; }
    }
    /// <summary>Hovering a move destination while planning: the stamina cost and predicted
    /// fall damage of that move.</summary>
    public readonly struct MovePreviewEvent
    {
        public readonly Unit Unit;
        public readonly int StaminaCost;
        public readonly int FallDamage;
        public readonly Vector3 WorldPoint;
        public readonly bool Show;
        public MovePreviewEvent(Unit unit, int staminaCost, int fallDamage, Vector3 worldPoint, bool show)
        { Unit = unit; StaminaCost = staminaCost; FallDamage = fallDamage; WorldPoint = worldPoint; Show = show; }
    }
    /// <summary>Cosmetic trajectory preview for aimed abilities. No gameplay state changes here.</summary>
    public readonly struct TrajectoryAimEvent
    {
        public readonly Unit Caster;
        public readonly AbilityData Ability;
        public readonly Vector3 Target;
        public readonly bool Show;
        public TrajectoryAimEvent(Unit caster, AbilityData ability, Vector3 target, bool show)
        { Caster = caster; Ability = ability; Target = target; Show = show; }
    }
    /// <summary>Player made a defense choice during an incoming-attack preview.</summary>
    public readonly struct PlayerReactionChosenEvent
    {
        public readonly ReactionChoice Choice;
        public readonly AbilityData Ability;
        public PlayerReactionChosenEvent(ReactionChoice choice, AbilityData ability = null) { Choice = choice; Ability = ability; }
    }
    /// <summary>Player turn entered a new phase.</summary>
    public readonly struct PlayerTurnPhaseChangedEvent
    {
        public readonly PlayerTurnPhase Phase;
        public readonly Unit ActiveUnit;
        public readonly AbilityData SelectedAbility;
        public readonly ChargingState Charge;
        public readonly CombatPreviewData Preview;
        public PlayerTurnPhaseChangedEvent(PlayerTurnPhase phase, Unit activeUnit,
            AbilityData selectedAbility = null, ChargingState charge = null, CombatPreviewData preview = null)
        { Phase = phase; ActiveUnit = activeUnit; SelectedAbility = selectedAbility; Charge = charge; Preview = preview; }
    }

    /// <summary>A unit committed a charged ability; it fires when its ticks run out.</summary>
    public readonly struct ChargeCommittedEvent
    {
        public readonly Unit Caster;
        public readonly AbilityData Ability;
        public ChargeCommittedEvent(Unit caster, AbilityData ability) { Caster = caster; Ability = ability; }
    }
    /// <summary>The attack preview was dismissed.</summary>
    public readonly struct CombatPreviewHiddenEvent { }
    /// <summary>The player confirmed the previewed attack.</summary>
    public readonly struct PlayerConfirmAttackEvent { }
}
