/*
 * Keeps a unit's active status effects, one per Id, and turns them into rule flags and context
 * changes. The Prevents and Immune flags are true while any data-backed effect's asset sets them.
 * Process hands each context to every effect first, then applies layer rules: a defender unable to
 * react or act loses its dodge, counter and block chances, a turn start ticks every effect and
 * removes the expired ones, and a status application is refused while StatusImmune is held.
 * AddEffect settles re-application by the asset's stacking rule.
 */
using System.Collections.Generic;
using System.Linq;

namespace Phalanx.Units
{
    public class StatusEffectLayer : IStateLayer
    {
        private readonly List<StatusEffect>   _effects         = new List<StatusEffect>();
        /// <summary>
        /// Filled only on a turn start, so it keeps the Ids from the latest tick until the next
        /// one.
        /// </summary>
        private readonly List<string>         _expiredThisTick = new List<string>();

        public IReadOnlyList<StatusEffect> ActiveEffects => _effects;

        /// <summary>
        /// Effects that are not DataStatusEffect, or that have no asset, never set any of these
        /// flags.
        /// </summary>
        public bool PreventsAction
        {
            get
            {
                foreach (var e in _effects)
                {
                    if (e is DataStatusEffect data && data.So != null && data.So.PreventsAction) return true;
                }
                return false;
            }
        }

        public bool PreventsMovement
        {
            get
            {
                foreach (var e in _effects)
                {
                    if (e is DataStatusEffect data && data.So != null && data.So.PreventsMovement) return true;
                }
                return false;
            }
        }

        public bool PreventsReaction
        {
            get
            {
                foreach (var e in _effects)
                {
                    if (e is DataStatusEffect data && data.So != null && data.So.PreventsReaction) return true;
                }
                return false;
            }
        }

        public bool PreventsCasting
        {
            get
            {
                foreach (var e in _effects)
                {
                    if (e is DataStatusEffect data && data.So != null && data.So.PreventsCasting) return true;
                }
                return false;
            }
        }

        // Forced-movement protection — any asset flagging ImmuneToForcedMove makes the
        // holder immune to forced moves. Null-guarded like the other flags.
        public bool ImmuneToForcedMove
        {
            get
            {
                foreach (var e in _effects)
                {
                    if (e is DataStatusEffect data && data.So != null && data.So.ImmuneToForcedMove) return true;
                }
                return false;
            }
        }

        // Expired effect IDs from the most recent TurnStart tick
        public IReadOnlyList<string> ExpiredThisTick => _expiredThisTick;

        public void AddEffect(StatusEffect effect)
        {
            // Same-Id effects replace each other. With Ignore the first copy stays untouched; with
            // Stack the new copy takes the old count plus one, capped at MaxStacks (2 stacks
            // become 3); any other rule simply swaps in the new copy.
            var existing = _effects.Find(e => e.Id == effect.Id);

            if (existing is DataStatusEffect eData && effect is DataStatusEffect newData)
            {
                if (newData.So != null)
                {
                    if (newData.So.Stacking == StatusStacking.Ignore)
                        return;

                    if (newData.So.Stacking == StatusStacking.Stack)
                        newData.Stacks = System.Math.Min(eData.Stacks + 1, DataStatusEffect.MaxStacks);
                }
            }

            // Removing before adding leaves exactly one entry per Id, now at the end of the list.
            _effects.RemoveAll(e => e.Id == effect.Id);
            _effects.Add(effect);
        }

        public void RemoveEffect(string id) =>
            _effects.RemoveAll(e => e.Id == id);

        public void ClearAll() => _effects.Clear();

        public bool HasEffect(string id) => _effects.Any(e => e.Id == id);

        public void Process(object context)
        {
            // Loops over a copy, so the list can change while the effects run without breaking the
            // loop.
            foreach (var e in _effects.ToArray())
                e.Process(context);

            if (context is DamageReceiveContext receive)
            {
                // This runs after the effects, so nothing an effect set on these chances survives
                // an action- or reaction-preventing status.
                if (PreventsReaction || PreventsAction)
                {
                    receive.DodgeChance   = 0;
                    receive.CounterChance = 0;
                    receive.BlockChance   = 0;
                }
            }

            if (context is TurnStartContext)
            {
                // Every effect ticks before any is checked, so an effect reaching expiry this turn
                // is both reported and removed.
                foreach (var e in _effects) e.Tick();
                _expiredThisTick.Clear();
                foreach (var e in _effects)
                    if (e.IsExpired) _expiredThisTick.Add(e.Id);
                _effects.RemoveAll(e => e.IsExpired);
            }

            if (context is StatusApplyContext apply)
                ProcessImmunity(apply);
        }

        // While the holder carries the StatusImmune effect, every incoming
        // status application is refused.
        void ProcessImmunity(StatusApplyContext ctx)
        {
            // Checks by the fixed Id "StatusImmune", so only an effect whose Id is exactly that
            // blocks applications.
            if (HasEffect("StatusImmune")) ctx.CanApply = false;
        }
    }
}
