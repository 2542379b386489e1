/*
 * Base for pooled combat effects: subclasses implement Stop and may override the no-op SetParam
 * and SetAbilityCall hooks, and disabling the object raises OnFinish.
 */
using UnityEngine;
using UnityEngine.Events;

namespace NorviVan
{
	public abstract class EffectAnimationBase : MonoBehaviour
	{
		public UnityEvent OnFinish = new UnityEvent();

		public abstract void Stop();

		public virtual void SetParam(CombatUnit target, long amount)
		{
		}

		public virtual void SetParam(CombatUnit target, string text)
		{
		}

		public virtual void SetAbilityCall(AbilityInvocation call)
		{
		}

		private void OnDisable()
		{
			OnFinish.Invoke();
		}
	}
}
