/*
 * Payloads for the stages of an ability invocation, each wrapping the AbilityInvocation, and
 * binders that decide which listeners match. The targeting binders test a unit filter against the
 * invocation's targets. The use, preview and delay binders test it against the invocation's user
 * through AbilityUserMatch. All of them then defer to the base condition.
 * AbilityDescriptionPreviewEvent also gathers ChangeReason records from handlers, describing how
 * status effects alter a previewed amount.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorviVan
{
    [AbstractEventCallbacksAttribute]
    public class AbilityCallEvent
    {
        public AbilityInvocation call;
        public AbilityCallEvent(AbilityInvocation call)
        {
            this.call = call;
        }

        /// <summary>
        /// A null filter matches every invocation; otherwise the filter must be the very object
        /// that is the user.
        /// </summary>
        public static bool AbilityUserMatch(AbilityCallEvent data, CombatUnit unitFilter)
        {
            if (unitFilter != null && (object)data.call.user != unitFilter)
            {
                return false;
            }
            return true;
        }
    }

    public class AbilityTargetedEvent : AbilityCallEvent
    {
        public AbilityTargetedEvent(AbilityInvocation call) : base(call)
        {
        }
    }
    public class OnAbilityTargeted : CommonEventCallbackBinder<AbilityTargetedEvent>
    {
        /// <summary>
        /// With anyUnit off, a CombatUnit filter must be among the invocation's targets. A filter
        /// that is not a CombatUnit becomes null through `as` and is not tested here.
        /// </summary>
        public override bool AdditionalCondition(ref AbilityTargetedEvent data, object unitFilter, Expression.EvalContext vars)
        {
            if (!anyUnit && unitFilter != null)
            {
                var unit = unitFilter as CombatUnit;
                if (unit != null && !data.call.targets.Contains(unit))
                {
                    return false;
                }
            }

            return base.AdditionalCondition(ref data, unitFilter, vars);
        }
    }

    public class AbilityMaybeTargetedEvent : AbilityCallEvent
    {
        public AbilityMaybeTargetedEvent(AbilityInvocation call) : base(call)
        {
        }
    }

    public class OnAbilityMaybeTargeted : CommonEventCallbackBinder<AbilityMaybeTargetedEvent>
    {
        /// <summary>
        /// Applies the same target test as OnAbilityTargeted.
        /// </summary>
        public override bool AdditionalCondition(ref AbilityMaybeTargetedEvent data, object unitFilter, Expression.EvalContext vars)
        {
            if (!anyUnit && unitFilter != null)
            {
                var unit = unitFilter as CombatUnit;
                if (unit != null && !data.call.targets.Contains(unit))
                {
                    return false;
                }
            }

            return base.AdditionalCondition(ref data, unitFilter, vars);
        }
    }

    public class AbilityUseEvent : AbilityCallEvent
    {
        public AbilityUseEvent(AbilityInvocation call) : base(call)
        {
        }
    }
    public class OnAbilityUse : CommonEventCallbackBinder<AbilityUseEvent>
    {
        public override bool AdditionalCondition(ref AbilityUseEvent data, object unitFilter, Expression.EvalContext vars)
        {
            // A filter that is not a CombatUnit becomes null and so matches any user.
            if (!anyUnit && !AbilityCallEvent.AbilityUserMatch(data, unitFilter as CombatUnit))
            {
                return false;
            }
            return base.AdditionalCondition(ref data, unitFilter, vars);
        }
    }

    public class AbilityDescriptionPreviewEvent : AbilityCallEvent
    {

        public bool haveTarget;
        public Expression.IntRange initialAmount;
        public string amountFormula;
        
        /// <summary>
        /// Modifications appended by handlers, kept in the order they were added.
        /// </summary>
        public List<ChangeReason> changes = new List<ChangeReason>();

        public class ChangeReason
        {
            public StatusEffect statusEffect;
            public int modification;
            public string modificationString;
            public ModificationType type;
            public enum ModificationType
            {
                Add,
                Multiplier,
                Percent,
                Custom
            }
        }
        public AbilityDescriptionPreviewEvent(AbilityInvocation call) : base(call)
        {
        }
       
        /// <summary>
        /// Records a flat Add modification; modificationString is left unset.
        /// </summary>
        public void AddExtraAmount(StatusEffect reason, int amount)
        {
            ChangeReason change = new ChangeReason();
            change.statusEffect = reason;
            change.modification = amount;
            change.type = ChangeReason.ModificationType.Add;
            changes.Add(change);
        }
        /// <summary>
        /// Same as AddExtraAmount, but with a caller-chosen modification type.
        /// </summary>
        public void AddExtraAmountT(StatusEffect reason, int amount, ChangeReason.ModificationType type)
        {
            ChangeReason change = new ChangeReason();
            change.statusEffect = reason;
            change.modification = amount;
            change.type = type;
            changes.Add(change);
        }
        /// <summary>
        /// Records the amount as a Percent modification.
        /// </summary>
        public void AddExtraAmountPercent(StatusEffect reason, int amount)
        {
            ChangeReason change = new ChangeReason();
            change.statusEffect = reason;
            change.modification = amount;
            change.type = ChangeReason.ModificationType.Percent;
            changes.Add(change);
        }


    }

    public class OnAbilityPreview : CommonEventCallbackBinder<AbilityDescriptionPreviewEvent>
    {
        public override bool AdditionalCondition(ref AbilityDescriptionPreviewEvent data, object unitFilter, Expression.EvalContext vars)
        {
            // Filters on the invoking user, as OnAbilityUse does.
            if (!anyUnit && !AbilityCallEvent.AbilityUserMatch(data, unitFilter as CombatUnit))
            {
                return false;
            }
            return base.AdditionalCondition(ref data, unitFilter, vars);
        }
    }

    public class AbilityDelayDone : AbilityCallEvent
    {
        public AbilityDelayDone(AbilityInvocation call) : base(call)
        {
        }
    }
    public class OnAbilityDelayDone : CommonEventCallbackBinder<AbilityDelayDone>
    {
        /// <summary>
        /// Filters on the invoking user, as OnAbilityUse does.
        /// </summary>
        public override bool AdditionalCondition(ref AbilityDelayDone data, object unitFilter, Expression.EvalContext vars)
        {
            if (!anyUnit && !AbilityCallEvent.AbilityUserMatch(data, unitFilter as CombatUnit))
            {
                return false;
            }
            return base.AdditionalCondition(ref data, unitFilter, vars);
        }
    }


}
