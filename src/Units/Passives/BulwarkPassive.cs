/*
 * Multiplies incoming mitigation by one minus the fraction, so 0.15 scales it by 0.85 and stacks
 * multiplicatively with other reductions.
 */
namespace Phalanx.Units
{
    public class BulwarkPassive : PassiveEffect
    {
        private readonly float _reduction;
        public BulwarkPassive(string id, float reduction) : base(id) { _reduction = reduction; }

        public override void Process(object context)
        {
            if (context is DamageReceiveContext recv)
                recv.MitigationMultiplier *= 1f - _reduction;
        }
    }
}
