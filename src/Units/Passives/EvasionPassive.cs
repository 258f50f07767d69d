/*
 * Adds a flat bonus to the dodge chance of each incoming-damage context, without the 0..100 clamp
 * that DodgeBonusModifier applies.
 */
namespace Phalanx.Units
{
    public class EvasionPassive : PassiveEffect
    {
        private readonly int _dodgeBonus;
        public EvasionPassive(string id, int dodgeBonus) : base(id) { _dodgeBonus = dodgeBonus; }

        public override void Process(object context)
        {
            if (context is DamageReceiveContext recv)
                recv.DodgeChance += _dodgeBonus;
        }
    }
}
