/*
 * Draws one combat unit on screen and animates it. It tweens the sprite between its slot and
 * approach spots, drives animator move values, a particle trail and movement sounds, and tints an
 * outline on the sprite's material from combinable flags. Update re-tweens the unit whenever its
 * slot index changes and refreshes its status effects. It also rebuilds the markers for pending
 * hostile actions aimed at the unit whenever enable or a status-effect event marks them dirty. The
 * approach, arrive and return methods each pick a destination and pass it to one shared tween
 * builder, which reports completion back to the runner through the handle it returns. A camera
 * holder, a spline-based arrow and two hover event payloads live alongside.
 */
using NorviVan.UI;
using Cinemachine;
using DG.Tweening;
using static NorviVan.Expression;
using Febucci.UI;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.U2D;

namespace NorviVan
{
    /// <summary>
    /// Needs baseDrawer assigned before Awake runs, because the outline material is taken from it
    /// there; unit and combatUI may stay null, in which case Update does nothing.
    /// </summary>
    public class CombatUnitDrawer : MonoBehaviour
    {
        /// <summary>
        /// Bits combine freely; UpdateOutline picks a single outline colour by priority, and
        /// OutlineBlinker only re-evaluates when two or more bits are set at once.
        /// </summary>
        [System.Flags]
        public enum OutlineFlags
        {
            None = 0,
            Hover = 1,
            PotentialTarget = 2,
            NotTargetAble = 4,
            /// <summary>
            /// Mask value 6, covering both PotentialTarget and NotTargetAble.
            /// </summary>
            TargetAbleFlags = 2 | 4,
            TargetSelected = 8,
            Attacker = 16,
            Attacked = 32
        }

        public CombatUnit unit;
        public SpriteRenderer selectionIndicator;
        public GameObject flipBase;
        public Transform weaponTransform;
        public Transform middleTransform;
        public Transform headTransform;

        public Color hoverColor;
        public Color potentialTargetColor;
        public Color targetSelectedColor;
        public Color attackColor;
        public Color attackedColor;
        /// <summary>
        /// Per-renderer material instance taken in Awake and destroyed in OnDestroy, so outline
        /// changes affect this unit only.
        /// </summary>
        private Material m_Material;
        public GameObject materialTarget;
        public Material animationMaterial => m_Material;

        public SpriteRenderer baseDrawer;

        public SpriteRenderer secondOutline;
        public UiCombatRunner combatUI;


        public DOTweenAnimation moveAnimation;
        public DOTweenAnimation approachAnimation;
        public DOTweenAnimation approachAnimationNormal;

        public ParticleSystem movementTrail;

        public UnitStatusEffectDisplay statusEffectDrawer;

        /// <summary>
        /// Starts at -1 so the first Update with a unit tweens it into its slot; ArriveAnimation
        /// and ReturnToPos also write it so Update doesn't start a second tween over theirs.
        /// </summary>
        int lastPos = -1;

        /// <summary>
        /// Set again on enable and just before each trail start, so the trail is rebuilt from
        /// whatever sprite is showing at that moment.
        /// </summary>
        bool needParticleSetup = true;

        public AnimatorAnimationHandler animationHandler;

        /// <summary>
        /// useMoveAnimation gates the animator "Move" values; haveMoveAnimation picks
        /// approachAnimationNormal over approachAnimation and tiltAngle over tiltMoreAngle.
        /// </summary>
        public bool useMoveAnimation = true;
        public bool haveMoveAnimation = false;

        public bool tiltWhenMove = true;

        public float tiltAngle = 30.0f;
        public float tiltMoreAngle = 30.0f;

        /// <summary>
        /// Fraction of the move tween's duration before the trail starts; a 0.5 s tween with 0.1
        /// starts the trail at 0.05 s.
        /// </summary>
        [Range(0f, 1f)]
        public float trailDelay = 0.1f;

        OutlineFlags _outlineFlags=OutlineFlags.None;

        /// <summary>
        /// Flipped every BlinkLength seconds of real time by OutlineBlinker.
        /// </summary>
        private bool outlineBlink;

        public float BlinkLength = 2.0f;

        /// <summary>
        /// The setter reapplies outline, targeting icon and big marker at once, so callers need no
        /// separate refresh.
        /// </summary>
        public OutlineFlags Outline
        {
            get
            {
                return _outlineFlags; 
            }
            set
            {
                _outlineFlags = value;
                UpdateOutline();
            }
        }

