/*
 * Adds a fixed amount of HP recovery to each turn-start context unless damage of a chosen element
 * recently hit the owner. With SuppressedBy set, equipping subscribes OnDamaged to the event bus,
 * and OnDamaged arms a countdown. Each turn start while the countdown is positive spends one turn
 * instead of healing.
 */
namespace Phalanx.Units
{
    public class RegenPassive : PassiveEffect
    {
        private readonly int         _hpPerTurn;
        private readonly ElementFlags _suppressedBy;
        private readonly int         _suppressTurns;
        /// <summary>
        /// A matching hit resets this to the full count rather than adding to it. With
        /// SuppressTurns 2, the next two turn starts heal nothing and the third heals.
        /// </summary>
        private int                  _suppressedRemaining;

        public RegenPassive(string id, int hpPerTurn, ElementFlags suppressedBy, int suppressTurns)
            : base(id)
        {
            _hpPerTurn      = hpPerTurn;
            _suppressedBy   = suppressedBy;
            _suppressTurns  = suppressTurns;
        }

        public override void OnEquip(Unit owner)
        {
            base.OnEquip(owner);
            if (_suppressedBy != ElementFlags.None)
                Phalanx.Core.EventBus.Subscribe<UnitDamagedEvent>(OnDamaged);
        }

        public override void OnUnequip()
        {
            if (_suppressedBy != ElementFlags.None)
                Phalanx.Core.EventBus.Unsubscribe<UnitDamagedEvent>(OnDamaged);
        }

        private void OnDamaged(UnitDamagedEvent e)
        {
            if (e.Target != Owner) return;
            // Sharing any one element flag with SuppressedBy is enough to suppress.
            if ((e.Element & _suppressedBy) == 0) return;

            _suppressedRemaining = _suppressTurns;
            UnityEngine.Debug.Log($"[Status] {Owner.UnitName}'s regeneration is suppressed ({_suppressedBy}) for {_suppressTurns} turn(s).");
        }

        public override void Process(object context)
        {
            if (context is not TurnStartContext turn) return;

            if (_suppressedRemaining > 0)
            {
                _suppressedRemaining--;
                return;
            }

            turn.HpRecovery += _hpPerTurn;
        }
    }
}
