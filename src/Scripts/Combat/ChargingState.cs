using UnityEngine;
using Phalanx.Units;
using Phalanx.Grid;

namespace Phalanx.Combat
{
    /// <summary>
    /// A committed charge: the cast already happened (paid now), the ability lands
    /// when <see cref="RemainingTicks"/> ticks have passed. Pure data —
    /// nothing here touches time or the field.
    /// </summary>
    public class ChargingState
    {
        public AbilityData Ability { get; }
        public Unit[] Targets { get; }
        public Vector2Int? AoeCenter { get; }
        public int EffectiveCost { get; }

        /// <summary>A locked enemy that is a required participant of this charge.
        /// Null for ordinary charges.</summary>
        public Unit LockUnit { get; }

        public int RemainingTicks { get; private set; }
        public bool IsReady => RemainingTicks <= 0;

        public ChargingState(AbilityData ability, Unit[] targets, int effectiveCost,
                             Vector2Int? aoeCenter = null, Unit lockUnit = null)
        {
            Ability = ability;
            Targets = targets;
            EffectiveCost = effectiveCost;
            AoeCenter = aoeCenter;
            LockUnit = lockUnit;
            RemainingTicks = ability.ChargeTicks;
        }

        public void Tick() => RemainingTicks--;
    }
}
