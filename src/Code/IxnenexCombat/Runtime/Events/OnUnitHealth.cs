/*
 * Payloads for damage and healing in two stages. A begin event lets handlers redirect the change,
 * rescale it or cancel it, and a done event reports the change afterwards. Begin events also carry
 * their own tags, which HasTag checks alongside the invoking ability's tags. Each damage and heal
 * payload has a matching UnitEventBinder.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorviVan
{
    public class UnitHealthChangeEventBase : UnitEvent
    {
        public int amount;
        public bool canceled;

        public AbilityInvocation call;

        public UnitHealthChangeEventBase(CombatUnit unit, int amount)
        {
            this.unit = unit;
            this.amount = amount;
        }
    }
    public class UnitHealthChangeBeginEvent : UnitHealthChangeEventBase
    {
        public EventTags tags = new EventTags();

        public UnitHealthChangeBeginEvent(CombatUnit unit, int amount) : base(unit, amount)
        {
        }
        /// <summary>
        /// Redirects only to a non-null living unit; otherwise the current target stays.
        /// </summary>
        public void ChangeTarget(CombatUnit newTarget)
        {
            if(newTarget != null && newTarget.Alive)
            {
                unit = newTarget;
            }
        }
        /// <summary>
        /// Removes up to `change` from amount and returns how much was removed, clamped to
        /// 0..amount. With amount 5, a change of 8 uses 5 and leaves 0, and a change of 3 uses 3
        /// and leaves 2. A negative change uses 0 and leaves the amount as it was.
        /// </summary>
        public int ReduceAmount(int change)
        {
            int used = Math.Min(change, amount);
            used = Math.Max(0, used);
            amount = Math.Max(0, amount - used);

            return used;
        }
        /// <summary>
        /// Adds a signed change and floors the result at zero, so 5 with -8 gives 0.
        /// </summary>
        public int ChangeAmount(int change)
        {
            amount = Math.Max(0, amount + change);
            return amount;
        }
        /// <summary>
        /// Unlike ReduceAmount and ChangeAmount, sets the value with no clamping.
        /// </summary>
        public void SetAmount(int amount)
        {
            this.amount = amount;
        }
        public void Cancel()
        {
            canceled = true;
        }
        /// <summary>
        /// Checks the invoking ability's tags first, then this event's tags. The null-conditional
        /// chain makes a missing call, ability or tag set count as not found.
        /// </summary>
        public bool HasTag(string v)
        {
            if(call?.ability?.tags?.Contains(v) == true)
            {
                return true;
            }
            if (tags?.Contains(v) == true)
            {
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Backed by a set, so adding a tag twice keeps one copy and removing an absent tag does
    /// nothing.
    /// </summary>
    public class EventTags
    {
       

        public void Add(string tag)
        {
            tags.Add(tag);
        }
        public bool Contains(string tag)
        {
            return tags.Contains(tag);
        }

        public void Remove(string tag)
        {
            tags.Remove(tag);
        }

        HashSet<string> tags = new HashSet<string>();

    }

    public class UnitHealthChangeDoneEvent : UnitHealthChangeEventBase
    {
        public UnitHealthChangeDoneEvent(CombatUnit unit, int amount) : base(unit, amount)
        {
        }

        public int uncappedAmount;
    }


    public class UnitDamageBeginEvent : UnitHealthChangeBeginEvent
    {
        public UnitDamageBeginEvent(CombatUnit unit, int amount) : base(unit, amount)
        {
        }
    }

    public class OnUnitDamageBegin : UnitEventBinder<UnitDamageBeginEvent>
    {

    }


    public class UnitDamageDoneEvent : UnitHealthChangeDoneEvent
    {
        public UnitDamageDoneEvent(CombatUnit unit, int amount) : base(unit, amount)
        {
        }
    }

    public class OnUnitDamageDone : UnitEventBinder<UnitDamageDoneEvent>
    {

    }

    public class UnitHealBeginEvent : UnitHealthChangeBeginEvent
    {
        public UnitHealBeginEvent(CombatUnit unit, int amount) : base(unit, amount)
        {
        }
    }

    public class OnUnitHealBegin : UnitEventBinder<UnitHealBeginEvent>
    {

    }


    public class UnitHealDoneEvent : UnitHealthChangeDoneEvent
    {
        public UnitHealDoneEvent(CombatUnit unit, int amount) : base(unit, amount)
        {
        }
    }

    public class OnUnitHealDone : UnitEventBinder<UnitHealDoneEvent>
    {

    }
}
