using UnityEngine;

namespace Phalanx.Units
{
    /// <summary>
    /// Decides which defensive reactions a unit has available when attacked,
    /// driven by the built-in reactions in the unit's spellbook and its facing.
    /// This layer advertises the reaction chances, their stamina costs, and
    /// the block soak.
    /// </summary>
    public class DefenseLayer : IStateLayer
    {
        private readonly ResourceLayer _res;
        private readonly SpellbookLayer _book;

        public DefenseLayer(ResourceLayer res, SpellbookLayer book)
        {
            _res = res;
            _book = book;
        }

        // ExecuteDamageStep flow — only handles incoming packets. Counter and Block
        // apply to physical packets only.
        public void Process(object context)
        {
            if (!(context is DamageReceiveContext rcv) || rcv.Packet == null) return;

            bool isPhysical = rcv.Packet.Category == AbilityCategory.Physical;

            // Attacks from behind (Back) can't be reacted to.
            int facingBonus = rcv.FacingRelation == FacingRelation.Back ? 0 : 100;

            var dodge = _book?.GetBuiltinReaction(ReactionChoice.Dodge);
            var counter = _book?.GetBuiltinReaction(ReactionChoice.Counter);
            var block = _book?.GetBuiltinReaction(ReactionChoice.Block);

            rcv.DodgeChance = (dodge != null) ? facingBonus : 0;

            rcv.CounterChance = (isPhysical && counter != null) ? facingBonus : 0;

            if (isPhysical && block != null)
            {
                float blockValue = block.ReactionSoakBase +
                    _res.StatValue(block.ReactionSoakScaleStat) * block.ReactionSoakPerPoint;
                rcv.BlockAmount += Mathf.RoundToInt(blockValue);
                rcv.BlockChance = facingBonus;
            }
            else
            {
                rcv.BlockChance = 0;
            }

            // Stamina costs pass through to the resolver when the roll succeeds.
            rcv.DodgeStaminaCost = dodge != null ? dodge.ReactionStaminaCost : 0;
            rcv.CounterStaminaCost = counter != null ? counter.ReactionStaminaCost : 0;
            rcv.BlockStaminaCost = block != null ? block.ReactionStaminaCost : 0;
        }
    }
}
