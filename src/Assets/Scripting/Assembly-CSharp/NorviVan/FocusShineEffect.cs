/*
 * Plays an outline shine over a combat unit's sprite by driving material properties. The object
 * may be enabled before or after SetParam supplies the target, and whichever comes second starts
 * Run. Run tweens _CircleAmount, the outline color and _DisappearAmount, then deactivates the
 * object. LateUpdate keeps the copied sprite and the shader center in line with the unit each
 * frame. OnDisable raises OnFinish, returns the object to the pool and drops the target.
 */
using DG.Tweening;
using UnityEngine;

namespace NorviVan
{
	public class FocusShineEffect : EffectAnimationBase
	{
		public float growT = 0.2f;
		public float holdT = 0.3f;
		public float colorChangeTime = 0.15f;
		public float outlineBreakTime = 0.3f;

		public float maxAmount = 1.0f;

		public SpriteRenderer outputSprite;

		public Ease growEase;
		public Ease colorEase;
		public Ease breakEase;

		public Color color1, color2;

		private CombatUnit target;
		private Material material;

		private int running = 0; //0 = off, 1 = deffered, 2 = on

		public override void Stop()
		{

		}

		private void OnEnable()
		{
			if (target != null)
			{
				Run();
			}
			running = 1;
		}

		public override void SetParam(CombatUnit target, long amount)
		{
			this.target = target;
			// Copies the unit's current sprite so the material draws over the same image.
			outputSprite.sprite = target.ui.baseDrawer.sprite;

			if (running == 1)
			{
				Run();
			}
		}

		private void Run()
		{
			running = 2;
			if (material == null)
			{
				// Reading SpriteRenderer.material gives a per-renderer copy, which is cached here
				// and destroyed in OnDestroy.
				material = outputSprite.material;
			}
			CombatUnitDrawer drawer = target?.ui;
			if (drawer == null)
			{
				return;
			}
			//Fix center position
			Vector2 pos = drawer.MiddlePosition() - (Vector2)drawer.baseDrawer.transform.position;
			Sprite sprite = outputSprite.sprite;
			// Sprite position in its texture plus pivot, minus the trimmed-rect offset; the center
			// is then moved by the gap between the unit's middle and its drawer origin.
			var offsetCenter = sprite.textureRect.position + sprite.pivot - sprite.textureRectOffset;

			Vector2 center = offsetCenter + pos;

			material.SetVector("_CenterPos", center);
			material.SetColor("_OutlineColor", color1);
			material.SetFloat("_CircleAmount", 0f);

			// The circle grows from 0 to 35 over growT, then is swapped for the full outline,
			// which holds for holdT while its color moves to color2; _DisappearAmount then falls
			// from 1 to 0 over outlineBreakTime.
			DOTween.Sequence()
				.Append(material.DOFloat(35f, "_CircleAmount", growT).From(0, true).SetEase(growEase))
				.AppendCallback(() =>
				{
					material.SetFloat("_DisappearAmount", 1.0f);
					material.SetFloat("_CircleAmount", 0.0f);
				})
				.AppendInterval(holdT)
				.Join(material.DOColor(color2, "_OutlineColor", colorChangeTime).SetEase(colorEase))
				.Append(material.DOFloat(0.0f, "_DisappearAmount", outlineBreakTime).SetEase(breakEase).From(1, true))
				.OnComplete(() => {
					gameObject.SetActive(false);
				});
		}

		private void LateUpdate()
		{
			CombatUnitDrawer drawer = target?.ui;
			if (drawer == null)
			{
				return;
			}
			outputSprite.sprite = drawer.baseDrawer.sprite;

			//Fix center position
			Vector2 pos = drawer.MiddlePosition() - (Vector2)drawer.baseDrawer.transform.position;
			Sprite sprite = outputSprite.sprite;
			var offsetCenter = sprite.textureRect.position + sprite.pivot - sprite.textureRectOffset;

			Vector2 center = offsetCenter + pos;

			material.SetVector("_CenterPos", center);
		}

		private void OnDestroy()
		{
			Destroy(material);
		}

		private void OnDisable()
		{
			running = 0;
			OnFinish.Invoke();
			IxnenexPoolManager.Return(gameObject);
			target = null;
		}
	}
}
