/*
 * Adapts a BasicAnimation sprite animation to the effect interface: Awake routes the animation's
 * done event to OnFinish, and Stop ends the animation with finalize set.
 */
using UnityEngine;
using UnityEngine.Events;

namespace NorviVan
{
	[RequireComponent(typeof(BasicAnimation))]
	public class SpriteEffectAnimation : EffectAnimationBase
	{
		private BasicAnimation spriteAnimation;

		public BasicAnimation SpriteAnimation
		{
			get
			{
				if (spriteAnimation == null)
				{
					spriteAnimation = GetComponent<BasicAnimation>();
				}
				return spriteAnimation;
			}
		}

		public override void Stop()
		{
			if (spriteAnimation != null)
			{
				spriteAnimation.Stop(finalize: true);
			}
		}

		private void Awake()
		{
			BasicAnimation basicAnimation = SpriteAnimation;
			if (basicAnimation.onAnimationDone == null)
			{
				basicAnimation.onAnimationDone = new UnityEvent();
			}

			// Clearing first leaves OnFinish as the single listener.
			basicAnimation.onAnimationDone.RemoveAllListeners();
			basicAnimation.onAnimationDone.AddListener(OnFinish.Invoke);
		}
	}
}
