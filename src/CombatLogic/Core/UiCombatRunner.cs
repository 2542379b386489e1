/*
 * Scene singleton that owns the UiCombatRun and drives it each frame. Update first processes
 * animation events. It then advances combat ticks at a pace that speeds up while nothing
 * interesting happens. It also ends the fight when one side is empty. The class maps side and slot
 * numbers to world positions using the current background's two spots. It creates effect
 * animations from data-defined frame lists or from prefabs, and it builds unit drawers and
 * backgrounds. Init runs in Awake and creates the runner, which Update and most methods use
 * directly.
 */
using System;
using System.Collections.Generic;
using Localization = UnityEngine.Localization;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

namespace NorviVan {
	public class UiCombatRunner : SceneSingleton<UiCombatRunner> {
		public UiCombatRun runner;
		public CombatUnitDrawer unitPrefab;
		public CombatBackground combatBackgroundTemplate;
		public Image speedDebug;
		public Localization.LocalizedString isFocusedMessage;
		public AudioSource audioSource;
		public ResourceManager resources;
		public SpriteEffectAnimation effectAnimatioPrefab;
		public SpriteRenderer plainSpriteEffectPrefab;

		/// <summary>
		/// Default world offsets per row (Y) and per column (X) from a side's spot, used unless the
		/// background overrides them.
		/// </summary>
		public Vector3 spotOffsetY = new Vector3(20, 10);
		public Vector3 spotOffsetX = new Vector3(50, 0);
		public Transform spot1 => background != null ? background.spot1 : null;
		public Transform spot2 => background != null ? background.spot2 : null;

		/// <summary>
		/// A zero override vector means the default offset is used.
		/// </summary>
		public Vector3 effectiveSpotOffsetY => 
			(background != null && background.SpotOffsetYOverride != Vector3.zero) ? background.SpotOffsetYOverride : spotOffsetY;
		public Vector3 effectiveSpotOffsetX => 
			(background != null && background.SpotOffsetXOverride != Vector3.zero) ? background.SpotOffsetXOverride : spotOffsetX;

		/// <summary>
		/// Tick pacing: the tick length moves between minTickTime and normalTickTime, shrinking by
		/// tickSpeedup per second of quiet ticks.
		/// </summary>
		public float normalTickTime = 0.2f;
		public float minTickTime = 0.01f;
		public float tickSpeedup = 0.1f;
		private float currentTickLength;

		public bool stopWhenOneSideEmpty = true;

		private float tickProgress;

		public float TimeUntilTickIncrease {
			get {
				return CurrentTickLength - tickProgress;
			}
		}

		/// <summary>
		/// Clamped, so the unset value 0 reads as minTickTime.
		/// </summary>
		public float CurrentTickLength {
			get {
				return Math.Clamp(currentTickLength, minTickTime, normalTickTime);
			}
		}

		public CombatBackground background;

		/// <summary>
		/// Cache keyed by side*4+pos; keys stay distinct for pos from 0 to 3.
		/// </summary>
		private Dictionary<int, Transform> placeholderTransforms = new Dictionary<int, Transform>();

		protected override void Awake() {
			base.Awake();
			Init();
			audioSource = GetComponent<AudioSource>();
			var music = MusicHandler.currentHandler;
			if (music) {
				music.Connect(Profile.GetSettings());
				MusicHolder.instance.SetSoundtrackGroup("combat");
				MusicHolder.instance.PlayRandomSoundtrack();
			}
		}

		/// <summary>
		/// Idempotent: a second call returns at once once the runner exists.
		/// </summary>
		public void Init() {
			if (runner != null) {
				return;
			}
			runner = new UiCombatRun(this);
			runner.io = this;
			runner.Reset();
			Debug.Log("UI Init called");
		}

		[ContextMenu("Resume")]
		private void Resume() {
			runner.run = true;
		}

