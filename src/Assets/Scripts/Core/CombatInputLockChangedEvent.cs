namespace Phalanx.Core.Events
{
    /// <summary>The combat-input lock engaged (true) or was released (false).</summary>
    public readonly struct CombatInputLockChangedEvent
    {
        public readonly bool Locked;
        public CombatInputLockChangedEvent(bool locked) { Locked = locked; }
    }
}
