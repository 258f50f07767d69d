namespace Phalanx.Units
{
    /// <summary>
    /// Blocks passive stamina recovery at turn start. Duration 1 by default.
    /// </summary>
    public class ExhaustedEffect : StatusEffect
    {
        public ExhaustedEffect(int duration = 1) : base("Exhausted", duration) { }

        public override void Process(object context)
        {
            if (context is TurnStartContext ts)
                ts.PassiveStaminaRecovery = 0;
        }
    }
}
