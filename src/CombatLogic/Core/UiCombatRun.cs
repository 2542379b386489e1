/*
 * Connects the combat rules in CombatRunner to the Unity scene by sending its presentation hooks
 * (sounds, effect, unit and projectile animations, toasts, unit spawning and removal) to the
 * UiCombatRunner held in io. Each animation method returns a CombatAnimationHandle. The handle
 * finishes when the Unity-side OnFinish event fires or the tween completes. When nothing can be
 * shown, the handle wraps a null animation instead. Interactive turns are coroutines that yield
 * AsyncFuncResult values. They summon team members, offer focus buffs, wait for the player's move,
 * offer buffs again and then end the turn. Removing a unit starts a coroutine that plays its death
 * animation and then destroys its drawer.
 */
using System.Collections.Generic;
using System.Linq;
using Localization = UnityEngine.Localization;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;

namespace NorviVan {
	/// <summary>
	/// Bridge class that connects CombatRunner to UiCombatRunner and to resources.
	/// </summary>
	public class UiCombatRun : CombatRunner {
		/// <summary>
		/// Scene component that receives every presentation call; the constructor sets it, and
		/// UiCombatRunner.Init assigns it again.
		/// </summary>
		public UiCombatRunner io;

		public UiCombatRun(UiCombatRunner io) : base() {
			this.io = io;
			events.AddListener<UnitMovedEvent>(OnUnitMoved);
		}

		/// <summary>
		/// The delay and position are passed on, but UiCombatRunner.PlaySound uses only the clip
		/// name and the volume.
		/// </summary>
		public override void PlaySound(string name, float volume = 1, float delay = 0, Vector2 position = default) {
			io.PlaySound(name, position, volume, delay);
		}

		/// <summary>
		/// Shared effect that only sets the animation name "Death"; its other fields keep the
		/// UnitAnimationEffect defaults.
		/// </summary>
		private static readonly UnitAnimationEffect DEATH_EFFECT = MakeDeathEffect();

		private static UnitAnimationEffect MakeDeathEffect() {
			var eff = new UnitAnimationEffect();
			eff.name = "Death";
			return eff;
		}

		public override CombatAnimationHandle EffectAnimation(string name, Vector2 position, Vector3 scale) {
			var anim = io.EffectAnimation(name, position, scale);
			if (anim == null) {
				return new CombatAnimationHandle((EffectAnimationBase)null);
			}
			// Clearing first leaves this handle's finish as the only listener, so an effect object
			// taken from the pool does not also finish a handle from an earlier use.
			anim.OnFinish.RemoveAllListeners();
			var res = new CombatAnimationHandle(anim);

			anim.OnFinish.AddListener(() => {
				OnFinishAnimation(res);
			});
			return res;
		}

		/// <summary>
		/// Returns (0,0) when the target or its drawer is null, or when the region is not one of
		/// the four handled cases.
		/// </summary>
		private Vector2 UnitPosition(BodyRegion placement, CombatUnit target) {
			Vector2 unitPosition = new Vector2(0, 0);
			if (target?.ui != null) {
				switch (placement) {
				case BodyRegion.Weapon:
					unitPosition = target.ui.WeaponPosition();
					break;
				case BodyRegion.Head:
					unitPosition = target.ui.HeadPosition();
					break;
				case BodyRegion.Middle:
					unitPosition = target.ui.MiddlePosition();
					break;
				case BodyRegion.Base:
					unitPosition = target.ui.transform.position;
					break;
				}
			}
			return unitPosition;
		}

		/// <summary>
		/// target must be non-null, because its ui is read before any check.
		/// </summary>
		public override CombatAnimationHandle UnitAnimation(UnitAnimationEffect effect, CombatUnit target) {
			CombatUnitDrawer unit = target.ui;
			if (unit == null) {
				return new CombatAnimationHandle((EffectAnimationBase)null);
			}
			var spo = unit.GetComponent<AnimatorAnimationHandler>();
			if (spo == null) {
				return new CombatAnimationHandle((EffectAnimationBase)null);
			}
			var res = unit.GetComponent<Animator>();
			spo.PlayAnimation(effect.name, effect.forceRestart);
			res.speed = effect.speed;
			var ret = new CombatAnimationHandle(spo);
			spo.OnFinish.RemoveAllListeners();
			spo.OnFinish.AddListener(() => {
				// Puts the animator speed back to 1 so that the speed set for this effect does not
				// carry over to later animations.
				res.speed = 1;
				OnFinishAnimation(ret);
			});
			return ret;
		}

