using UnityEngine;

namespace Phalanx.Units
{
    /// <summary>
    /// Unified data-driven status effect. Reads all behavior from a StatusEffectSO.
    /// Carries Stacks and RemainingShield (seeded from the SO's ShieldAmount).
    /// Stacks max 5.
    /// </summary>
    public class DataStatusEffect : StatusEffect
    {
        public StatusEffectSO So { get; }
        public Unit Source { get; }
        public int Stacks = 1;
        public int RemainingShield;

        public const int MaxStacks = 5;

        public DataStatusEffect(StatusEffectSO so, Unit source, int duration)
            : base(so.Id, duration)
        {
            So = so;
            Source = source;
            RemainingShield = so.ShieldAmount;
        }

        bool Has(StatusHook h) => (So.Hooks & h) != 0;

        public override void Process(object context)
        {
            switch (context)
            {
                case TurnStartContext ts when Has(StatusHook.OnTurnStart):
                    // Action, movement and stamina-recovery gating at turn start.
                    if (So.PreventsAction) { ts.CanAct = false; ts.CanMove = false; }
                    if (So.PreventsMovement) ts.CanMove = false;
                    if (So.SuppressStaminaRecovery) ts.PassiveStaminaRecovery = 0;
                    break;

                case DamageReceiveContext dr when Has(StatusHook.OnDamageTaken):
                    // Defensive receive-side effects only (incoming shrinks).
                    if (So.IncomingDamageMult != 1f)
                        dr.MitigationMultiplier *= So.IncomingDamageMult;
                    // Block stance bonuses apply to physical damage only.
                    if (dr.Packet != null && dr.Packet.Category == AbilityCategory.Physical)
                    {
                        if (So.BlockChanceBonus > 0)
                        {
                            dr.BlockChance += So.BlockChanceBonus;
                            if (dr.BlockChance > 95) dr.BlockChance = 95;
                        }
                        dr.BlockAmount += So.BlockAmountBonus;
                    }
                    break;

                case CtAccrualContext ca:
                    if (So.CTGainMult != 1f) ca.SpeedMult *= So.CTGainMult;
                    break;
            }
        }
    }
}
