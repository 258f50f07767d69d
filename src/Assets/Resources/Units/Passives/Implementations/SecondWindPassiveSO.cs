/*
 * Inspector asset that hands its id and StaminaPerTurn to a new SecondWindPassive on every
 * CreateEffect call.
 */
using UnityEngine;

namespace Phalanx.Units
{
    [CreateAssetMenu(menuName = "Phalanx/Passives/Second Wind")]
    public class SecondWindPassiveSO : PassiveSO
    {
        [Min(0)] public int StaminaPerTurn = 8;
        public override PassiveEffect CreateEffect() => new SecondWindPassive(EffectId, StaminaPerTurn);
    }
}
