/*
 * Defines sortable moments for ordering timed entries, plus the payload raised when a combat ends.
 * Both moment types order by their time value first and use the counter only to break ties.
 */
using System;

namespace NorviVan
{
    public struct TimelineMoment : IComparable<TimelineMoment>
    {
        public readonly int tick;
        public readonly long counter;

        public TimelineMoment(int tick, long counter)
        {
            this.tick = tick;
            this.counter = counter;
        }
        /// <summary>
        /// For example, (5, 2) sorts before (5, 7), which sorts before (6, 0).
        /// </summary>
        public int CompareTo(TimelineMoment other)
        {
            if (tick != other.tick)
            {
                return tick.CompareTo(other.tick);
            }
            return counter.CompareTo(other.counter);
        }
    }
    public struct RealtimeMoment : IComparable<RealtimeMoment>
    {
        public double t;
        public long counter;
        public RealtimeMoment(double t, long counter)
        {
            this.t = t;
            this.counter = counter;
        }
        /// <summary>
        /// Same rule with a double time value: the counter decides only when the two t values are
        /// exactly equal.
        /// </summary>
        public int CompareTo(RealtimeMoment other)
        {
            if (t != other.t)
            {
                return t.CompareTo(other.t);
            }
            return counter.CompareTo(other.counter);
        }
    }

    /// <summary>
    /// Carries the runner and its outcome to listeners.
    /// </summary>
    public class CombatEndedEvent
    {
        public CombatRunner runner;
        public CombatRunner.CombatResult result;
    }
}