		/// <summary>
		/// The offset is multiplied by the scale, so it mirrors together with the effect; for
		/// example, a side 1 unit with Character direction and offset (2,1) gets scale (-1,1), and
		/// the effect is placed at pos + (-2,1).
		/// </summary>
		public override CombatAnimationHandle EffectAnimation(string name, BodyRegion placement, AnimationDirection direction, Vector2 offset, CombatUnit target = null, bool flipY = false) {
			if (target?.ui == null) {
				return new CombatAnimationHandle((EffectAnimationBase)null);
			}
			CombatUnit unitTarget = target;
			var pos = UnitPosition(placement, unitTarget);
			var scale = Vector3.one;
			switch (direction) {
			case AnimationDirection.Global:
				scale = Vector3.one;
				break;
			case AnimationDirection.GlobalFlipped:
				scale.x = -scale.x;
				break;
			case AnimationDirection.Character:
			case AnimationDirection.CharacterFlipped:
				if (unitTarget != null) {
					// Side 0 faces +x and every other side faces -x; CharacterFlipped inverts
					// this.
					scale.x = unitTarget.side == 0 ? 1f : -1f;
					if (direction == AnimationDirection.CharacterFlipped) {
						scale.x = -scale.x;
					}
				}
				break;
			}
			scale.y = flipY ? -1 : 1;
			pos += offset * (Vector2)scale;
			return EffectAnimation(name, pos, scale);
		}

		public void OnFinishAnimation(CombatAnimationHandle anim) {
			anim.Finish();
		}

		public override CombatAnimationHandle ProjectileAnimation(ProjectileIO config, CombatUnit source, CombatUnit target) {
			if (config == null) {
				return new CombatAnimationHandle((EffectAnimationBase)null);
			}
			// The handle is manual, so it finishes only in the sequence's OnComplete below.
			var result = new CombatAnimationHandle(manual: true);
			GameObject projectile = null;

			// A configured sprite takes precedence over config.animation.
			if (config.sprite != null) {
				var plainSprite = IxnenexPoolManager.Create<SpriteRenderer>(io.plainSpriteEffectPrefab, Vector3.zero, Quaternion.identity, null);
				plainSprite.sprite = io.resources.GetSprite(config.sprite);
				projectile = plainSprite.gameObject;
			} else {
				var anim = io.EffectAnimation(config.animation, Vector2.zero, Vector3.one);
				if (anim == null) {
					return new CombatAnimationHandle((EffectAnimationBase)null);
				}
				projectile = anim.gameObject;
			}

			var sourcePos = UnitPosition(config.sourcePosition, source);
			var targetPos = UnitPosition(config.targetPosition, target);
			projectile.transform.rotation = Quaternion.identity;
			projectile.transform.position = sourcePos;

			var sequence = DOTween.Sequence();
			switch (config.trajectory) {
				case ProjectileIO.Trajectory.Line: {
					sequence.Join(projectile.transform.DOMove(targetPos, config.time).SetEase(Ease.Linear));
					break;
				}
				case ProjectileIO.Trajectory.Arc:
				case ProjectileIO.Trajectory.ArcAuto: {
					var arcH = config.h;
					if (config.trajectory == ProjectileIO.Trajectory.ArcAuto) {
						// Arc height is 0.4 of the horizontal distance; for example, going from
						// x=0 to x=10 peaks 4 units above the straight line.
						arcH = Mathf.Abs(sourcePos.x - targetPos.x) * 0.4f;
					}
					sequence.Join(DOVirtual.Float(0f, 1f, config.time, (progress) => {
						var pos = Vector3.Lerp(sourcePos, targetPos, progress);
						// norm runs from -1 to 1, so the added height 1-norm² is 0 at both ends
						// and arcH at the halfway point.
						var norm = (progress - 0.5f) * 2;
						pos.y += arcH * (1 - norm * norm);
						projectile.transform.position = pos;
					}).SetEase(Ease.Linear).SetTarget(projectile));
					break;
				}
			}

			// Turns by 360*time/period degrees; for example, time 0.5 and period 0.25 give 720
			// degrees, two full turns. A negative period spins the other way, and periods of 0.01
			// or less are skipped.
			if (Mathf.Abs(config.rotationPeriod) > 0.01) {
				var angles = 360 * config.time / config.rotationPeriod;
				sequence.Join(projectile.transform.DORotate(new Vector3(0, 0, angles), config.time, RotateMode.LocalAxisAdd).SetEase(Ease.Linear));
			}

			sequence.OnComplete(() =>{
				result.Finish();
				IxnenexPoolManager.Return(projectile);
			});

			return result;
		}

		/// <summary>
		/// The drawer is captured first because unit.ui is cleared before the object is destroyed.
		/// </summary>
		private IEnumerator<AsyncFuncResult> HandleDeathAnimation(CombatUnit unit) {
			CombatUnitDrawer unitUi = unit.ui;
			var animation = UnitAnimation(DEATH_EFFECT, unit);
			yield return animation.Wait();
			// Waits for the animation to finish, then 0.8 seconds more, and only then removes the
			// visual.
			yield return AsyncFuncResult.Wait(0.8f);
			unit.ui = null;
			GameObject.Destroy(unitUi.gameObject);
		}

