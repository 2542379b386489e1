/*
 * TimelineEvent describes one scheduled timeline entry: either a unit turn or a coroutine stepped
 * through an enumerator of AsyncFuncResult.
 */
using System.Collections.Generic;
using UnityEngine;
using static NorviVan.TimelineEvent;

namespace NorviVan
{
    public class TimelineEvent
    {
        public enum Type
        {
            UnitTurn,
            Coroutine
        }
        public Type type;
        public CombatUnit unit;
        public AbilityInvocation call;
        public IEnumerator<AsyncFuncResult> func;
        public CombatAnimationHandle finishedHandle = null;

        public bool cleanupOnDeath = true;

        /// <summary>
        /// Leaves type at its default, the first member UnitTurn, so this constructor makes a unit
        /// turn unless type is set afterwards.
        /// </summary>
        public TimelineEvent()
        {

        }

        /// <summary>
        /// Builds a coroutine entry; the unit is optional and defaults to null.
        /// </summary>
        public TimelineEvent(IEnumerator<AsyncFuncResult> func, CombatUnit unit = null)
        {
            this.unit = unit;
            this.func = func;
            this.type = Type.Coroutine;
        }

        public bool IsUnitTurn()
        {
            return type == Type.UnitTurn;
        }

    }
}
