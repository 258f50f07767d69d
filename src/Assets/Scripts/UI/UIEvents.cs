using Phalanx.Units;

namespace Phalanx.UI
{
    /// <summary>
    /// Published when the player confirms an ability pick.
    /// </summary>
    public readonly struct PlayerAbilityChosenEvent
    {
        /// <summary>
        /// Stored as given; the constructor accepts null without checking.
        /// </summary>
        public readonly AbilityData Ability;
        public PlayerAbilityChosenEvent(AbilityData ability) { Ability = ability; }
    }

    /// <summary>
    /// Published when the player confirms a "target lock" for a move or an attack.
    /// </summary>
    public readonly struct PlayerTargetLockChosenEvent
    {
        /// <summary>true = lock on the unit, false = lock on the tile.</summary>
        public readonly bool TargetUnit;
        /// <summary>
        /// Carries only the choice between unit and tile; the target itself is not part of the
        /// event.
        /// </summary>
        public PlayerTargetLockChosenEvent(bool targetUnit) { TargetUnit = targetUnit; }
    }

    /// <summary>The player asked to move the active unit.</summary>
    public readonly struct PlayerMoveRequestedEvent { }

    /// <summary>The player asked to act with the active unit.</summary>
    public readonly struct PlayerActRequestedEvent { }

    /// <summary>The player asked to end the active unit's turn.</summary>
    public readonly struct PlayerEndTurnRequestedEvent { }

    /// <summary>The player backed out of the current menu step.</summary>
    public readonly struct PlayerMenuBackEvent { }

    /// <summary>The player picked the heading the active unit ends its turn with.</summary>
    public readonly struct PlayerFacingChosenEvent
    {
        /// <summary>
        /// Stored as given; an enum field can hold a value outside the declared Facing members.
        /// </summary>
        public readonly Facing Facing;
        public PlayerFacingChosenEvent(Facing facing) { Facing = facing; }
    }
}