        public Transform targetedIndicatorGroup;
        [SerializeField]
        TargetingMarker targetedByEnemy;
        public GameObject targetedByAlly;

        public GameObject targetedBig;

        public SpriteRenderer targetingIcon;

        public Sprite[] targetingStateIcons = null;

        List<TargetingMarker> enemyMarkers = new List<TargetingMarker>();
        List<TargetingMarker> friendlyMarkers = new List<TargetingMarker>();

        /// <summary>
        /// Set by enable, status-effect events and initially; Update consumes it at most once per
        /// frame.
        /// </summary>
        bool dirtyTargetEstimates = true;

        /// <summary>
        /// Filled from the unit's status amounts in RefreshTargetEstimates before they are used for
        /// layout; -1 only until the first refresh.
        /// </summary>
        int lastEnemyTargeting = -1;
        int lastFriendlyTargeting = -1;
        public AudioClip[] forwardSound;
        public AudioClip[] backSound;


        private void Awake()
        {
            m_Material = baseDrawer.material;
        }

        void Start()
        {
            // Random value in [0, 1] for the animator's idleOffset, so each drawer starts with its
            // own offset.
            animationHandler.animator.SetFloat("idleOffset", Random.Range(0.0f, 1f));
        }

        void OnEnable()
        {
            StartCoroutine(OutlineBlinker());
            needParticleSetup = true;
            // Both subscriptions are undone in OnDisable; the status-effect one only marks
            // estimates dirty, while the hover one refreshes them straight away.
            ObserverEngineScene.Events.AddListener<UI.HoverInteractionsEnabled>(OnNotInteractive);
            ObserverEngineScene.Events.AddListener<StatusEffectChangeEvent>(OnStusEffectChange);

            dirtyTargetEstimates = true;
        }

        private void OnStusEffectChange(object sender, StatusEffectChangeEvent e)
        {
            dirtyTargetEstimates = true;
        }

        private void OnDisable()
        {
            // The null-conditional skips removal when EventsDontCreate yields no hub.
            ObserverEngineScene.EventsDontCreate?.RemoveListener<UI.HoverInteractionsEnabled>(OnNotInteractive);
            ObserverEngineScene.EventsDontCreate?.RemoveListener<StatusEffectChangeEvent>(OnStusEffectChange);
        }

        void Update()
        {
            if (unit == null)
            {
                return;
            }
            if (combatUI == null)
            {
                return;
            }

            // Compares slot indices, not world positions; the tween target is recomputed from side
            // and slot by combatUI.
            if (lastPos != unit.position)
            {
                moveAnimation.endValueV3 = combatUI.CombatPosToDrawPosition(unit.side, unit.position);
                moveAnimation.RecreateTweenAndPlay();

                lastPos = unit.position;
            }
            // Runs every frame, so status icons follow the unit without any event.
            statusEffectDrawer.FillForUnit(unit);

            if (dirtyTargetEstimates)
            {
                RefreshTargetEstimates();
                dirtyTargetEstimates = false;
            }
        }

        /// <summary>
        /// Builds and plays one DOTween sequence: the move tween, an optional lean that runs
        /// alongside it, a straightening step appended after it, and a delayed trail start. The
        /// handle is returned at once; completion is signalled by OnFinishAnimation only after the
        /// straightening ends, and that is also when the trail stops and, if stopMove, "Move" is
        /// reset to 0.
        /// </summary>
        CombatAnimationHandle DoMoveAnimation(
            Vector3 target,
            DOTweenAnimation tweenAnimation,
            bool stopMove = true)
        {
            var handle = new CombatAnimationHandle(true);
            tweenAnimation.endValueV3 = target;

            // Rebuilds the tween so the new end value is used instead of the one it was last built
            // with.
            tweenAnimation.RecreateTween();

            Sequence sequence = DOTween.Sequence();
            sequence.Append(tweenAnimation.tween);

            if (tiltWhenMove) {

                // Rotation is to an absolute z angle, negative when moving right; with tiltAngle
                // 30 and a target to the right, the base leans to -30 degrees over half the move
                // time.
                float angle = haveMoveAnimation ? tiltAngle : tiltMoreAngle;

                sequence.Insert(0,flipBase.transform
                                .DORotate(new Vector3(0, 0f, angle * (target.x > transform.position.x ? -1 : 1)),
                                tweenAnimation.duration * 0.5f));
                // Appended, so it runs after the move: a 0.5 s move gives 0.1 s of straightening
                // and completion at 0.6 s.
                sequence.Append(flipBase.transform
                                .DORotate(new Vector3(0, 0f, 0f), tweenAnimation.duration * 0.2f)
                                .SetEase(Ease.InOutQuad));
            }


            var moveTime = tweenAnimation.duration;
            // Hidden units (HideVisuals) get no trail.
            if (baseDrawer.enabled) {

                sequence.InsertCallback(moveTime * trailDelay, () => { needParticleSetup = true; StartTrail(); });
            }

            _ = sequence
                .OnComplete(() =>
                {
                    combatUI.runner.OnFinishAnimation(handle);
                    StopTrail();
                    if (stopMove)
                    {
                        animationHandler.animator.SetFloat("Move", 0);
                    }
                });

            _ = sequence.Play();
            return handle;
        }