		public override void RemoveUnit(CombatUnit unit) {
			// The rules-side removal happens at once; the visual removal runs later as a combat
			// coroutine.
			base.RemoveUnit(unit);
			this.StartCombatCoroutine(HandleDeathAnimation(unit));
		}

		protected override CombatUnit SpawnUnitImpl(string id, int side, int pos = -1, bool schedulTurn = true, bool useVaraints = true) {
			// ignore passed useVariants because resource lookup is much more complicated
			var unit = base.SpawnUnitImpl(id, side, pos, schedulTurn);
			if (unit != null) {
				// The drawer is created, linked to io and placed at the draw position for the
				// unit's side and slot.
				io.MakeDrawer(unit);
				unit.ui.combatUI = io;
				unit.ui.transform.position = io.CombatPosToDrawPosition(unit);
			}
			return unit;
		}

		private void OnUnitMoved(object o, UnitMovedEvent ev) {
		}

		/// <summary>
		/// blocking is ignored; the toast is taken from the CombatUIInteractions component on io's
		/// object.
		/// </summary>
		public override void ShowToast(string message, bool blocking = false) {
			io.GetComponent<UI.CombatUIInteractions>().toast.ShowText(message);
		}

		public void PlayCombatEndFanfare(bool isVictory) {
			PlaySound(isVictory ? "Assets/Sound/Combat/general/victory_fanfare" : "Assets/Sound/Combat/general/defeat_fanfare");
		}

		public void DoFocusedMessage(CombatUnit unit) {
			PlaySound("Assets/Sound/Combat/general/focused");
			DoEffect("cw.focus_anim", Expression.ONE, null, unit);
			// The toast takes the unit's localized name as its argument, falling back to the
			// config id when there is no name.
			if (unit.config.name != null) {
				var loc = unit.config.name.LocalizedString;
				ShowToast(io.isFocusedMessage.GetLocalizedString(loc));
			} else {
				ShowToast(io.isFocusedMessage.GetLocalizedString(unit.config.id));
			}
		}

		/// <summary>
		/// Announces the focus once, then reopens the buff menu while a buff is still available and
		/// ShowForUnit returns true, for at most five openings: the pre-decrement takes 5 to 4, 3,
		/// 2, 1, 0 before the check fails. Each opening waits until the menu has closed.
		/// </summary>
		private IEnumerable<AsyncFuncResult> HandleFocusBuffChoice(CombatUnit unit) {
			if (FocusBuffAvailable(unit)) {
				DoFocusedMessage(unit);
				yield return AsyncFuncResult.Wait(2f);
				var buffMenu = UI.CombatUIInteractions.instance.focusBuffMenu;
				var attemptsRemaining = 5;
				while (FocusBuffAvailable(unit)
						&& (--attemptsRemaining >= 0)
						&& buffMenu.ShowForUnit(this, unit)) {
					while(buffMenu.menu.Openeed)
						yield return AsyncFuncResult.AnimationsDone();
					yield return AsyncFuncResult.AnimationsDone();
				}
			}
		}

		protected override IEnumerator<AsyncFuncResult> DoInteractiveTurn(CombatUnit unit) {
			yield return AsyncFuncResult.AnimationsDone();
			var summonFinished = false;
			if (UI.CombatUIInteractions.instance != null) {
				// SummonTeamMember returns true when it started a summon; the callback sets
				// summonFinished, and the loop repeats until no further summon starts.
				while (UI.CombatUIInteractions.instance.SummonTeamMember(false, (_) => summonFinished = true)) {
					while (!summonFinished) {
						yield return AsyncFuncResult.AnimationsDone();
					}
					summonFinished = false;
				}
			}
			foreach (var focus in HandleFocusBuffChoice(unit)) {
				yield return focus;
			}
			// Only a turn still in Starting moves to WaitingMove; the loop below then polls until
			// something else changes the state, for example a move made through DoMove.
			if (currentTurnProgress == TurnState.Starting) {
				currentTurnProgress = TurnState.WaitingMove;
			}
			while (currentTurnProgress == TurnState.WaitingMove) {
				yield return AsyncFuncResult.AnimationsDone();
			}
			yield return AsyncFuncResult.AnimationsDone();
			// A completed move is marked MoveFinished, and focus buffs are offered again unless
			// one side has no units left.
			if (currentTurnProgress == TurnState.DoingMove) {
				currentTurnProgress = TurnState.MoveFinished;
			}
			if (!ShouldEndGame()) {
				foreach (var focus in HandleFocusBuffChoice(unit)) {
					yield return focus;
				}
			}
			yield return AsyncFuncResult.AnimationsDone();
			EndTurnIfNotDone(unit);
		}

		public bool ShouldEndGame() {
			return OneSideEmpty();
		}
	}
}
