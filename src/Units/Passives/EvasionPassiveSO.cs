/*
 * Inspector asset that passes its id and DodgeBonus to a new EvasionPassive on each CreateEffect
 * call.
 */
using UnityEngine;

namespace Phalanx.Units
{
    [CreateAssetMenu(menuName = "Phalanx/Passives/Evasion")]
    public class EvasionPassiveSO : PassiveSO
    {
        [Min(0)] public int DodgeBonus = 8;
        public override PassiveEffect CreateEffect() => new EvasionPassive(EffectId, DodgeBonus);
    }
}
