using System.Collections.Generic;
using Phalanx.Core.Events;

namespace Phalanx.Core
{
    /// <summary>
    /// Refcounted combat-input lock, broadcast over EventBus: a
    /// CombatInputLockChangedEvent fires when the first hold engages and when
    /// the last hold is released. Also tracks an action-focus set of units.
    /// </summary>
    public static class CombatInput
    {
        static int _locks;
        static readonly HashSet<IUnit> _focus = new HashSet<IUnit>();
        public static bool IsLocked => _locks > 0;

        /// <summary>True while any unit is in the action focus.</summary>
        public static bool HasActionFocus => _focus.Count > 0;

        /// <summary>True while `u` is in the action focus.</summary>
        public static bool IsActionFocus(IUnit u) => u != null && _focus.Contains(u);

        /// <summary>Replace the action focus with `units` (null entries skipped).
        /// Passing null just clears it.</summary>
        public static void SetActionFocus(System.Collections.Generic.IEnumerable<IUnit> units)
        {
            _focus.Clear();
            if (units != null)
                foreach (var u in units)
                    if (u != null) _focus.Add(u);
        }

        /// <summary>Drop the focus. Idempotent.</summary>
        public static void ClearActionFocus() => _focus.Clear();

        public static void Acquire()
        {
            _locks++;
            if (_locks == 1) EventBus.Publish(new CombatInputLockChangedEvent(true));
        }

        public static void Release()
        {
            if (_locks == 0) return;
            _locks--;
            if (_locks == 0) EventBus.Publish(new CombatInputLockChangedEvent(false));
        }

        /// <summary>Hard reset — used on battle teardown so a leaked lock
        /// (e.g. a cancelled dialogue) can't outlive the battle that raised it.</summary>
        public static void Reset()
        {
            var was = _locks > 0;
            _locks = 0;
            _focus.Clear();
            if (was) EventBus.Publish(new CombatInputLockChangedEvent(false));
        }
    }
}
