using Phalanx.Units;

namespace Phalanx.UI
{
    /// <summary>
    /// Published when the player confirms an ability pick.
    /// </summary>
    public readonly struct PlayerAbilityChosenEvent
    {
        public readonly AbilityData Ability;
        public PlayerAbilityChosenEvent(AbilityData ability) { Ability = ability; }
    }

    /// <summary>
    /// Published when the player confirms a "target lock" for a move or an attack.
    /// </summary>
    public readonly struct PlayerTargetLockChosenEvent
    {
        /// <summary>true = Attack, false = Move.</summary>
        public readonly bool TargetUnit;
        public PlayerTargetLockChosenEvent(bool targetUnit) { TargetUnit = targetUnit; }
    }
}
