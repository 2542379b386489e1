/*
 * Floating text effect that works like the damage number, but shows either a number unchanged or
 * any string, and can throw the text sideways in a random direction. SetParam writes the content
 * into the TMP text. OnEnable builds the rise, scale and fade sequence, and its completion clears
 * the handle, raises OnFinish and returns the object to the pool.
 */
using DG.Tweening;
using TMPro;
using UnityEngine;

namespace NorviVan
{
	public class TextAnimation : EffectAnimationBase
	{
		public TMP_Text text;

		public float moveAppear = 15.0f;
		public float midMovementXRange = 5.0f;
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

		public float startScale = 0.5f;
		public float midScale = 1.25f;
		public float endScale = 0.5f;

		public Ease scaleInEase = Ease.InSine;
		public Ease scaleOutease = Ease.OutSine;

		public Vector2 positionRandomization = Vector2.zero;

		public bool randomExplosionDirection = false;

		private string content = "";

		private Sequence tween = null;

		public override void Stop()
		{
			if (tween != null)
			{
				tween.Complete();
			}
		}

		public override void SetParam(CombatUnit target, long amount)
		{
			base.SetParam(target, amount);
			content = $"{amount}";
			Refresh();
		}

		public override void SetParam(CombatUnit target, string text)
		{
			base.SetParam(target, text);
			content = text;
	    	Refresh();
		}

		private void Refresh()
		{
			// A null string passed to SetParam shows as empty text.
			this.text.text = content ?? "";
		}

		private void OnEnable()
		{
			// Symmetric range: a value of 5 gives a sideways drift anywhere in [-5, 5] during the
			// disappear phase.
			float moveMidX = UnityEngine.Random.Range(-midMovementXRange, midMovementXRange);

			Vector2 randomPosition = new Vector2(UnityEngine.Random.Range(-1.0f, 1.0f), UnityEngine.Random.Range(-1.0f, 1.0f));
			randomPosition.Scale(positionRandomization);

			float yMove = moveAppear;
			float xMove = moveAppear;
			// Otherwise the text moves moveAppear both right and up; with the flag, 15 gives an x
			// move anywhere in [-15, 15] while y stays 15.
			if (randomExplosionDirection)
			{
				xMove = UnityEngine.Random.Range(-moveAppear, moveAppear);
			}
			
			transform.localScale = Vector3.one * startScale;

			text.color = new Color(text.color.r, text.color.g, text.color.b, startFade);
			// As in the damage number, the disappear tweens are joined to the delay interval and
			// start together with it, right after the appear phase.
			tween = DOTween.Sequence()
				.Append(transform.DOMove(randomPosition, 0.0f).SetRelative())
				.Append(transform.DOBlendableMoveBy(new Vector3(xMove, 0, 0), appearTime).SetRelative().SetEase(Ease.InSine))
				.Join(transform.DOBlendableMoveBy(new Vector3(0, yMove, 0), appearTime).SetRelative().SetEase(Ease.OutSine))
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
