/*
 * Inspector asset for regeneration. Each CreateEffect call builds a new RegenPassive, so every
 * equipped copy keeps its own suppression countdown.
 */
using UnityEngine;

namespace Phalanx.Units
{
    [CreateAssetMenu(menuName = "Phalanx/Passives/Regen")]
    public class RegenPassiveSO : PassiveSO
    {
        [Min(0)] public int HpPerTurn = 5;

        [Header("Suppression (optional)")]
        public ElementFlags SuppressedBy;
        [Min(0)] public int SuppressTurns = 1;

        public override PassiveEffect CreateEffect() => new RegenPassive(EffectId, HpPerTurn, SuppressedBy, SuppressTurns);
    }
}
