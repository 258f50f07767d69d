// Stand-in for Unity UI Toolkit: the element scheduler (schedule.Execute …), run by UIToolkitHost.Tick against Time.time.
using System;

namespace UnityEngine.UIElements
{
    public interface IVisualElementScheduler
    {
        /// <summary>Schedules the action for the next tick (change the timing on the returned item).</summary>
        IVisualElementScheduledItem Execute(Action timerUpdateEvent);
    }

    public interface IVisualElementScheduledItem
    {
        /// <summary>First run after this many milliseconds from when the item was scheduled.</summary>
        IVisualElementScheduledItem StartingIn(long delayMs);

        /// <summary>Runs again every this many milliseconds.</summary>
        IVisualElementScheduledItem Every(long intervalMs);

        /// <summary>Runs once, this many milliseconds from now (rescheduling the item).</summary>
        void ExecuteLater(long delayMs);
    }

    /// <summary>One scheduled action. It runs only while its element is in a panel (internal to the stand-in).</summary>
    internal sealed class ScheduledItem : IVisualElementScheduledItem
    {
        internal ScheduledItem(VisualElement element, Action action, long nowMs)
        {
            Element = element;
            Action = action;
            StartMs = nowMs;
        }

        internal VisualElement Element { get; }

        internal Action Action { get; }

        internal long StartMs { get; set; }

        internal long DelayMs { get; set; }

        internal long IntervalMs { get; set; }

        internal bool Active { get; set; } = true;

        public IVisualElementScheduledItem StartingIn(long delayMs)
        {
            DelayMs = Math.Max(0L, delayMs);
            return this;
        }

        public IVisualElementScheduledItem Every(long intervalMs)
        {
            IntervalMs = Math.Max(0L, intervalMs);
            return this;
        }

        public void ExecuteLater(long delayMs)
        {
            StartMs = UIToolkitHost.NowMs;
            DelayMs = Math.Max(0L, delayMs);
            IntervalMs = 0L;
            if (!Active)
            {
                Active = true;
                UIToolkitHost.AddScheduled(this);
            }
        }
    }
}