		private void Update() {
			if (speedDebug) {
				// Fill is 0 at minTickTime and 1 at normalTickTime.
				speedDebug.fillAmount = (currentTickLength - minTickTime) / (normalTickTime - minTickTime);
			}
			if (runner.run && Time.deltaTime > 0) {
				// Ticks do not advance on frames where animation events ask for a UI refresh.
				var needRefresh = runner.ProcessAnimationEvents(Time.deltaTime, true);
				if (needRefresh) {
					runner.events.SendEvent<UIRefreshEvent>(this, null);
				} else {
					// An interesting last tick resets the pace; otherwise the length shrinks by
					// deltaTime*tickSpeedup. With the defaults, going from 0.2 to 0.01 takes
					// (0.2-0.01)/0.1 = 1.9 seconds.
					if (runner.LastInterestingTick == runner.CurrentTick) {
						currentTickLength = normalTickTime;
					} else {
						currentTickLength = Math.Clamp(currentTickLength - Time.deltaTime * tickSpeedup, minTickTime, normalTickTime);
					}
					if (tickProgress > CurrentTickLength) {
						if (!runner.OneSideEmpty() || !stopWhenOneSideEmpty) {
							// tickProgress resets only on a successful advance; otherwise it stays
							// above the length, and the tick is retried on the next frame.
							if (runner.TryProcessTickAndAdvance()) {
								tickProgress = 0;
							}
							runner.events.SendEvent<UIRefreshEvent>(this, null);
						}
					} else {
						tickProgress += Time.deltaTime;
					}

					if (stopWhenOneSideEmpty && runner.ShouldEndGame()) {
						// Listeners can cancel the end of the combat by setting canceled on this
						// event.
						var ev = new CombatMaybeEnded();
						runner.events.SendEvent(this, ev);
						if (!ev.canceled) {
							runner.EndBasedOnRemainingUnits();
						}
					}
				}
			}
		}

		public Vector3 CombatPosToDrawPosition(int side, int pos) {
			if (spot1 == null || spot2 == null)
				return new Vector3(side * 10 + pos, 0, 0);
			var positions = runner.PositionToColRow(pos);
			// x holds the column and y the row; for example, column 1 at row 0 with the defaults
			// gives offset (50,0), which is mirrored to (-50,0) for side 0.
			var offset = positions.y * effectiveSpotOffsetY + positions.x * effectiveSpotOffsetX;
			if (side == 0) {
				offset.x = -offset.x;
				return spot1.position + offset;
			} else {
				return spot2.position + offset;
			}
		}

		/// <summary>
		/// Each placeholder is created once, at the draw position that applies at that moment, and
		/// is then reused.
		/// </summary>
		public Transform PlaceholderTransform(int side, int pos) {
			var collisionId = side * 4 + pos;
			var trans = placeholderTransforms.GetValueOrDefault(collisionId);
			if (trans == null) {
				trans = new GameObject("PlaceholderPosition") {
					transform = {
						position = CombatPosToDrawPosition(side, pos)
					},
				}.transform;
				placeholderTransforms[collisionId] = trans;
			}
			return trans;
		}

		public Vector3 CombatPosToDrawPosition(CombatUnit unit) => CombatPosToDrawPosition(unit.side, unit.position);

		[ContextMenu("RefreshUnitPositions")]
		public void InitPositions() {
			foreach (var unit in runner.units) {
				unit.ui.transform.position = CombatPosToDrawPosition(unit);
			}
			runner.events.SendEvent<RefreshUnitPositions>(this, null);
		}

		public void DoMove(CombatAbility ability, List<CombatUnit> targets = null) {
			var unit = runner.UnitWithCurrentTurn();
			// Ignored when no unit has the current turn.
			if (unit == null) {
				return;
			}
			Debug.Log("Doing move " + ability.id + " " + ability.LocalizedName);
			runner.DoMove(unit, ability, targets);
		}

		public void PlaySound(string name, Vector2 position, float volume = 1, float delay = 0) {
			var clip = resources.GetSoundClip(name);
			// A missing clip only logs a warning; position and delay are not used.
			if (clip == null) {
				Debug.LogWarning("Missing sound '" + name + "'");
			}
			if (clip != null) {
				audioSource.PlayOneShot(clip, volume);
			}
		}

		/// <summary>
		/// Marker event types, sent with a null payload.
		/// </summary>
		public class UIRefreshEvent {
		}

		public class RefreshUnitPositions {
		}

		private EffectAnimationBase makeFrameAnimation(XmlAnimationDescr frameAnimation, Vector2 position) {
			var spo = IxnenexPoolManager.Create<SpriteEffectAnimation>(effectAnimatioPrefab, position, Quaternion.identity);
			// Kept inactive while its frames are filled in, and activated again before it is
			// returned.
			spo.gameObject.SetActive(false);
			var anim = spo.SpriteAnimation;
			var totalFrames = frameAnimation.TotalFrameCount;
			// The pooled sprite array is reused when its length already matches the frame count.
			if (anim.animationParts == null || anim.animationParts.Length != totalFrames) {
				anim.animationParts = new Sprite[totalFrames];
			}
			// Prefix mode loads sprites named prefix_0 to prefix_{frameCount-1}; otherwise the
			// explicit frame names are loaded in order.
			if (!string.IsNullOrEmpty(frameAnimation.framePrefix) && frameAnimation.frameCount > 0) {
				for (var i = 0; i < frameAnimation.frameCount; ++i) {
					anim.animationParts[i] = resources.GetSprite(string.Format("{0}_{1}", frameAnimation.framePrefix, i));
				}
			} else {
				var i = 0;
				foreach (var name in frameAnimation.frames) {
					var sprite = resources.GetSprite(name);
					anim.animationParts[i++] = sprite;
				}
			}
			anim.GetComponent<SpriteRenderer>().flipX = frameAnimation.flipX;

			anim.animTime = frameAnimation.FrameTime;
			anim.loop = frameAnimation.loop;
			spo.gameObject.SetActive(true);
			return spo;
		}

