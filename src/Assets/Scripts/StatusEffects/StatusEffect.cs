/*
 * Base record for a unit's status: an id and a duration that Tick lowers, with subclasses reacting
 * to passed contexts in Process.
 */
namespace Phalanx.Units
{
    /// <summary>Abstract base for per-unit runtime status records.</summary>
    public abstract class StatusEffect
    {
        public string Id { get; }
        public int RemainingDuration { get; private set; }
        public bool IsExpired => RemainingDuration == 0;
        public bool IsPermanent => RemainingDuration < 0;

        protected StatusEffect(string id, int duration)
        {
            Id = id;
            RemainingDuration = duration;
        }

        public void Tick()
        {
            // A duration of 1 reaches 0 and expires after one Tick; negative durations never
            // change.
            if (!IsPermanent) RemainingDuration--;
        }

        public abstract void Process(object context);
    }
}
