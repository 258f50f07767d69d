/*
 * Turns the inspector percentage into a fraction, so 15 becomes 0.15 for BulwarkPassive.
 */
using UnityEngine;

namespace Phalanx.Units
{
    [CreateAssetMenu(menuName = "Phalanx/Passives/Bulwark")]
    public class BulwarkPassiveSO : PassiveSO
    {
        [Range(0, 100)] public int ReductionPercent = 15;
        public override PassiveEffect CreateEffect() => new BulwarkPassive(EffectId, ReductionPercent / 100f);
    }
}
