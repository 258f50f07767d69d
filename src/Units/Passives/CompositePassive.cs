/*
 * Runs every non-null modifier of a composite asset as one passive. Equip, unequip and Process go
 * to each modifier in array order, and stamina multipliers multiply together. On-hit effects are
 * whichever non-null effects the modifiers yield.
 */
using System.Collections.Generic;

namespace Phalanx.Units
{
    public class CompositePassive : PassiveEffect
    {
        private readonly PassiveModifier[] _mods;
        /// <summary>
        /// Kept so that OnUnequip, which receives no unit, can hand the equipping unit back to each
        /// modifier.
        /// </summary>
        private Unit _owner;

        public CompositePassive(string id, PassiveModifier[] mods) : base(id)
            => _mods = mods ?? System.Array.Empty<PassiveModifier>();

        public override void OnEquip(Unit owner)
        {
            base.OnEquip(owner);
            _owner = owner;
            foreach (var m in _mods) m?.OnEquip(owner);
        }

        public override void OnUnequip()
        {
            foreach (var m in _mods) m?.OnUnequip(_owner);
        }

        public override void Process(object context)
        {
            foreach (var m in _mods) m?.Apply(context);
        }

        public override float StaminaCostMultiplier(AbilityCategory category)
        {
            // Two 10% discounts give 0.9 × 0.9 = 0.81, not 0.8.
            float mult = 1f;
            foreach (var m in _mods)
                if (m != null) mult *= m.StaminaCostMultiplier(category);
            return mult;
        }

        public override IEnumerable<AbilityEffect> OnHitEffects
        {
            get
            {
                foreach (var m in _mods)
                    if (m?.OnHitEffect is { } e) yield return e;
            }
        }
    }
}
