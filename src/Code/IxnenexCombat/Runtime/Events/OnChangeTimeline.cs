/*
 * Payloads and listener binders for timeline shifts. TimeLineShiftEvent carries a shift amount and
 * a cancel flag that handlers may set, and TimeLineShiftDoneEvent records a shift's start tick,
 * end tick and size. When a unit filter is given, both binders narrow matches to that unit, then
 * defer to the shared base check.
 */
using System.Linq;

namespace NorviVan
{
    public class TimeLineShiftEvent
    {
        public bool canceled = false;
        public bool first;
        public CombatUnit unit;
        public AbilityInvocation call;
        public long amount;

        public bool Canceled => canceled;

        public void Cancel()
        {
            canceled = true;
        }

        public void SetAmount(long amount)
        {
            this.amount = amount;
        }

    }

    public class OnTimelineShift : CommonEventCallbackBinder<TimeLineShiftEvent>
    {
        /// <summary>
        /// Rejects the event only when anyUnit is off and the filter is a CombatUnit other than the
        /// event's unit; a null or non-unit filter goes on to the base check. The object cast makes
        /// this a reference comparison.
        /// </summary>
        public override bool AdditionalCondition(ref TimeLineShiftEvent data, object unitFilter, Expression.EvalContext vars)
        {
            if (!anyUnit && unitFilter != null && unitFilter is CombatUnit unit && (object)data.unit != unitFilter)
            {
                return false;
            }
            return base.AdditionalCondition(ref data, unitFilter, vars);
        }
    }

    public class TimeLineShiftDoneEvent
    {

        public TimelineEvent timelineEvent;
        public CombatUnit unit;
        public AbilityInvocation call;

        public void Setup(TimelineEvent timelineEvent)
        {
            this.timelineEvent = timelineEvent;
            unit = timelineEvent.unit;
            call = timelineEvent.call;
        }

        /// <summary>
        /// Records a move from tick `from` to endMoment.tick, with amount set to end minus start.
        /// From 10 to 14 gives 4, and a move to an earlier tick gives a negative amount.
        /// </summary>
        public void Setup(TimelineEvent timelineEvent, TimelineMoment endMoment, int from, CombatUnit shifter = null)
        {
            Setup(timelineEvent);
            endTick = endMoment.tick;
            startTick = from;
            amount = endTick - from;
            this.shifter = shifter;
        }

        public CombatUnit shifter;
        public int amount;
        public int startTick;
        public int endTick;
       
        public bool first;
    }
    public class OnTimelineShiftDone : CommonEventCallbackBinder<TimeLineShiftDoneEvent>
    {
        /// <summary>
        /// Applies the same unit narrowing as OnTimelineShift.
        /// </summary>
        public override bool AdditionalCondition(ref TimeLineShiftDoneEvent data, object unitFilter, Expression.EvalContext vars)
        {
            if (!anyUnit && unitFilter != null && unitFilter is CombatUnit unit && (object)data.unit != unitFilter)
            {
                return false;
            }
            return base.AdditionalCondition(ref data, unitFilter, vars);
        }
    }



}
