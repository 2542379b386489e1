/*
 * Shows one combat unit's health, protection and focus as an animated bar, and forwards pointer
 * hover and click on it to the combat UI event system. Assigning a different unit only sets a
 * flag. The next Update consumes it to show or hide the content and to make the next health and
 * protection values snap instead of animate. After that, Update polls the unit every frame, and
 * each setter animates only when the value differs from its cached copy. Focus is drawn on a row
 * of instantiated bar children whose sprites cycle through stages as focus wraps past the bar
 * count, and a highlight walks along the bars while a focus buff is available.
 */
using System.Linq;
using DG.Tweening;
using Rewired;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace NorviVan.UI
{
	public class CharacterBar : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
	{

		public RectTransform ContentRoot;
		public Image Background;

		public Image healthFlash;
		public Image healthFront;
		public TMPro.TMP_Text characterName;

		public LocalizedString nonamePlayer;
		public LocalizedString nonameEnemy;

		public TMPro.TMP_Text armorText;
		public TMPro.TMP_Text healthText;
		public Image armorBackground;

		public TMPro.TMP_Text focusTotalText;
		public Sprite[] barStages;
		public Sprite negativeFocus;

		public GameObject focusBarPrefab;
		public RectTransform focusBarContainer;

		public UITextHint focusTooltipNormal;
		public UITextHint focusTooltipNegative;

		public int maxFocusBars = 3;
		/// <summary>
		/// Starts at -1 so the first MakeFocusBars call always builds and activates the row.
		/// </summary>
		private int barsCreated = -1;

		/// <summary>
		/// Starts true so the first Update runs RefreshUnitChange even when no unit was ever
		/// assigned, which hides the content.
		/// </summary>
		private bool needUnitAssignmentRefresh = true;
		public float fillSpeed = 0.5f;

		bool grayscale;
		private CombatUnit _unit;
		public CombatUnit unit
		{
			get { return _unit; }
			set
			{
				// Reassigning the same unit does nothing, so animations are not reset by repeated
				// assignment.
				if (_unit != value)
				{
					needUnitAssignmentRefresh = true;
					_unit = value;
				}
			}
		}

		private bool firstHealthSet = false;

		/// <summary>
		/// -1 means no focus has been shown yet, which also keeps SetFocus from playing the gain
		/// flash on its first call.
		/// </summary>
		private int oldFocus = -1;
		private int health = -1;
		private int maxHealth = -1;

		public float pendingFocusBuffMoveTime = 0.2f;
		public float pendingFocusBuffFadeLength = 0.2f;
		public float pendingFocusBuffGap = 0.6f;
		private float blinkTimer;

		private int blinkPosition = -1;

		private int lastProtectionAmount = -1;
		private bool firstProtectionSet;

		void Start()
		{
			MakeFocusBars();
		}

		void OnEnable()
		{
			// Re-enabling makes the next health and protection values snap instead of animating
			// from stale cached values.
			firstHealthSet = true;
			firstProtectionSet = true;
		}

		void Update()
		{
			if (needUnitAssignmentRefresh)
			{
				needUnitAssignmentRefresh = false;
				RefreshUnitChange();
			}

			if (unit == null)
			{
				return;
			}

			SetHealth(unit.health, unit.maxHealth);

			// Overwrites the serialized value every frame, so once SetFocus runs, MakeFocusBars
			// grows the row to four bars.
			maxFocusBars = 4;
			SetFocus((int)unit.StatusAmount("cw.focus_total"), (int)unit.StatusAmount("cw.focus_activated"));

			SetProtection((int)unit.StatusAmount("cw.protection"));

			if (CombatRunner.FocusBuffAvailable(unit))
			{
				BlinkPendingFocusBuff();
			}

			if (characterName != null)
			{
				string name = unit?.config?.NameWithFallback;
				if (name == null)
				{
					// Side 1 gets the enemy fallback name and every other side gets the player
					// one.
					name = unit.side == 1 ? nonameEnemy.GetLocalizedString() : nonamePlayer.GetLocalizedString();
				}
				characterName.text = name;
			}
		}

		void RefreshUnitChange()
		{
			if (unit == null)
			{
				if (ContentRoot.gameObject.activeSelf)
				{
					ContentRoot.gameObject.SetActive(false);
				}
			}
			else
			{
				if (!ContentRoot.gameObject.activeSelf)
				{
					ContentRoot.gameObject.SetActive(true);
				}
			}

			firstHealthSet = true;
			firstProtectionSet = true;
		}

		void AdjustHealthBarColors(float percentage)
			{
			// Opaque mid-grey shown on the background at zero health; the grayscale flag keeps the
			// colour from being reassigned every call.
			var transparent = new Color32(0x7F, 0x7F, 0x7F, 255);

			if (percentage < Mathf.Epsilon)
			{
				if (!grayscale)
				{
					Background.color = transparent;
					grayscale = true;
				}
			}
			else
			{
				if (grayscale)
				{
					Background.color = Color.white;
					grayscale = false;
				}
			}
		}

		public void SetHealth(int amount, int maxAmount)
		{
			// Snap path: finish any running tweens, then set both fills and the text directly.
			if (firstHealthSet)
			{
				firstHealthSet = false;
				float nextHealth = (float)amount / maxAmount;
				healthFlash.DOComplete();
				healthFlash.fillAmount = nextHealth;
				healthFront.fillAmount = nextHealth;
				healthText.DOComplete();
				healthText.text = $"{amount}/{maxAmount}";
				AdjustHealthBarColors(nextHealth);
			}
			else if (health != amount || maxHealth != maxAmount)
			{
				float nextHealth = (float)amount / maxAmount;
				// Animated path: the front fill jumps at once while the flash fill eases to the
				// same value over fillSpeed, so the difference shows as a flash strip. Greying is
				// decided only after the flash finishes.
				healthFlash.DOComplete(true);
				healthFront.fillAmount = nextHealth;
				healthFlash.DOFillAmount(nextHealth, fillSpeed).SetEase(Ease.InSine).OnComplete(() => { AdjustHealthBarColors(healthFront.fillAmount); });
				healthText.DOComplete();
				// Counts the text from the old to the new health. The lambda reads the maxHealth
				// field, which is updated below before the tween runs, so the new maximum is
				// shown.
				DOVirtual.Int(health, amount, fillSpeed, x => { healthText.text = $"{x}/{maxHealth}"; }).SetTarget(healthText);
			}
			health = amount;
			maxHealth = maxAmount;
		}

		void MakeFocusBars()
		{
			// Only acts when the target count changed. Missing children are instantiated, then the
			// first maxFocusBars children are activated and the rest deactivated; extra children
			// are never destroyed.
			if (barsCreated != maxFocusBars)
			{
				while (focusBarContainer.childCount < maxFocusBars)
				{
					Instantiate(focusBarPrefab, Vector3.zero, Quaternion.identity, focusBarContainer);
				}

				int childCount = focusBarContainer.childCount;
				for (int i = 0; i < childCount; i++)
				{
					focusBarContainer.GetChild(i).gameObject.SetActive(i < maxFocusBars);
				}
				barsCreated = maxFocusBars;
			}
		}

		public void SetFocus(int focus, int activatedAmount)
		{
			if (focus == oldFocus)
			{
				return;
			}

			MakeFocusBars();

			int barCount = maxFocusBars;
			// Example with 4 bars and focus 6: fillBars = 2 and stage = 1.
			int fillBars = focus % barCount;
			int stage = focus / barCount;
			int oldStage = 0;
			int currStage = 1;

			if (stage >= 1)
			{
				var lastId = barStages.Length - 1;

				// Stages cycle through barStages indices 1..lastId; index 0 only appears as the
				// back sprite at stage 0. With 4 sprites (lastId 3): stage 1 gives back 1 and
				// front 2, stage 2 gives back 2 and front 3, and stage 3 gives back 3 and front 1.
				oldStage = (stage - 1 + lastId) % lastId;
				currStage = (1 + oldStage) % lastId;

				oldStage++;
				currStage++;
			}

			//crystal to shine

			int from = -100;
			int to = -100;
			// The range of newly gained focus points, set only for an increase from a value
			// already shown. The -100 sentinel matches no bar id.
			if (focus > oldFocus && focus > 0 && oldFocus >= 0)
			{
				from = oldFocus + 1;
				to = focus;
			}

			Sprite backSprite = barStages[oldStage];

			// More activated than total focus: unfilled bars use the negative sprite, and the
			// negative tooltip replaces the normal one.
			if (focus < activatedAmount)
			{
				backSprite = negativeFocus;

				focusTooltipNegative.enabled = true;
				focusTooltipNormal.enabled = false;
			}
			else
			{
				focusTooltipNegative.enabled = false;
				focusTooltipNormal.enabled = true;
			}

			//set sprite
			for (int i = 0; i < barCount; i++)
			{
				// Assumes the container has at least barCount children, which MakeFocusBars
				// ensures.
				Image front = focusBarContainer.GetChild(i).GetComponent<Image>();

				if (front != null)
				{
					Sprite sprite = i < fillBars ? barStages[currStage] : backSprite;
					front.sprite = sprite;
				}

				//fade
				int id = i < fillBars ? i + stage * barCount + 1 : i + (stage - 1) * barCount + 1;

				// The id is the 1-based focus point a bar stands for. Filled bars hold points of
				// the current stage and unfilled bars hold points of the previous one. With 4 bars
				// and focus 6, the ids are 5, 6, 3, 4, so going from 4 to 6 (from 5, to 6) flashes
				// bars 0 and 1.
				if (id >= from && id <= to)
				{
					// Child 0 of each bar is its crystallization overlay, faded from fully opaque
					// to clear over 0.8s.
					Image crystallization = front.transform.GetChild(0).GetComponent<Image>();
					crystallization.DOFade(0f, 0.8f).From(1f, true, false);
				}
			}

			focusTotalText.text = focus.ToString();
			oldFocus = focus;
		}

		void BlinkPendingFocusBuff()
		{
			// Each pendingFocusBuffMoveTime step pulses the next bar's overlay. Once the position
			// passes the last bar, it resets to -1 and waits pendingFocusBuffGap. With the
			// defaults and 4 bars, that is four pulses 0.2s apart, then a 0.6s pause.
			blinkTimer -= Time.deltaTime;
			if (blinkTimer <= 0)
			{
				blinkPosition++;
				if (blinkPosition >= 0 && blinkPosition < maxFocusBars)
				{
					Image crystallization = focusBarContainer.GetChild(blinkPosition).GetComponent<Image>().transform.GetChild(0).GetComponent<Image>();
					crystallization.DOFade(0.75f, pendingFocusBuffFadeLength).SetEase(Ease.OutFlash, 2, 0).From(0f, true, false);
				}
				blinkTimer = pendingFocusBuffMoveTime;
				if (blinkPosition >= maxFocusBars)
				{
					blinkPosition = -1;
					blinkTimer = pendingFocusBuffGap;
				}
			}
		}

		public void SetProtection(int amount)
		{
			// Snap path: amounts of zero or less hide the armor background and clear the text.
			if (firstProtectionSet)
			{
				armorText.DOComplete();
				if (amount > 0)
				{
					armorBackground.enabled = true;
					armorText.text = amount.ToString();
				}
				else
				{
					armorBackground.enabled = false;
					armorText.text = "";
				}
				firstProtectionSet = false;
				lastProtectionAmount = amount;
			}
			else
			{
				if (lastProtectionAmount != amount)
				{
					if (amount > 0)
					{
						// The background is shown at once for a positive amount but hidden only
						// when the count finishes. At that point lastProtectionAmount holds the
						// latest amount, not the one this tween targeted.
						armorBackground.enabled = true;
					}
					armorText.DOComplete(true);
					DOVirtual.Int(lastProtectionAmount, amount, fillSpeed, x => { armorText.text = $"{x}"; }).OnComplete(() => {
						if (lastProtectionAmount <= 0)
						{
							armorBackground.enabled = false;
							armorText.text = "";
						}
					}).SetTarget(armorText);
					lastProtectionAmount = amount;
				}
			}
		}

		public void OnPointerEnter(PointerEventData eventData)
		{
			// Hover is ignored with a hidden cursor or a still pointer, so an enter caused by the
			// bar moving under a resting pointer sends nothing.
			if (!Cursor.visible)
				return;

			if (!eventData.IsPointerMoving())
				return;

			var ev = new UnitHoverd();
			ev.unit = unit;
			SceneSingleton<CombatUIInteractions>.instance.events?.SendEvent<UnitHoverd>(unit, ev);
		}

		public void OnPointerExit(PointerEventData eventData)
		{
			var ev = new UnitHoverEnd();
			ev.unit = unit;
			SceneSingleton<CombatUIInteractions>.instance.events?.SendEvent<UnitHoverEnd>(unit, ev);
		}

		public void OnPointerClick(PointerEventData eventData)
		{
			if (eventData.button == PointerEventData.InputButton.Left)
			{
				var ev = new UnitClicked();
				ev.unit = unit;
				SceneSingleton<CombatUIInteractions>.instance.events?.SendEvent<UnitClicked>(unit, ev);
			}
			else
			{
				// A left click reports the unit; any other button only cancels an active
				// selection.
				if (SceneSingleton<CombatUIInteractions>.instance.SelectionActive)
				{
					SceneSingleton<CombatUIInteractions>.instance.CancelSelection();
				}
			}
		}

	}
}