        /// <summary>
        /// "NoMoving" is checked first, so it wins over every movement tag; any tag set without
        /// these four tags yields false.
        /// </summary>
        public bool HaveAproachMovement(TagSet tags)
        {
            if (tags.Contains("NoMoving"))
            {
                return false;
            }
            if (tags.Contains("Melee"))
            {
                return true;
            }
            if (tags.Contains("MoveToFieldCenter"))
            {
                return true;
            }
            if (tags.Contains("MoveToTargetSideCenter"))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Invalid targets (null, without ui, or the unit itself) return null here, before the list
        /// overload runs.
        /// </summary>
        public CombatAnimationHandle Approach(CombatUnit target, TagSet tags = null)
        {
            if (!IsValidApproachTarget(target))
                return null;

            return Approach(new List<CombatUnit>() { target }, tags);
        }

        public CombatAnimationHandle Approach(List<CombatUnit> targets, TagSet tags = null)
        {
            if (unit == null || unit.ui == null)
            {
                return null;
            }

            // Checked before the target list, so field-centre movement works even with a null or
            // empty list.
            if (tags is not null && tags.Contains("MoveToFieldCenter"))
            {
                return FinalizeApproach(SceneSingleton<UI.CombatUIInteractions>.instance.runner.io.background.center.position);
            }

            if (targets is null || targets.Count == 0)
            {
                return null;
            }

            // The side of the first target picks the spot. Both spot offsets are summed, x is
            // mirrored for side 0, and half is added: offsets (4,0,0) and (0,2,0) on side 0 give
            // (-4,2,0), adding (-2,1,0) to the spot.
            if (tags is not null && tags.Contains("MoveToTargetSideCenter"))
            {
                var targetSide = targets[0].side;
                var background = SceneSingleton<UI.CombatUIInteractions>.instance.runner.io.background;

                Transform targetSpot = null;

                var actionTarget = combatUI.effectiveSpotOffsetX;
                actionTarget += combatUI.effectiveSpotOffsetY;

                if (targetSide == 0)
                {
                    targetSpot = background.spot1;
                    actionTarget.x = -actionTarget.x;
                }
                else
                {
                    targetSpot = background.spot2;
                }
                var targetPos = targetSpot.position;

                targetPos += actionTarget / 2f;

                return FinalizeApproach(targetPos);
            }

            return ApproachTargets(targets, tags);
        }

        /// <summary>
        /// By default x comes from the valid target nearest in x to this unit; with
        /// "MoveBetweenTargets" it is the midpoint of the leftmost and rightmost valid targets. y
        /// is always the midpoint of their vertical extent. With self at x 0 and targets at (10,2)
        /// and (4,6), the default gives (4,4) plus the side offset; between mode gives (7,4).
        /// </summary>
        private CombatAnimationHandle ApproachTargets(List<CombatUnit> targets, TagSet tags = null)
        {
            CombatUnit target = targets[0];

            var selfPos = unit.ui.transform.position;
            var targetPos = Vector3.zero;

            float top = 0f;
            float bottom = 0f;
            float left = 0f;
            float right = 0f;

            float closestXDelta = 0;

            int haveValid = 0;
            bool isMoveBetween = tags is not null && tags.Contains("MoveBetweenTargets");
            bool isMoveClosest = !isMoveBetween;

            bool haveSomeValid = false;
            for (int i = 0; i < targets.Count; i++)
            {
                target = targets[i];
                if (IsValidApproachTarget(target))
                {
                    haveSomeValid = true;
                    // The first valid target seeds the position and all four bounds; later ones
                    // only widen or replace them.
                    if (haveValid == 0)
                    {
                        targetPos = target.ui.transform.position;
                        right = left = targetPos.x;
                        top = bottom = targetPos.y;
                        closestXDelta = Mathf.Abs(targetPos.x - selfPos.x);
                    }
                    haveValid++;
                    if (haveValid != 1)
                    {
                        Vector3 alternativePos = target.ui.transform.position;
                        if (isMoveClosest)
                        {
                            if (Mathf.Abs(alternativePos.x - selfPos.x) < closestXDelta)
                            {
                                targetPos.x = alternativePos.x;
                                closestXDelta = Mathf.Abs(targetPos.x - selfPos.x);
                            }
                        }
                        else if (isMoveBetween)
                        {
                            if (alternativePos.x > right)
                            {
                                right = alternativePos.x;
                            }
                            if (alternativePos.x < left)
                            {
                                left = alternativePos.x;
                            }
                        }

                        if (alternativePos.y > top)
                        {
                            top = alternativePos.y;
                        }
                        if (alternativePos.y < bottom)
                        {
                            bottom = alternativePos.y;
                        }
                    }
                }
            }

            // Returns null when no entry passes IsValidApproachTarget, so no animation or sound
            // starts.
            if (!haveSomeValid)
            {
                return null;
            }

            if (isMoveBetween)
            {
                targetPos.x = (left + right) / 2;
            }
            targetPos.y = (bottom + top) / 2;


            // Only the nearest-target mode gets the side offset; the between mode uses the
            // midpoint as is.
            if (isMoveClosest)
            {
                targetPos = AddApproachOffset(targetPos);
            }

            return FinalizeApproach(targetPos);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private bool IsValidApproachTarget(CombatUnit target)
        {
            // Reference comparison keeps a unit from ever approaching itself.
            return target is not null && target.ui != null && !ReferenceEquals(target, unit);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private Vector3 AddApproachOffset(Vector3 position)
        {
            // Adds effectiveSpotOffsetX.x along x, negated for side 0: x 4 with offset 3 gives 1
            // on side 0 and 7 on side 1.
            return position += new Vector3(combatUI.effectiveSpotOffsetX.x * ((unit.side == 0) ? -1 : 1), 0f , 0f);
        }

        /// <summary>
        /// Every approach destination passes through here: it is shifted with AddY(-1), the forward
        /// move values and sound are set, and the tween is built with stopMove true.
        /// </summary>
        private CombatAnimationHandle FinalizeApproach(Vector3 position)
        {
            position = position.AddY(-1);

            if (useMoveAnimation)
            {
                animationHandler.animator.SetFloat("Move", 1);
                animationHandler.animator.SetFloat("MoveDirection", 1);
            }

            MusicHandler.currentHandler.PlayRandomizedAudio(forwardSound,0.9f,1.1f,0.7f);

            return DoMoveAnimation(position,
                    haveMoveAnimation ? approachAnimationNormal : approachAnimation,
                    true);
        }

        /// <summary>
        /// Puts the unit 100 units to the side of its slot (left for side 0, right otherwise), or
        /// 10 units above it when its config has the "inanimate" tag, then tweens it into the slot.
        /// A slot at (5,0,0) on side 1 starts at (105,0,0).
        /// </summary>
        public CombatAnimationHandle ArriveAnimation()
        {
            if (unit == null)
            {
                return null;
            }

            // Stored so Update sees no slot change and doesn't start moveAnimation over this
            // tween.
            lastPos = unit.position;

            var isinanimate = unit?.config is { } && unit.config.tags.Contains("inanimate");

            if (useMoveAnimation)
            {
                animationHandler.animator.SetFloat("Move", 1);
                animationHandler.animator.SetFloat("MoveDirection", 1);
            }

            MusicHandler.currentHandler.PlayRandomizedAudio(forwardSound,0.9f,1.1f,0.7f);

            var target = combatUI.CombatPosToDrawPosition(unit.side, unit.position);
            transform.position = 
                target + 
                (!isinanimate ? 
                    100f * new Vector3((unit.side == 0) ? -1 : 1, 0f, 0f): 
                    10f * new Vector3(0f,1f,0f));

            return DoMoveAnimation(target,
                    haveMoveAnimation ? approachAnimationNormal : approachAnimation,
                    true);
        }

        /// <summary>
        /// Same tween as the approach but back to the slot, with "MoveDirection" -1 and the
        /// backward sound set.
        /// </summary>
        public CombatAnimationHandle ReturnToPos()
        {
            if (unit == null)
            {
                return null;
            }

            lastPos = unit.position;
            if (useMoveAnimation)
            {
                animationHandler.animator.SetFloat("Move", 1);
                animationHandler.animator.SetFloat("MoveDirection", -1);
            }

            MusicHandler.currentHandler.PlayRandomizedAudio(backSound,0.9f,1.1f,0.7f);

            return DoMoveAnimation(combatUI.CombatPosToDrawPosition(unit.side, unit.position),
                    haveMoveAnimation ? approachAnimationNormal : approachAnimation,
                    true);
        }

        /// <summary>
        /// These three getters drop the z of the anchor transforms.
        /// </summary>
        public Vector2 WeaponPosition()
        {
            return weaponTransform.position;
        }

        public Vector2 HeadPosition()
        {
            return headTransform.position;
        }

        public Vector2 MiddlePosition()
        {
            return middleTransform.position;
        }

        /// <summary>
        /// Materials made by Renderer.material are not freed with the renderer, so the instance
        /// from Awake is destroyed here.
        /// </summary>
        void OnDestroy()
        {
            Destroy(m_Material);
        }

        /// <summary>
        /// Waits in real time, so the blink ignores Time.timeScale. BlinkLength is re-read each
        /// cycle, so a change applies from the next wait. The outline is only reapplied when the
        /// flags are not a single bit, because x &amp; (x - 1) is zero for exactly one set bit.
        /// </summary>
        IEnumerator OutlineBlinker()
        {
            WaitForSecondsRealtime timer = new WaitForSecondsRealtime(BlinkLength);
            while (true)
            {
                yield return timer;
                timer.waitTime = BlinkLength;

                outlineBlink = !outlineBlink;

                if (_outlineFlags != OutlineFlags.None && ((_outlineFlags & (_outlineFlags - 1))!= 0))
                {
                    UpdateOutline();
                }
            }
        }

        void UpdateOutline()
        {
            var flags = (int)_outlineFlags;
            // Power-of-two test: flags 1 gives 1 & 0 = 0, so one flag; 9 gives 9 & 8 = 8, so
            // several.
            var oneFlagSet = flags > 0 && (flags & (flags - 1)) == 0;

            if (targetedBig!=null)
            {
                targetedBig.SetActive(_outlineFlags.HasFlag(OutlineFlags.Attacked));
            }

            // The icon is hidden first and shown only for PotentialTarget or TargetSelected. It
            // uses sprite 1 when selected or hovered and 0 otherwise, so targetingStateIcons needs
            // at least two entries.
            if(targetingIcon!=null && secondOutline!=null)
            {
                targetingIcon.gameObject.SetActive(false);
                if (_outlineFlags.HasFlag(OutlineFlags.PotentialTarget) ||
                    _outlineFlags.HasFlag(OutlineFlags.TargetSelected))
                {
                    targetingIcon.gameObject.SetActive(true);
                    if (_outlineFlags.HasFlag(OutlineFlags.TargetSelected) ||
                        _outlineFlags.HasFlag(OutlineFlags.Hover))
                    {
                        targetingIcon.sprite = targetingStateIcons[1];
                    }
                    else
                    {
                        targetingIcon.sprite = targetingStateIcons[0];
                    }
                }

                secondOutline.enabled = _outlineFlags.HasFlag(OutlineFlags.Hover);
            }

            // Priority is TargetSelected, then PotentialTarget, then Attacker or Attacked, then
            // Hover; any other case clears the outline.
            if (_outlineFlags.HasFlag(OutlineFlags.TargetSelected))
            {
                SetOutline(targetSelectedColor, 1);
            }
            else if (_outlineFlags.HasFlag(OutlineFlags.PotentialTarget))
            {
                SetOutline(potentialTargetColor, 1);
            }

            else if (_outlineFlags.HasFlag(OutlineFlags.Attacker) || _outlineFlags.HasFlag(OutlineFlags.Attacked))
            {
                SetOutline(attackColor, 1);
            }
            else if (_outlineFlags.HasFlag(OutlineFlags.Attacked))
            {
                SetOutline(attackedColor, 1);
            }
            else if (_outlineFlags.HasFlag(OutlineFlags.Hover) && oneFlagSet)
            {
                SetOutline(hoverColor, 1);
            }
            else
            {
                ClearOutline();
            }
        }

        /// <summary>
        /// Writes the "_OutlineColor" and "_OutlineAlpha" shader properties on this unit's own
        /// material instance.
        /// </summary>
        public void SetOutline(Color color, float amount = 1)
        {
            animationMaterial.SetColor("_OutlineColor", color);
            animationMaterial.SetFloat("_OutlineAlpha", amount);
        }

        /// <summary>
        /// Only the alpha is zeroed; the last colour stays on the material.
        /// </summary>
        public void ClearOutline()
        {
            animationMaterial.SetFloat("_OutlineAlpha", 0f);
        }

        /// <summary>
        /// Sets the trail's texture sheet to the current sprite and sizes particles to the width of
        /// the sprite mesh bounds, taken from its vertices. The renderer pivot is then derived: the
        /// sprite pivot is normalised by its rect size, y is scaled by height over width because
        /// particles are sized from width alone, and (pivot minus textureRectOffset) divided by
        /// that width is subtracted.
        /// </summary>
        void SetupTrailParticles()
        {
            var sheet = movementTrail.textureSheetAnimation;
            var s = baseDrawer.sprite;
            sheet.SetSprite(0, s);
            var main = movementTrail.main;

            var vertices = s.vertices;
            var low = (Vector3)vertices[0];
            var high = low;

            foreach (var i in vertices)
            {
                low = Vector3.Min(low, i);
                high = Vector3.Max(high, i);
            }

            var uhm = high - low;

            main.startSize = uhm.x;
            Vector2 pivot = s.pivot;
            var ps = movementTrail.GetComponent<ParticleSystemRenderer>();

            var np = pivot / s.rect.size;
            np.y /= (uhm.x / uhm.y);
            var ota = pivot - s.textureRectOffset;
            np -= ota/uhm.x;

            ps.pivot = np;
            needParticleSetup = false;
        }

        /// <summary>
        /// Setup runs lazily, so a trail started again without a new setup request reuses the last
        /// sprite.
        /// </summary>
        public void StartTrail()
        {
            if (needParticleSetup)
            {
                SetupTrailParticles();
            }
            movementTrail.Play();
        }

        public void StopTrail()
        {
            movementTrail.Stop();
        }

        /// <summary>
        /// Attack entries carry a preview event and display text; other entries set notAttack and
        /// keep only the invocation.
        /// </summary>
        internal class TargetPreviewItem
        {
            public bool notAttack;
            public AbilityInvocation previewInvocation;
            public AbilityDescriptionPreviewEvent previewEvent;
            public string amountString;
        }

        /// <summary>
        /// Works on a copy of the invocation aimed at currentTarget, with TARGET and PREVIEW=1 in
        /// its expression context. The preview event is sent before any amount is evaluated. The
        /// initial amount falls back to (0,0), while the effective amount and repeat fall back to
        /// BAD_RANGE.
        /// </summary>
        TargetPreviewItem MakePreviewItem(AbilityInvocation call, CombatUnit currentTarget)
        {
            TargetPreviewItem res = new TargetPreviewItem();

            res.notAttack = false;
            var ability = combatUI.runner.data.AbilityById[call.ability.id];
            var previewInvocation = call.CopyBase();
            previewInvocation.currentTarget = currentTarget;
            var context = combatUI.runner.ExpressionContext(previewInvocation, true);
            context.SetVar("TARGET", currentTarget);
            context.SetVar("PREVIEW", 1);

            res.previewEvent = new AbilityDescriptionPreviewEvent(previewInvocation);
            res.previewEvent.haveTarget = true;

            var amount = previewInvocation.ability.amount.Copy();

            combatUI.runner.events.SendEvent<AbilityDescriptionPreviewEvent>(null, res.previewEvent);

            res.previewEvent.initialAmount = amount.EvalIntRange(context, new IntRange(0, 0));
            res.previewEvent.amountFormula = call.InitialAbility.GetPreviewAmountFormula(context);

            var effectiveAmount = previewInvocation.ability.amount.EvalIntRange(context, IntRange.BAD_RANGE); 
            var repeat = previewInvocation.ability.repeat.EvalIntRange(context, IntRange.BAD_RANGE); 
            
            string amountString = "";
            // Equal to the fallback means evaluation failed, shown as "?".
            if(effectiveAmount.Equals(IntRange.BAD_RANGE))
            {
                amountString+="?";
            }
            else
            {
                // Both ends are clamped to at least 0, so negative results show as 0.
                effectiveAmount.low = System.Math.Max(effectiveAmount.low, 0);
                effectiveAmount.high = System.Math.Max(effectiveAmount.high, 0);

                amountString = "~";
                // A multiplier prefix appears only for a single repeat value: 3 gives "~3x" before
                // the amount, a negative value gives "~Nx", and 0 or 1 give no prefix.
                if (repeat.IsSingle())
                {
                    if (repeat.low > 1)
                    {
                        amountString += $"{repeat.low}x";
                    }
                    else if (repeat.low < 0)
                    {
                        amountString += $"Nx";
                    }
                }

                amountString += effectiveAmount.DisplayString();
            }
            res.amountString = amountString; 
            return res;
        }

        /// <summary>
        /// Collects coroutine timeline events whose ability targets this unit. It drops self-only
        /// or "Helper" abilities, actions already at AttackHit, and users on this unit's side.
        /// Attacks get full previews; other abilities get placeholders.
        /// </summary>
        void RefreshTargetEstimates()
        {
            if (unit == null || combatUI == null)
            {
                return;
            }

            List<TargetPreviewItem> attackPreviewItems = new List<TargetPreviewItem>();
            foreach (var action in combatUI.runner.AllTimeLineEvents())
            {
                if (action.type != TimelineEvent.Type.Coroutine)
                {
                    continue;
                }
                if (action.unit == null)
                {
                    continue;
                }
                if (action.call?.ability is null)
                {
                    continue;
                }
                // A null targets list counts as not targeting this unit.
                if (action.call.targets?.Contains(unit) != true) continue;
                if (action.call.ability.targets == AllowedTargets.Self) continue;
                if (action.call.ability is null || action.call.ability.tags.Contains("Helper")) continue;

                if (action.call.progress >= AbilityInvocation.Progress.AttackHit) continue;

                // A null user makes this comparison false, so the action is kept.
                if (action.call.user?.side == unit.side) continue;

                if (action.call.ability.type == CombatAbility.Type.Attack)
                {
                    attackPreviewItems.Add(MakePreviewItem(action.call, unit));
                }
                else
                {
                    attackPreviewItems.Add(new TargetPreviewItem() { notAttack = true, previewInvocation = action.call });
                }
            }

            lastEnemyTargeting = (int)unit.StatusAmount("cw.enemies_targeting");
            lastFriendlyTargeting = (int)unit.StatusAmount("cw.friendly_targeting");

            SetTargetedCountEstimate(attackPreviewItems);
        }
        /// <summary>
        /// The pool only grows: missing markers are created under targetedIndicatorGroup, and those
        /// past need are deactivated. A need of 0 or less deactivates them all.
        /// </summary>
        void ResizeMarkers(int need, List<TargetingMarker> markers, TargetingMarker prefab)
        {
            while (markers.Count < need)
            {
                var marker = IxnenexPoolManager.Create<TargetingMarker>(prefab,
                    Vector3.zero,
                    Quaternion.identity,
                    targetedIndicatorGroup);

                markers.Add(marker);
            }

            for (var i = 0; i < markers.Count; i++)
            {
                markers[i].gameObject.SetActive(i < need);
            }
        }

        private const int ROW_AMOUNT = 2;

        /// <summary>
        /// Vertical spacing between markers and the width of one column: marker 2 sits at y 14.
        /// </summary>
        private const int ATTACKED_BY_INDICATOR_SIZE = 7;

        /// <summary>
        /// Enemy markers stack upward at x 0 and get refreshed from their preview items, with
        /// damage text hidden while hideDamageEstimates is set. Friendly markers are only
        /// positioned, shifted one column to x -7 when lastEnemyTargeting is above 0.
        /// </summary>
        void SetTargetedCountEstimate(List<TargetPreviewItem> attackPreviewItems)
        {
            bool showHealth = true;
            if (SceneSingleton<UI.CombatUIInteractions>.instance && SceneSingleton<UI.CombatUIInteractions>.instance.hideDamageEstimates)
            {
                showHealth = false;
            }
            float offset = 0;

            int attackCount = attackPreviewItems.Count;

            ResizeMarkers(attackCount, enemyMarkers, targetedByEnemy);

            for (int i = 0; i < attackCount; i++)
            {
                var marker = enemyMarkers[i];
                marker.transform.localPosition = new Vector3(offset, ATTACKED_BY_INDICATOR_SIZE * i, 0);
                if (i < attackPreviewItems.Count)
                {
                    marker.RefreshFrom(attackPreviewItems[i]);
                }
                else
                {
                    marker.RefreshFrom(null);
                }
                marker.damageText.enabled = showHealth;
            }

            if(lastEnemyTargeting>0)
            {
                offset -= ATTACKED_BY_INDICATOR_SIZE;
            }

            ResizeMarkers(lastFriendlyTargeting, friendlyMarkers, targetedByAlly.GetComponent<TargetingMarker>());

            for (int i = 0; i < lastFriendlyTargeting; i++)
            {
                var marker = friendlyMarkers[i];
                marker.transform.localPosition = new Vector3(offset, ATTACKED_BY_INDICATOR_SIZE * i, 0);
            }
        }

        void OnNotInteractive(object o, UI.HoverInteractionsEnabled ev)
        {
            // Hides or shows every targeting marker at once, then rebuilds them straight away
            // instead of waiting for Update.
            targetedIndicatorGroup.gameObject.SetActive(ev.enabled);
            RefreshTargetEstimates();
        }

        public void HideVisuals(bool hide = true)
        {
            // Turning the renderer off also stops DoMoveAnimation from starting a trail.
            baseDrawer.enabled = !hide;
        }

        public Sprite GetIdleSprite()
        {
            return baseDrawer.sprite;
        }
    }

    /// <summary>
    /// Holds references to a normal camera, a close-up camera and a target group; it has no
    /// behaviour of its own.
    /// </summary>
    class CombatVCams : MonoBehaviour
    {
        public CinemachineVirtualCameraBase normalCamera;
        public CinemachineVirtualCameraBase closeupCamera;
        public CinemachineTargetGroup targetGroup;

    }

    /// <summary>
    /// Lays the SpriteShape spline from one end to the other, with the last point pulled back by
    /// arrowHeadSize along the final direction. A three-point spline also gets a raised middle
    /// point with horizontal tangents.
    /// </summary>
    [RequireComponent(typeof(SpriteShapeController))]
    public class SpriteShapeArrow : MonoBehaviour, IArrow
    {
        SpriteShapeController spriteShape;
        private void Awake()
        {
            spriteShape = GetComponent<SpriteShapeController>();
        }

        public void SetEnds(Vector3 from, Vector3 to)
        {
            Vector3 arrowFrom = from;
            Vector3 arrowTo = to;

            var distance = arrowTo - arrowFrom;
            // Ends closer than about 0.03 apart leave the previous shape untouched and avoid
            // normalising a near-zero vector.
            if(distance.sqrMagnitude <0.001)
            {
                return;
            }

            Vector3 arrowDirection = distance.normalized;

            var spline = spriteShape.spline;
            Vector3 arrowSizeOffset = arrowDirection * arrowHeadSize;

            var pointCount = spline.GetPointCount();

            // With (0,0) to (100,0), the midpoint raised by curveH 30 gives (50,30) and leftVec
            // (-10,0,0). The head offset follows (60,30) to (100,0), which is (0.8,-0.6) times 22,
            // putting the end at (82.4,13.2).
            if (pointCount == 3)
            {
                Vector3 arrowMidPoint = (arrowFrom + arrowTo) / 2;

                arrowMidPoint = arrowMidPoint.AddY(curveH);

                spline.SetPosition(1, arrowMidPoint);

                var leftVec = new Vector3(curveTangentL * (arrowFrom.x < arrowTo.x ? -1 : 1), 0, 0);

                arrowSizeOffset = (arrowTo - (arrowMidPoint - leftVec)).normalized * arrowHeadSize;

                spline.SetLeftTangent(1, leftVec);
                spline.SetRightTangent(1, -leftVec);
            }

            spline.SetPosition(0, arrowFrom);
            spline.SetPosition(pointCount - 1, arrowTo - arrowSizeOffset);
        }


        public float arrowHeadSize = 22.0f;
        public float curveH = 30.0f;
        public float curveTangentL = 10.0f;

        /// <summary>
        /// Explicit interface member that exposes the component's own GameObject through IArrow.
        /// </summary>
        GameObject IArrow.gameObject => this.gameObject;
    }

    /// <summary>
    /// Plain payload: a start flag and the hovered status effect.
    /// </summary>
    class StatusEffectHoverEvent
    {
        public bool start;
        public StatusEffect effect;
    }

    /// <summary>
    /// Plain payload: a start flag, a side index and the artifact display state.
    /// </summary>
    class ArtifactHoverEvent
    {
        public bool start;
        public int side;
        public UI.ArtifactDisplayState artifactDisplay;
    }
}
