/*
 * Improves blocking against incoming damage by raising block chance by a flat bonus and lowering
 * the block stamina cost, floored at zero.
 */
using UnityEngine;

namespace Phalanx.Units
{
    public class ShieldMasteryPassive : PassiveEffect
    {
        private readonly int _blockBonus;
        private readonly int _costReduction;
        public ShieldMasteryPassive(string id, int blockBonus, int costReduction)
            : base(id) { _blockBonus = blockBonus; _costReduction = costReduction; }

        public override void Process(object context)
        {
            if (context is not DamageReceiveContext recv) return;
            // Only a unit already able to block gains the bonus, so a zero chance stays zero.
            if (recv.BlockChance > 0)
                recv.BlockChance += _blockBonus;
            recv.BlockStaminaCost = Mathf.Max(0, recv.BlockStaminaCost - _costReduction);
        }
    }
}
