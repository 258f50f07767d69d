/*
 * Reports dual wielding through GrantsDualWield; its effect, DualWieldPassive, does nothing during
 * Process.
 */
using UnityEngine;

namespace Phalanx.Units
{
    [CreateAssetMenu(menuName = "Phalanx/Passives/Dual Wield")]
    public class DualWieldPassiveSO : PassiveSO
    {
        public override bool GrantsDualWield => true;
        public override PassiveEffect CreateEffect() => new DualWieldPassive(EffectId);
    }
}
