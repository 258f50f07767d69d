/*
 * Adds StaminaPerTurn to the passive stamina recovery of every turn-start context, ignores other
 * contexts and keeps no state.
 */
namespace Phalanx.Units
{
    public class SecondWindPassive : PassiveEffect
    {
        private readonly int _staminaPerTurn;
        public SecondWindPassive(string id, int staminaPerTurn) : base(id) { _staminaPerTurn = staminaPerTurn; }

        public override void Process(object context)
        {
            if (context is TurnStartContext turn)
                turn.PassiveStaminaRecovery += _staminaPerTurn;
        }
    }
}
