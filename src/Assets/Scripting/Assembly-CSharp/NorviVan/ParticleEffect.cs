/*
 * Wraps a ParticleSystem as a pooled effect: it plays on enable, and disabling it raises OnFinish
 * and returns the object to the pool.
 */
using UnityEngine;

namespace NorviVan
{
	public class ParticleEffect : EffectAnimationBase
	{
		private ParticleSystem particles;

		public ParticleSystem Particles
		{
			get
			{
				if (particles == null)
				{
					particles = GetComponent<ParticleSystem>();
				}
				return particles;
			}
		}

		public override void Stop()
		{
			if (particles != null)
			{
				Particles.Stop();
			}
		}

		private void OnEnable()
		{
			Particles.Play();
		}

		private void OnDisable()
		{
			OnFinish.Invoke();
			IxnenexPoolManager.Return(gameObject);
		}
	}
}
