/*
 * SerializeReference lets Modifiers hold mixed PassiveModifier subclasses, and each CreateEffect
 * passes that same array to a new CompositePassive.
 */
using UnityEngine;

namespace Phalanx.Units
{
    [CreateAssetMenu(menuName = "Phalanx/Passives/Composite")]
    public class CompositePassiveSO : PassiveSO
    {
        [SerializeReference] public PassiveModifier[] Modifiers;
        public override PassiveEffect CreateEffect() => new CompositePassive(EffectId, Modifiers);
    }
}