		/// <summary>
		/// Data-defined animation ids are checked before prefab names; returns null when neither
		/// exists.
		/// </summary>
		public EffectAnimationBase EffectAnimation(string name, Vector2 position, Vector3 scale) {
			EffectAnimationBase effect;
			if (runner.data.AnimationById.TryGetValue(name, out var frameAnimation)) {
				effect = makeFrameAnimation(frameAnimation, position);
			} else {
				var prefab = resources.GetPrefabt<EffectAnimationBase>(name);
				if (prefab == null) {
					Debug.LogWarning("Animation '" + name + "' not found");
					return null;
				}
				effect = IxnenexPoolManager.Create<EffectAnimationBase>(prefab, position, Quaternion.identity);
			}
			effect.transform.localScale = scale;
			return effect;
		}

		[ContextMenu("Dump state")]
		public void DumpRunnerState() {
			runner.DumpState();
		}

		public CombatUnitDrawer MakeDrawer(CombatUnit unit) {
			var cfg = unit?.config?.visuals;
			unit.ui = null;
			CombatUnitDrawer drawerPrefab = null;
			// Uses the visuals prefab when one is configured and found, and unitPrefab otherwise.
			if (cfg != null && cfg.prefab != null) {
				drawerPrefab = resources.GetPrefabt<CombatUnitDrawer>(cfg.prefab?.path, true);
			}
			if (drawerPrefab == null) {
				drawerPrefab = unitPrefab;
			}
			unit.ui = Instantiate(drawerPrefab);
			// Drawers for every side other than 0 are mirrored on x, and the unit and the drawer
			// are linked both ways.
			unit.ui.flipBase.transform.localScale = new Vector3(unit.side == 0 ? 1 : -1, 1, 1);
			unit.ui.unit = unit;
			return unit.ui;
		}

		public void LoadBackground(string name) {
			BackgroundConfig backData;
			CombatBackground backgroundPrefab = combatBackgroundTemplate;
			var needsSpriteLoad = true;
			var spriteName = name;
			var offset = Vector2.zero;
			// A background config entry chooses its own prefab, which needs no sprite, or else the
			// template with its Image and offset. Without an entry, a prefab of that name is
			// tried, and then the template with a sprite of that name.
			if ((backData = runner.data.backgrounds.ItemById(name)) != null) {
				if (backData.prefab != null) {
					backgroundPrefab = resources.GetPrefabt<CombatBackground>("Assets/Prefabs/Combat/Backgrounds/" + backData.prefab, false);
					needsSpriteLoad = false;
				}
				spriteName = backData.Image;
				offset = backData.offset;
			} else {
				if (resources.GetPrefabt<CombatBackground>("Assets/Prefabs/Combat/Backgrounds/" + name, false) is CombatBackground res) {
					backgroundPrefab = res;
					needsSpriteLoad = false;
				}
			}
			Sprite spritePtr2 = null;
			if (backgroundPrefab == null) {
				Debug.LogWarning("Failed to load background '" + name + "', missing prefab");
			}
			if (needsSpriteLoad) {
				spritePtr2 = resources.GetSprite(spriteName, "Assets/Sprites/CombatBackgrounds");
				if (spritePtr2 == null) {
					Debug.LogWarning("Failed to load background '" + name + "' -> '" + spriteName + "'");
					return;
				}
			}
			CombatBackground backMain = null;
			if (backgroundPrefab!=null) {
				backMain = UnityEngine.Object.Instantiate(backgroundPrefab, Vector3.zero, Quaternion.identity);
			}
			// Returns before touching the current background when no prefab could be instantiated.
			if (backMain == null) {
				Debug.LogWarning("Failed to load background '" + name + "'");
				return;
			}
			if (needsSpriteLoad) {
				backMain.SetSprite(spritePtr2, offset);
			}
			// The old background is destroyed only after the new one exists; listeners are then
			// told about it, and all units are repositioned against the new spots.
			var oldBack = background;
			background = backMain;
			if (oldBack) {
				Destroy(oldBack.gameObject);
			}
			ObserverEngineScene.Events.SendEvent(background, new LevelChanged { background = background });
			InitPositions();
		}
	}
}
