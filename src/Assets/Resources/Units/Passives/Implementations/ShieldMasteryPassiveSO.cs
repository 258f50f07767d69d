/*
 * Inspector asset that passes BlockBonus and BlockCostReduction, in that order, to a new
 * ShieldMasteryPassive on each CreateEffect call.
 */
using UnityEngine;

namespace Phalanx.Units
{
    [CreateAssetMenu(menuName = "Phalanx/Passives/Shield Mastery")]
    public class ShieldMasteryPassiveSO : PassiveSO
    {
        [Min(0)] public int BlockBonus = 12;
        [Min(0)] public int BlockCostReduction = 4;
        public override PassiveEffect CreateEffect() => new ShieldMasteryPassive(EffectId, BlockBonus, BlockCostReduction);
    }
}
