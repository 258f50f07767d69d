using Phalanx.Units;
using UnityEngine;

namespace Phalanx.Combat
{
    /// <summary>One step of an AI plan: an optional move destination, then an optional
    /// ability with its resolved targets. The default decides nothing (the turn ends).</summary>
    public readonly struct TurnDecision
    {
        public readonly Vector2Int? MoveTarget;
        public readonly AbilityData Ability;
        public readonly Unit[] Targets;

        public TurnDecision(Vector2Int? moveTarget, AbilityData ability = null, Unit[] targets = null)
        {
            MoveTarget = moveTarget;
            Ability = ability;
            Targets = targets;
        }
    }
}
