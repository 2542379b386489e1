/*
 * Shows a pooled floating combat number. SetParam stores the negated amount and writes it into the
 * TMP text. Each OnEnable builds a DOTween sequence that pops the text up while scaling and fading
 * it, then drops it back down. When the sequence completes, it clears its handle, raises OnFinish
 * and hands the object back to IxnenexPoolManager. Stop ends the running sequence early.
 */
using System;
using DG.Tweening;
using TMPro;
using UnityEngine;

namespace NorviVan
{
	public class DamageNumber : EffectAnimationBase
	{
		public TMP_Text text;

		public float moveAppearX = 8.0f;
		public float moveAppearY = 15.0f;

		public float midMovementXRangeMin = 0.0f;
		public float midMovementXRangeMax = 5.0f;
		public float moveDisappear = 7.0f;

		public Ease appearMovementEase = Ease.InOutBounce;
		public Ease disappearMovementEase = Ease.InOutBounce;

		public float appearTime = 0.20f;
		public float delayTime = 0.0f;
		public float disappearTime = 0.20f;

		public float startFade = 0.25f;
		public float midFade = 1.0f;
		public float endFade = 0.25f;

		public Ease fadeInEase = Ease.InSine;
		public Ease fadeOutEase = Ease.OutSine;

		public Ease moveXEase = Ease.InSine;
		public Ease moveYEase = Ease.OutSine;

		public float startScale = 0.5f;
		public float midScale = 1.25f;
		public float endScale = 0.5f;

		public Ease scaleInEase = Ease.InSine;
		public Ease scaleOutease = Ease.OutSine;

		public Vector2 positionRandomization = Vector2.zero;

		private long amount;

		private Sequence tween = null;

		public override void Stop()
		{
			if (tween != null)
			{
				// Complete jumps the sequence to its end state; after a normal finish tween is
				// null, so Stop then does nothing.
				tween.Complete();
			}
		}

		public override void SetParam(CombatUnit target, long amount)
		{
			base.SetParam(target, amount);
			// Negated for display, so an amount of 25 shows as "-25".
			this.amount = -amount;
			Refresh();
		}

		private void Refresh()
		{
			this.text.text = $"{amount}";
		}

		private void OnEnable()
		{
			float moveMidX = UnityEngine.Random.Range(midMovementXRangeMin, midMovementXRangeMax);

			Vector2 randomPosition = new Vector2(UnityEngine.Random.Range(-1.0f, 1.0f), UnityEngine.Random.Range(-1.0f, 1.0f));
			// Each axis is a random value in [-1, 1] scaled by positionRandomization, so the
			// default zero vector gives no offset, while (2, 4) with a roll of (0.5, -1) gives (1,
			// -4).
			randomPosition.Scale(positionRandomization);
			transform.localScale = Vector3.one * startScale;

			// Only alpha is reset, so every reuse starts the fade from startFade while keeping the
			// text's color.
			text.color = new Color(text.color.r, text.color.g, text.color.b, startFade);
			// Join places a tween at the start of the last appended item, so the disappear tweens
			// start together with the delay interval, right after the appear phase; delayTime only
			// lengthens the sequence when it exceeds disappearTime.
			tween = DOTween.Sequence()
				.Append(transform.DOMove(randomPosition, 0.0f).SetRelative())
				.Append(transform.DOBlendableMoveBy(new Vector3(moveAppearX, 0, 0), appearTime).SetRelative().SetEase(moveXEase))
				.Join(transform.DOBlendableMoveBy(new Vector3(0, moveAppearY, 0), appearTime).SetRelative().SetEase(moveYEase))
				.Join(transform.DOScale(midScale, appearTime).SetEase(scaleInEase))
				.Join(text.DOFade(midFade, appearTime).SetEase(fadeInEase))
				.AppendInterval(delayTime)
				.Join(transform.DOMove(new Vector3(moveMidX, -moveDisappear, 0), disappearTime).SetRelative().SetEase(disappearMovementEase))
				.Join(transform.DOScale(endScale, disappearTime).SetEase(scaleOutease))
				.Join(text.DOFade(endFade, disappearTime).SetEase(fadeOutEase))
				.OnComplete(() =>
				{
					tween = null;
					OnFinish.Invoke();
					IxnenexPoolManager.Return(gameObject);
				});
		}
	}
}
