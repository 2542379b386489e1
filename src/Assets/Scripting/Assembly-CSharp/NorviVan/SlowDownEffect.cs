/*
 * Slows the game by setting Time.timeScale to multiplier for a short span, then deactivates
 * itself. On disable it restores the saved scale, raises OnFinish and returns to the pool. With
 * skip set, the timer still runs but timeScale is left alone.
 */
using UnityEngine;

namespace NorviVan
{
	public class SlowDownEffect : EffectAnimationBase
	{
		public float length = 0.2f;
		public bool skip = false;
		[Range(0.0f, 1.0f)]
		public float multiplier = 0.1f;

		private float defaultSpeed = 1;
		private float timeRemaining;

		public override void Stop()
		{
			gameObject.SetActive(false);
		}

		private void OnEnable()
		{
			timeRemaining = length;
			if (!skip)
			{
				defaultSpeed = Time.timeScale;
				// A saved scale outside (0.0001, 1], such as a paused 0, is restored as 1 instead.
				if (defaultSpeed < 0.0001f || defaultSpeed > 1.0f)
				{
					defaultSpeed = 1.0f;
				}
				Time.timeScale = multiplier;
			}
		}

		private void Update()
		{
			timeRemaining -= Time.fixedDeltaTime;
			if (timeRemaining < 0f)
			{
				Stop();
			}
		}

		private void OnDisable()
		{
			if (!skip)
			{
				Time.timeScale = defaultSpeed;
			}
			OnFinish.Invoke();
			IxnenexPoolManager.Return(gameObject);
		}
	}
}
