/*
 * Runs the player-facing side of a combat scene as a scene singleton that sits beside a
 * UiCombatRunner. Start initializes that runner and subscribes to its event engine, then Update
 * polls Rewired player 0 every frame for ability shortcuts, a gamepad grid cursor, status-effect
 * viewing, cancel and pause. Choosing an ability goes through PerformAbility, which either runs
 * the move at once or starts target selection. Selection then collects clicks or cursor picks in
 * OnClickUnit until FinishSelection hands the chosen units to DoMove. Hover arrives as UnitHoverd
 * and UnitHoverEnd events and drives unit outlines and the info panel. A priority setter ensures
 * at most one bottom panel is visible.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorviVan;
using DG.Tweening;
using Rewired;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Localization;
using UnityEngine.UI;
using EventSystem = UnityEngine.EventSystems.EventSystem;

namespace NorviVan.UI
{
    /// <summary>
    /// Handles UI elements that interact with the combat system
    /// </summary>
    public class CombatUIInteractions : SceneSingleton<CombatUIInteractions>
    {
        /// <summary>
        /// Shown and hidden together with the ability menu whenever HandleNormalInteractions sees
        /// the menu condition change.
        /// </summary>
        public Button doMoveButton;

        public AbilitySelection moveSelectionUI;

        public AbilityDescriptionUI abilityDescriptionPanel;

        public UnitInfoPanel unitInfo;

        public GameObject selectTargetReq;

        /// <summary>
        /// Placed each frame above the head of the unit whose turn it is, shifted by
        /// currentMoveIndicatorOffset.
        /// </summary>
        public GameObject currentMoveIndicator;

        public Vector2 currentMoveIndicatorOffset;

        /// <summary>
        /// Its text is rewritten every frame with the runner's CurrentTick.
        /// </summary>
        public TMP_Text tickIndicator;

        /// <summary>
        /// Visible only while target selection is running; FinishSelection and CancelSelection hide
        /// it.
        /// </summary>
        public GameObject selctionControls;

        /// <summary>
        /// Shown only while at least one unit is selected.
        /// </summary>
        public Button selctionConfirmButton;

        public TimelineUI timeline;

        public CombatToast toast;

        public FocusBuffMenu focusBuffMenu;

        /// <summary>
        /// Its InputEnabled gates both the per-frame interaction handling and unit clicks.
        /// </summary>
        public SimpleMenu topLevelMenu;

        /// <summary>
        /// Its height, minus the status panel's vertical offset and a 48 unit margin, caps the
        /// status effect panel's height.
        /// </summary>
        public RectTransform popupContainer;

        public PauseMenu pauseMenu;

        public CharacterChoice characterChoiceWindow;

        /// <summary>
        /// Rewired player 0, fetched in OnEnable; Update and the input helpers read it without a
        /// null check.
        /// </summary>
        Player player;

        /// <summary>
        /// The sibling component fetched in Start; events and runner both read through it.
        /// </summary>
        UiCombatRunner uiRunner;

        /// <summary>
        /// Number of targets the current ability wants, from Targeting.AmountTargetsToSelect; 0
        /// means it needs no manual pick.
        /// </summary>
        int amountToSelect = 0;

        bool selectionActive = false;

        /// <summary>
        /// Null outside target selection; StartSelection gives it a fresh empty list.
        /// </summary>
        List<CombatUnit> selectedUnits;

        /// <summary>
        /// Created lazily on first hover during selection and then cleared and refilled on each
        /// hover.
        /// </summary>
        List<CombatUnit> previewSelectionSet;

        CombatUnit lastHoveredUnit;

        AttackArrows attackArrows;

        bool alwaysShowArrows;

        /// <summary>
        /// With Minimal, selection ends by itself once enough targets are picked, and it is skipped
        /// entirely when there are no more candidates than targets to pick; with Full, the player
        /// has to confirm.
        /// </summary>
        public enum TargetConfirmationAmount
        {
            Minimal = 0,
            Full = 1,
        }

        public TargetConfirmationAmount targetConfirmAmount;

        /// <summary>
        /// Indexed by grid position 0 to 3, so it needs at least four sprites.
        /// </summary>
        public Sprite[] gridIndicatorImage;

        public SpriteRenderer gridIndicatorPrefab;

        /// <summary>
        /// Eight renderers, one per cell; index i + side * 4 maps to position i of that side.
        /// </summary>
        SpriteRenderer[] gridIndicators;

        public Messages messages;

        [Serializable]
        public struct Messages
        {
            public LocalizedString noEmptySpots;
            public LocalizedString noSummonCandidate;
            public LocalizedString callTeammate;
        }

        /// <summary>
        /// Cells normally use the default colour with the blend material; the cursor cell switches
        /// to the target colour with the plain material.
        /// </summary>
        public Color gridFrameColorDefault;
        public Color gridFrameColorTarget;
        public Color gridFrameColorSecondarySelection;
        public Material gridBlend;
        public Material gridPlain;

        /// <summary>
        /// Bits request bottom panels; the bottomPanels setter shows only the highest-priority one
        /// that is set.
        /// </summary>
        [Flags]
        internal enum BottomPanels
        {
            None = 0,
            UnitInfo = 1 << 0,
            AbilitySelction = 1 << 1,
            SelectTargetReq = 1 << 2,
            AbilityDescription = 1 << 3,
            CommandReference = 1 << 4,
        }

        /// <summary>
        /// Cursor cell on a 4 by 2 grid: x 0 to 1 is side 0, x 2 to 3 is side 1, and y is the row,
        /// 0 or 1.
        /// </summary>
        Vector2Int gridSelectionPosition;

        bool gridSelectionActive;

        /// <summary>
        /// Unit under the cursor when the inspect button was pressed during selection; hover
        /// returns to it on release if it is still present and alive.
        /// </summary>
        CombatUnit gridSelectionUnitBackup;

        /// <summary>
        /// Gets whether unit target selection is currently active.
        /// </summary>
        public bool SelectionActive => selectionActive;

        bool unitHoveringEnabled = true;

        public AudioClip victoryFanfare;

        protected override void Awake()
        {
            base.Awake();
            // The flags start at None, so going through the setter works out no top panel and
            // deactivates all four bottom panels.
            bottomPanels = bottomPanels & ~BottomPanels.AbilitySelction; // Hack to ensure that bottom group is hidden from the start
        }

        /// <summary>
        /// Reference to <see cref="ObserverEngine"/> of this combat instance
        /// </summary>
        public ObserverEngine events => uiRunner?.runner.events;

        /// <summary>
        /// The <see cref="UiCombatRun"/> instance used to track combat state.
        /// </summary>
        public UiCombatRun runner => uiRunner.runner;

        /// <summary>
        /// Counts active hover-blocking regions; hovering is allowed again only once the count is
        /// back to zero or below.
        /// </summary>
        int hoverBlockingAbilities = 0;

        private void Start()
        {
            // Init has to run before anything touches runner or events, because both read through
            // uiRunner.
            uiRunner = GetComponent<UiCombatRunner>();
            uiRunner.Init();
            // The combat data is taken from the game-wide data singleton before any handler or
            // listener is registered.
            runner.data = SingletonTemplate<GameData>.instance.combatData;

            CombatAbilityHandlers.RegisterAllBuiltinHandlers(uiRunner.runner);

            // Each spawned unit gets its click and pointer callbacks wired in OnUnitAdded.
            events.AddListener<CombatUnitSpawnEvent>((o, ev) => OnUnitAdded(ev.unit));
            events.AddListener<TurnStartEvent>(OnTurnStart);
            events.AddListener<TurnEndEvent>(OnTurnEnd);

            events.AddListener<UnitHoverd>((o, ev) => OnUnitHovered(ev));
            events.AddListener<UnitHoverEnd>((o, ev) => OnUnitHoverEnd(ev.unit));
            // Clicks arriving as events carry no pointer data, the same form gamepad submits use.
            events.AddListener<UnitClicked>((o, ev) => OnClickUnit((ev.unit, null)));
            events.AddListener<AbilityUseEvent>(OnAbilityUse);
            events.AddListener<AbilityDelayDone>(OnAbilityDelayDone);

            events.AddListener<CombatAbilityHandlers.AbilityActiveRegion1>(AbilityActiveRegionListener);

            events.AddListener<UnitDiedEvent>(UnitDiedListener);

            events.AddListener<UiCombatRunner.RefreshUnitPositions>((o, ev) => UpdateGridIndicators());


            events.AddListener<CombatEndedEvent>(OnCombatEnded);

            uiRunner.runner.aiEnabled = true;

            timeline.combat = uiRunner.runner;


            moveSelectionUI.Init(this);
            attackArrows = GetComponentInChildren<AttackArrows>();
            // Forwards this combat's events to the scene-wide observer engine.
            events.AddForwardTarget(ObserverEngineScene.Events);
            // Positions the grid cells once at start; later moves reposition them on
            // RefreshUnitPositions.
            UpdateGridIndicators();
        }

        void OnEnable()
        {
            player = ReInput.players.GetPlayer(0);
        }

        /// <summary>
        /// RemoveAllListeners runs first so a unit whose UnitSelect already had handlers does not
        /// end up with them twice.
        /// </summary>
        private void OnUnitAdded(CombatUnit unit)
        {
            var ui = unit.ui.GetComponent<UnitSelect>();
            ui.RemoveAllListeners();

            ui.OnClick.AddListener(OnClickUnit);
            ui.OnPointerEnter.AddListener(OnUnitHoveredMiddle);
            ui.OnPointerExit.AddListener(OnUnitHoverEndMiddle);
        }

        /// <summary>
        /// Toggles a unit in the selection. Example with amountToSelect 2 under Minimal: the first
        /// valid click adds A, the second adds B and calls FinishSelection. Under Full, a third
        /// click logs that the maximum is reached. Clicking a selected unit removes it. With
        /// amountToSelect 1 and one unit already held, a new click replaces it and turns off the
        /// old unit's indicator.
        /// </summary>
        private void OnClickUnit((CombatUnit unit, UnityEngine.EventSystems.PointerEventData) data)
        {
            var unit = data.unit;
            // Clicks are ignored outside target selection or while the top-level menu has input
            // disabled.
            if (!selectionActive || !topLevelMenu.InputEnabled)
                return;

            CombatUnit currentUnit = uiRunner.runner.UnitWithCurrentTurn();
            CombatAbility currentAction = this.currentAction;
            if (uiRunner.runner.CanTarget(currentUnit, currentAction, unit))
            {
                bool selecting = true;
                if (selectedUnits.Contains(unit))
                {
                    selecting = false;
                }
                if (selecting)
                {
                    if (amountToSelect == 1 && selectedUnits.Count == 1)
                    {
                        selectedUnits[0].ui.selectionIndicator.enabled = false;
                        selectedUnits[0] = unit;
                    }
                    else
                    {
                        if (selectedUnits.Count >= amountToSelect)
                        {
                            Debug.Log("Maximum amount selected");
                            return;
                        }
                        selectedUnits.Add(unit);
                    }
                    if (selectedUnits.Count >= amountToSelect)
                    {
                        if (targetConfirmAmount == TargetConfirmationAmount.Minimal)
                        {
                            FinishSelection();
                            // Returns before setting the indicator, since FinishSelection clears
                            // all indicators anyway.
                            return;
                        }
                    }
                }
                else
                {
                    selectedUnits.Remove(unit);
                }
                unit.ui.selectionIndicator.enabled = selecting;
                selctionConfirmButton.gameObject.SetActive(selectedUnits.Count > 0);
            }
        }

        /// <summary>
        /// A pointer over a StatusEffectIcon counts as Extra; missing pointer data, as with gamepad
        /// or event-driven hovers, counts as Main.
        /// </summary>
        UnitHoverd.Type GetMouseEventType(UnityEngine.EventSystems.PointerEventData ev)
        {
            if (ev == null || ev.pointerEnter == null)
                return UnitHoverd.Type.Main;
            if (ev.pointerEnter.GetComponentInParent<StatusEffectIcon>())
                return UnitHoverd.Type.Extra;
            return UnitHoverd.Type.Main;
        }

        /// <summary>
        /// Turns UnitSelect pointer callbacks into combat events, with the unit as sender; the
        /// listeners added in Start route them to OnUnitHovered and OnUnitHoverEnd.
        /// </summary>
        public void OnUnitHoveredMiddle((CombatUnit unit, UnityEngine.EventSystems.PointerEventData) data)
        {
            events.SendEvent(data.unit, new UnitHoverd() { unit = data.unit, type = GetMouseEventType(data.Item2) });
        }

        public void OnUnitHoverEndMiddle((CombatUnit unit, UnityEngine.EventSystems.PointerEventData) data)
        {
            events.SendEvent(data.unit, new UnitHoverEnd() { unit = data.unit, type = GetMouseEventType(data.Item2) });
        }

        /// <summary>
        /// Enabled regions raise the counter and disabled ones lower it; for example, two enabled
        /// and one disabled leaves 1, so hover stays off.
        /// </summary>
        void AbilityActiveRegionListener(object sender, CombatAbilityHandlers.AbilityActiveRegion1 ev)
        {
            hoverBlockingAbilities += ev.enabled ? 1 : -1;
            SetUnitHoverEnabled(hoverBlockingAbilities <= 0);
        }
        /// <summary>
        /// Raised for each player-side death and consumed by SummonTeamMember.
        /// </summary>
        int freeSummons = 0;

        private void UnitDiedListener(object sender, UnitDiedEvent ev)
        {
            if (ev.unit.side == runner.PLAYER_SIDE)
            {
                freeSummons += 1;
            }
        }

        /// <summary>
        /// Turning hover off ends any current hover first, then broadcasts the new state; events is
        /// null-checked because it is null until uiRunner is set.
        /// </summary>
        public void SetUnitHoverEnabled(bool enable)
        {
            unitHoveringEnabled = enable;
            if (!enable)
                OnUnitHoverEnd(lastHoveredUnit);

            events?.SendEvent(this, new HoverInteractionsEnabled() { enabled = enable });
        }

        /// <summary>
        /// Handles a hover event: it ends the hover on any other unit, then sets up the info panel,
        /// the grid cursor, hover and target outlines, and the attack relation highlights for the
        /// new unit.
        /// </summary>
        void OnUnitHovered(UnitHoverd ev)
        {
            CombatUnit unit = ev.unit;
            if (lastHoveredUnit != unit)
                OnUnitHoverEnd(lastHoveredUnit);


            // Cleared before the enabled check so that a blocked hover leaves no remembered unit.
            lastHoveredUnit = null;
            if (!unitHoveringEnabled)
                return;

            lastHoveredUnit = unit;

            // if hoverd on bg - exit
            if (unit == null)
            {
                return;
            }


            // Moves the grid cursor onto the hovered unit so mouse hover and gamepad cursor stay
            // in step.
            gridSelectionActive = true;
            gridSelectionPosition = SidePosToXY(unit.side, unit.position);

            unitInfo.SetData(unit);
            bottomPanels |= BottomPanels.UnitInfo;

            if (unit.ui)
                unit.ui.Outline |= CombatUnitDrawer.OutlineFlags.Hover;

            if (selectionActive)
            {
                CombatUnit currentUnit = uiRunner.runner.UnitWithCurrentTurn();
                CombatAbility currentAction = this.currentAction;
                bool selectable = uiRunner.runner.CanTarget(currentUnit, currentAction, unit);


                // Builds the set of targets that would result from clicking now. With one target
                // to pick, it is just the hovered unit. Otherwise it is the current selection plus
                // the hovered unit, added only if it is not already selected and there is room.
                // Example: amountToSelect 3, selection {A}, hover B gives {A, B}.
                if (previewSelectionSet == null)
                {
                    previewSelectionSet = new System.Collections.Generic.List<CombatUnit>();
                }
                if (selectable)
                {
                    if (amountToSelect == 1)
                    {
                        previewSelectionSet.Clear();
                        previewSelectionSet.Add(unit);
                    }
                    else
                    {
                        previewSelectionSet.Clear();
                        bool hoverOnSelected = false;
                        foreach (var u in selectedUnits)
                        {
                            previewSelectionSet.Add(u);
                            if (u == unit)
                            {
                                hoverOnSelected = true;
                            }
                        }
                        if (!hoverOnSelected && selectedUnits.Count < amountToSelect)
                        {
                            previewSelectionSet.Add(unit);
                        }
                    }

                    // Old TargetSelected outlines are cleared before resolveTargets marks every
                    // unit the previewed call would affect, which can be more than the picked
                    // units.
                    foreach (var u in uiRunner.runner.units)
                    {
                        u.ui.Outline &= ~CombatUnitDrawer.OutlineFlags.TargetSelected;
                    }


                    var targeted = uiRunner.runner.resolveTargets(amountToSelect > 0 ? previewSelectionSet : null, new SidePos() { side = 1, pos = -1 }, currentAction, currentUnit, null);

                    foreach (var item in targeted)
                    {
                        item.ui.Outline |= CombatUnitDrawer.OutlineFlags.TargetSelected;
                    }
                }
            }

            // Attacker and Attacked outlines are rebuilt from scratch on each hover from the
            // pending coroutine timeline events.
            foreach (var p in runner.units)
            {
                p.ui.Outline &= ~(CombatUnitDrawer.OutlineFlags.Attacker | CombatUnitDrawer.OutlineFlags.Attacked);
            }

            // For a hovered enemy, marks the targets of its pending calls; for any other unit,
            // marks the users of pending calls that target it.
            if (unit.side == runner.ENEMY_SIDE)
            {
                foreach (var e in runner.AllTimeLineEvents())
                {
                    if (e.type == TimelineEvent.Type.Coroutine)
                    {
                        if (e.call?.user == unit && e.call.targets != null)
                        {
                            foreach (var target in e.call.targets)
                            {
                                if (target.ui != null)
                                {
                                    target.ui.Outline |= CombatUnitDrawer.OutlineFlags.Attacked;
                                }
                            }
                        }
                    }

                }
            }
            else
            {
                foreach (var e in runner.AllTimeLineEvents())
                {
                    if (e.type == TimelineEvent.Type.Coroutine && e.call != null)
                    {
                        if (e.call.targets?.Contains(unit) ?? false)
                        {
                            if (e.call.user?.ui != null)
                                e.call.user.ui.Outline |= CombatUnitDrawer.OutlineFlags.Attacker;
                        }
                    }
                }
            }

            // Skipped when the pointer is on a status icon (Extra), so hovering an icon does not
            // reopen the group on top of it.
            if (Profile.GetSettings().allEffectsGroup && ev.type != UnitHoverd.Type.Extra)
            {
                ShowStatusEffectGroup(unit);
            }

        }

        /// <summary>
        /// Accepting mouse hoving ending on specified unit
        /// </summary>
        /// <param name="unit"></param>
        public void OnUnitHoverEnd(CombatUnit unit)
        {
            // The unit info panel is hidden even for a null or UI-less unit, before the early
            // return.
            bottomPanels &= ~BottomPanels.UnitInfo;
            unitInfo.gameObject.SetActive(false);

            if (unit == null || unit.ui == null)
                return;

            HideStatusEffectGroup();

            unit.ui.Outline &= ~CombatUnitDrawer.OutlineFlags.Hover;

            foreach (var p in runner.units)
            {
                if (p == null || p.ui == null)
                    continue;
                p.ui.Outline &= ~CombatUnitDrawer.OutlineFlags.Attacker;
                p.ui.Outline &= ~CombatUnitDrawer.OutlineFlags.Attacked;
            }

            // HACK: If gamepad is inhering and not actively selection something, release focus
            if (!player.GetButton(RewiredConsts.Action.InspectUnits) &&
                !selectionActive)
            {
                gridSelectionActive = false;
            }

            // Cleared only if it still points at this unit, so a hover that already moved on is
            // kept.
            if (lastHoveredUnit == unit)
                lastHoveredUnit = null; 
        }

        /// <summary>
        /// Opens target picking for currentAction, or runs the move straight away when nothing is
        /// left to choose.
        /// </summary>
        private void StartSelection()
        {
            CombatUnit currentUnit = uiRunner.runner.UnitWithCurrentTurn();
            CombatAbility currentAction = this.currentAction;

            AbilityInvocation call = new AbilityInvocation(currentAction, currentUnit);
            amountToSelect = Targeting.AmountTargetsToSelect(uiRunner.runner, call);
            var potentialTargets = uiRunner.runner.PotentialTargets(currentUnit, currentAction);

            // Hover blocking is reset so leftover region counts cannot stop hover during
            // selection.
            hoverBlockingAbilities = 0;
            SetUnitHoverEnabled(true);

            // Example: a single-target ability with one potential target under Minimal runs at
            // once with no target list. So does any ability with amountToSelect 0.
            if ((potentialTargets.Count <= amountToSelect && targetConfirmAmount == TargetConfirmationAmount.Minimal) || amountToSelect == 0)
            {
                ClearTargetableFlags();
                uiRunner.DoMove(currentAction);
                return;
            }

            // Listeners get the call before any target is chosen, and FinishSelection and
            // CancelSelection send AbilityPreviewStop to end it.
            events.SendEvent(null, new AbilityPreview() { previewCall = call });

            gridSelectionActive = false;
            selectionActive = true;
            selectedUnits = new List<CombatUnit>();
            HoverUsableAbility(currentAction);
            ClearSelectionIndicators();
            selctionControls.gameObject.SetActive(true);
            selctionConfirmButton.gameObject.SetActive(selectedUnits.Count > 0);

            bottomPanels |= BottomPanels.SelectTargetReq;

            // Under the gamepad or keyboard outline style, hovers the first potential target
            // through Util.RunNext so the cursor starts on a valid unit.
            if (ControllerEngine.instance.UseGamepadKeyboardOutlineStyle && potentialTargets.Count > 0)
            {
                Util.RunNext(this, () =>
                {
                    events.SendEvent(null, new UnitHoverd() { unit = potentialTargets[0] });
                });
            }
        }

        public bool AbilityHaveTargets(CombatAbility ability, CombatUnit user)
        {
            return uiRunner.runner.AbilityHaveTargets(ability, user);
        }

        private void ClearSelectionIndicators()
        {
            foreach (var u in uiRunner.runner.units)
            {
                u.ui.selectionIndicator.enabled = false;
            }
        }

        /// <summary>
        /// Call this when done selecting
        /// </summary>
        public void FinishSelection()
        {
            CombatAbility currentAction = this.currentAction;
            uiRunner.DoMove(currentAction, selectedUnits);

            ClearSelectionIndicators();
            ClearTargetableFlags();

            selectionActive = false;
            gridSelectionActive = false;
            selectedUnits = null;
            selctionControls.gameObject.SetActive(false);

            bottomPanelFlags &= ~BottomPanels.SelectTargetReq;

            uiRunner.runner.events.SendEvent<UnitHoverd>(null, new UnitHoverd() { unit = null });
            events.SendEvent<AbilityPreviewStop>(null, null);
        }

        /// <summary>
        /// Does nothing unless selection is active; it clears the same state as FinishSelection but
        /// issues no move.
        /// </summary>
        public void CancelSelection()
        {
            if (!selectionActive)
                return;
            selectionActive = false;
            gridSelectionActive = false;
            selectedUnits = null;
            ClearSelectionIndicators();
            ClearTargetableFlags();
            events.SendEvent<AbilityPreviewStop>(null, null);
            uiRunner.runner.events.SendEvent<UnitHoverd>(null, new UnitHoverd() { unit = null });
            selctionControls.gameObject.SetActive(false);
        }

        /// <summary>
        /// Called when player selects an action to perform
        /// </summary>
        /// <param name="action"></param>
        public void PerformAbility(CombatAbility action)
        {
            CombatUnit currentUnit = uiRunner.runner.UnitWithCurrentTurn();
            if (action == null || currentUnit == null)
            {
                currentAction = null;
                return;
            }

            if (!AbilityHaveTargets(action, currentUnit))
            {
                MusicHandler.currentHandler.PlayUISound(MusicHolder.instance.errorSound, 2f);
                return;
            }

            currentAction = action;

            if (uiRunner.runner.NeedManualTargeting(currentUnit, action))
            {
                MusicHolder.instance.PlayButtonConfirm();
                StartSelection();
            }
            else
            {
                ClearTargetableFlags();
                uiRunner.DoMove(action);
            }
        }

        /// <summary>
        /// Targeting outlines are cleared before the escape request is passed to the runner.
        /// </summary>
        public void TryEscape()
        {
            ClearTargetableFlags();
            uiRunner.runner.TryEscape();
        }

        /// <summary>
        /// Removes only the three targeting flags; hover, attacker and attacked outlines stay.
        /// </summary>
        private void ClearTargetableFlags()
        {
            foreach (CombatUnit unit in uiRunner.runner.units)
            {
                unit.ui.Outline &= ~(CombatUnitDrawer.OutlineFlags.TargetSelected | CombatUnitDrawer.OutlineFlags.PotentialTarget | CombatUnitDrawer.OutlineFlags.NotTargetAble);
            }
        }

        /// <summary>
        /// First marks every unit NotTargetAble, then swaps that for PotentialTarget on the units
        /// the ability can reach. A null ability or a missing turn unit just clears the flags.
        /// </summary>
        public void HoverUsableAbility(CombatAbility ability)
        {
            if (ability == null)
            {
                ClearTargetableFlags();
                return;
            }

            CombatUnit currentUnit = uiRunner.runner.UnitWithCurrentTurn();
            if (currentUnit == null)
            {
                ClearTargetableFlags();
                return;
            }

            List<CombatUnit> ps = uiRunner.runner.PotentialTargets(currentUnit, ability);
            foreach (CombatUnit unit in uiRunner.runner.units)
            {
                unit.ui.Outline &= ~(CombatUnitDrawer.OutlineFlags.PotentialTarget | CombatUnitDrawer.OutlineFlags.NotTargetAble);
                unit.ui.Outline |= CombatUnitDrawer.OutlineFlags.NotTargetAble;
            }
            foreach (CombatUnit unit in ps)
            {
                unit.ui.Outline &= ~(CombatUnitDrawer.OutlineFlags.PotentialTarget | CombatUnitDrawer.OutlineFlags.NotTargetAble);
                unit.ui.Outline |= CombatUnitDrawer.OutlineFlags.PotentialTarget;
            }
        }

        /// <summary>
        /// A new turn resets hover blocking so a region left active from an earlier turn cannot
        /// keep hover off.
        /// </summary>
        private void OnTurnStart(object o, TurnStartEvent ev)
        {
            hoverBlockingAbilities = 0;
            SetUnitHoverEnabled(true);
        }

        void OnTurnEnd(object o, TurnEndEvent ev)
        {
        }

        void ShowCurrentAbilityToast(AbilityInvocation call)
        {
            if (call?.ability == null)
                return;

            if (call.ability.tags.Contains("Helper"))
                return; // Do not announce helper abilities

            toast.ShowText(call.ability.LocalizedName);
        }

        /// <summary>
        /// A side 0 user gets its ability name toasted; for an enemy-side user, each target plays
        /// the "targeting" effect animation at its head.
        /// </summary>
        private void OnAbilityUse(object _o, AbilityUseEvent ev)
        {
            if (ev.call.user != null && ev.call.user.side == 0)
            {
                ShowCurrentAbilityToast(ev.call);
            }
            if (ev.call.user != null && ev.call.user.side == runner.ENEMY_SIDE)
            {
                foreach (var u in ev.call.targets)
                {
                    runner.EffectAnimation("targeting", BodyRegion.Head, AnimationDirection.Global, new Vector2(5, 5), u);
                }
            }
        }

        /// <summary>
        /// Delayed calls of any side are announced when their delay finishes.
        /// </summary>
        private void OnAbilityDelayDone(object _o, AbilityDelayDone ev)
        {
            if (ev.call.delay > 0)
            {
                ShowCurrentAbilityToast(ev.call);
            }
        }

        /// <summary>
        /// Ability1 to Ability5 map to indexes 0 to 4, and the first pressed in that order wins.
        /// Example: with three abilities, Ability4 gives index 3, which is not below 3, so it is
        /// ignored.
        /// </summary>
        void CheckAbilityShortcuts()
        {
            var currentUnit = uiRunner.runner.UnitWithCurrentTurn();
            int toUse = -1;
            if (player.GetButtonDown(RewiredConsts.Action.Ability1))
            {
                toUse = 0;
            }
            else if (player.GetButtonDown(RewiredConsts.Action.Ability2))
            {
                toUse = 1;
            }
            else if (player.GetButtonDown(RewiredConsts.Action.Ability3))
            {
                toUse = 2;
            }
            else if (player.GetButtonDown(RewiredConsts.Action.Ability4))
            {
                toUse = 3;
            }
            else if (player.GetButtonDown(RewiredConsts.Action.Ability5))
            {
                toUse = 4;
            }
            if (toUse >= 0 && toUse < moveSelectionUI.abilities.Count)
            {
                // The preview is stopped before the new ability starts, and the return skips the
                // OtherActions toggle for this frame.
                events.SendEvent<AbilityPreviewStop>(null, null);
                PerformAbility(moveSelectionUI.abilities[toUse]);
                return;
            }

            if (player.GetButtonDown(RewiredConsts.Action.OtherActions))
            {
                moveSelectionUI.ToggleOtherActionMenu();
            }
        }

        private void HandleNormalInteractions(ref bool backHandled)
        {
            var currentUnit = uiRunner.runner.UnitWithCurrentTurn();

            // The ability menu is shown only when a unit is waiting for a move, is not
            // AI-controlled, and no target selection is running.
            bool showMenu = currentUnit != null && uiRunner.runner.TurnProgress == CombatRunner.TurnState.WaitingMove && !uiRunner.runner.ShouldUseAI(currentUnit) && !selectionActive;

            // Acts only when the condition changes, so Refresh runs once per transition and not
            // every frame.
            if (showMenu != moveShowing)
            {
                moveShowing = showMenu;
                doMoveButton.gameObject.SetActive(showMenu);
                currentMoveIndicator.gameObject.SetActive(showMenu);
                if (showMenu)
                {
                    moveSelectionUI.Refresh(currentUnit, uiRunner.runner.data);
                    bottomPanels |= BottomPanels.AbilitySelction;
                }
                else
                {
                    bottomPanels &= ~BottomPanels.AbilitySelction;
                }
            }

            var currentUnitUi = currentUnit?.ui;
            // Compares TurnState by enum order, so every state up to Constructed shows the
            // indicator; this overrides the SetActive made on the menu transition above.
            if (currentUnitUi != null && runner.TurnProgress <= CombatRunner.TurnState.Constructed)
            {
                currentMoveIndicator.SetActive(true);
                currentMoveIndicator.transform.position = currentUnitUi.HeadPosition() + currentMoveIndicatorOffset;
            }
            else
            {
                currentMoveIndicator.SetActive(false);
            }

            tickIndicator.text = string.Format("{0}", uiRunner.runner.CurrentTick);

            if (showMenu)
            {
                CheckAbilityShortcuts();
            }

            var extraNavigationSytem = SceneSingleton<ExtraNavigationSystem>.instance;
            extraNavigationSytem.CheckExtraNav(1, RewiredConsts.Action.InspectTrinkets);
            extraNavigationSytem.CheckExtraNav(2, RewiredConsts.Action.InspectTimeline);
            extraNavigationSytem.CheckExtraNav(3, RewiredConsts.Action.InspectAbility);
            
            // On press, remembers the unit under the cursor if selection has one. init is set when
            // the cursor was inactive, so it appears even without a direction.
            if (player.GetButtonDown(RewiredConsts.Action.InspectUnits))
            {
                if (selectionActive && gridSelectionActive)
                {
                    gridSelectionUnitBackup = GridXyToUnit(gridSelectionPosition);
                }
                else
                {
                    gridSelectionUnitBackup = null;
                }
                GridCursorMove(true, !gridSelectionActive);
            }
            // Holding inspect moves freely over all cells. Otherwise, during selection, the cursor
            // jumps only between potential targets, and submit acts as a click on the unit under
            // it.
            if (player.GetButton(RewiredConsts.Action.InspectUnits) && !extraNavigationSytem.Active)
            {
                GridCursorMove(true);

            }
            else if (selectionActive)
            {
                if (!extraNavigationSytem.Active)
                    GridCursorMove(false);

                if (player.GetButtonDown(RewiredConsts.Action.UISubmit) && gridSelectionActive)
                {
                    var unit = GridXyToUnit(gridSelectionPosition);
                    if (unit != null)
                    {
                        OnClickUnit((unit, null));
                    }
                }
            }
            // On release, hover goes back to the saved unit if it is still in combat and alive.
            // Otherwise hover and the cursor are cleared.
            if (player.GetButtonUp(RewiredConsts.Action.InspectUnits))
            {
                if (gridSelectionUnitBackup != null && runner.units.Contains(gridSelectionUnitBackup) && gridSelectionUnitBackup.Alive)
                {
                    uiRunner.runner.events.SendEvent<UnitHoverd>(null, new UnitHoverd() { unit = gridSelectionUnitBackup });
                }
                else
                {
                    uiRunner.runner.events.SendEvent<UnitHoverd>(null, new UnitHoverd() { unit = null });
                    gridSelectionActive = false;
                }
            }

            // If navigation is pressed while nothing interactable is selected, the first ability
            // is selected so gamepad navigation has a starting point.
            if (InputHelpers.AnyNavigationButtonPressed(player) && moveSelectionUI.isActiveAndEnabled && !extraNavigationSytem.Active)
            {
                GameObject currentSelectedObject = UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject;
                bool noSelectableItem = false;
                // We check if anything is selected, we select a selectable item if nothing is selected
                if (currentSelectedObject)
                {
                    Selectable selectable = currentSelectedObject.GetComponent<UnityEngine.UI.Selectable>();
                    noSelectableItem = !selectable || !selectable.isActiveAndEnabled || !selectable.IsInteractable();
                }
                else
                {
                    noSelectableItem = true;
                }

                if (noSelectableItem)
                {
                    moveSelectionUI.SelectFirstAbility();
                }
            }

            if (player.GetButtonDown(RewiredConsts.Action.ViewStatusEffects))
            {
                if (lastHoveredUnit != null && lastHoveredUnit.Alive)
                {
                    ShowStatusEffectGroup(lastHoveredUnit);
                }
            }
            if (player.GetButtonUp(RewiredConsts.Action.ViewStatusEffects))
            {
                HideStatusEffectGroup();
            }

            if (selectionActive &&
                player.controllers.hasMouse &&
                player.controllers.Mouse.GetButtonDown(1)) // right click for cancel
            {
                CancelSelection();
            }

            UpdateGridLook();
        }

        /// <summary>
        /// Moves the grid cursor one step and hovers whatever unit is in the new cell. selectAny
        /// walks every cell; otherwise the cursor jumps to the nearest potential target in the
        /// pressed direction.
        /// </summary>
        void GridCursorMove(bool selectAny, bool init = false)
        {
            var offset = Vector2Int.zero;

            var axes = player.GetAxis2D(RewiredConsts.Action.UIHorizontal, RewiredConsts.Action.UIVertical);

            // The stronger axis decides which direction buttons count. Positive vertical input
            // maps to Vector2Int.down and negative to up, and later checks override earlier ones.
            bool horizontalAxis = Math.Abs(axes.x) > Math.Abs(axes.y);
            if (player.GetButtonRepeating(RewiredConsts.Action.UIHorizontal) && horizontalAxis)
            {
                offset = Vector2Int.right;
            }
            if (player.GetNegativeButtonRepeating(RewiredConsts.Action.UIHorizontal) && horizontalAxis)
            {
                offset = Vector2Int.left;
            }
            if (player.GetButtonRepeating(RewiredConsts.Action.UIVertical) && !horizontalAxis)
            {
                offset = Vector2Int.down;
            }
            if (player.GetNegativeButtonRepeating(RewiredConsts.Action.UIVertical) && !horizontalAxis)
            {
                offset = Vector2Int.up;
            }
            // Forcing down on init makes sure there is a non-zero offset. Example: a fresh cursor
            // at (2,0) plus (0,-1) is out of bounds, so it stays at (2,0).
            if (init)
            {
                offset = Vector2Int.down;
            }

            // With no direction pressed, nothing changes and no hover event is sent.
            if (offset == Vector2Int.zero)
                return;

            var currentUnit = uiRunner.runner.UnitWithCurrentTurn();
            var currentAction = this.currentAction;
            List<CombatUnit> pots = null;
            if (!selectAny && currentAction != null && currentUnit != null)
            {
                pots = uiRunner.runner.PotentialTargets(currentUnit, currentAction);
            }

            if (!gridSelectionActive)
            {
                // An inactive cursor starts at (2,0), or in target mode at the first potential
                // target.
                gridSelectionPosition = new Vector2Int(2, 0);
                if (!selectAny && pots != null && pots.Count > 0)
                {
                    var p = pots[0];
                    gridSelectionPosition = SidePosToXY(p.side, p.position);
                }
            }

            if (selectAny)
            {
                Vector2Int newPos = gridSelectionPosition + offset;
                // Bounds are x 0 to 3 and y 0 to 1; a step past the edge is dropped.
                if (newPos.x >= 0 && newPos.y >= 0 && newPos.x < 4 && newPos.y < 2)
                {
                    gridSelectionPosition = newPos;
                }
            }
            else
            {
                // Picks the nearest potential target whose direction has a positive dot product
                // with the offset; ties keep the earlier unit. Example: from (2,0) moving right,
                // (3,0) at squared distance 1 beats (3,1) at 2. With no match the cursor stays
                // put.
                Vector2Int closest = gridSelectionPosition;


                foreach (var unit in runner.units)
                {
                    var p = SidePosToXY(unit.side, unit.position);
                    var toTarget = p - gridSelectionPosition;

                    int angleTest = VectorExtensions.Dot(offset, toTarget);
                    if (pots.Contains(unit) && angleTest > 0)
                    {
                        if (closest != gridSelectionPosition)
                        {
                            var closestMag = toTarget.sqrMagnitude;
                            var closestToTarget = closest - gridSelectionPosition;
                            var closestTestMag = closestToTarget.sqrMagnitude;

                            if (closestMag >= closestTestMag)
                                continue;
                        }
                        closest = p;
                    }
                }

                gridSelectionPosition = closest;
            }

            var newUnit = GridXyToUnit(gridSelectionPosition);

            gridSelectionActive = true;
            {
                // newUnit can be null for an empty cell, which OnUnitHovered treats as hovering
                // the background.
                uiRunner.runner.events.SendEvent<UnitHoverd>(null, new UnitHoverd() { unit = newUnit });
            }
        }

        void Update()
        {
            bool backHandled = false;
            // No input is handled while the Rewired player is not playing.
            if (!player.isPlaying)
                return;

            if (topLevelMenu.InputEnabled)
            {
                HandleNormalInteractions(ref backHandled);
            }

            // Pause checks run even while the top-level menu has input disabled.
            if (player.GetButtonDown(RewiredConsts.Action.UICancel) || player.GetButtonDoublePressDown(RewiredConsts.Action.Pause) || player.GetButtonLongPressDown(RewiredConsts.Action.Pause))
            {
                pauseMenu.Pause();
            }

            // A hovered unit that has died has its hover cleared.
            if (lastHoveredUnit != null && !lastHoveredUnit.Alive)
            {
                uiRunner.runner.events.SendEvent<UnitHoverd>(null, new UnitHoverd() { unit = null });
            }
        }

        public void MaybePauseOnCancel()
        {
            if (player.GetButtonDown(RewiredConsts.Action.Pause))
            {
                pauseMenu.Pause();
            }
        }

        /// <summary>
        /// The hide pass deactivates the panel if it does not match; the show pass activates it if
        /// it matches.
        /// </summary>
        private void ShowHidePanel(bool match, bool hide, GameObject panel)
        {
            if (hide && !match)
            {
                panel.SetActive(false);
            }
            if (!hide && match)
            {
                panel.SetActive(true);
            }
        }

        private void ShowHidePanels(BottomPanels panel, bool hide)
        {
            ShowHidePanel(panel.HasFlag(BottomPanels.UnitInfo), hide, unitInfo.gameObject);
            ShowHidePanel(panel.HasFlag(BottomPanels.AbilitySelction), hide, moveSelectionUI.gameObject);
            ShowHidePanel(panel.HasFlag(BottomPanels.SelectTargetReq), hide, selectTargetReq);
            ShowHidePanel(panel.HasFlag(BottomPanels.AbilityDescription), hide, abilityDescriptionPanel.gameObject);
        }

        BottomPanels bottomPanelFlags = BottomPanels.None;

        /// <summary>
        /// Priority is AbilityDescription, then UnitInfo, then AbilitySelction, then
        /// SelectTargetReq; CommandReference is not consulted. Example: UnitInfo plus
        /// AbilitySelction shows only unit info, and clearing UnitInfo on hover end brings the
        /// ability menu back.
        /// </summary>
        internal BottomPanels bottomPanels
        {
            get => bottomPanelFlags;
            set
            {
                bottomPanelFlags = value;
                BottomPanels top = BottomPanels.None;
                if (bottomPanelFlags.HasFlag(BottomPanels.AbilityDescription))
                    top = BottomPanels.AbilityDescription;
                else if (bottomPanelFlags.HasFlag(BottomPanels.UnitInfo))
                    top = BottomPanels.UnitInfo;
                else if (bottomPanelFlags.HasFlag(BottomPanels.AbilitySelction))
                    top = BottomPanels.AbilitySelction;
                else if (bottomPanelFlags.HasFlag(BottomPanels.SelectTargetReq))
                    top = BottomPanels.SelectTargetReq;

                // Runs a hide pass and then a show pass, so only the chosen panel ends up active.
                ShowHidePanels(top, true);
                ShowHidePanels(top, false);
            }
        }

        /// <summary>
        /// Creates the eight cell renderers on first use, then places each one at the draw position
        /// of its side and position. Cells on side 1 are mirrored with flipX. This runs every frame
        /// through UpdateGridLook as well as on position refreshes.
        /// </summary>
        void UpdateGridIndicators()
        {
            if (gridIndicators == null)
            {
                gridIndicators = new SpriteRenderer[8];
                for (int i = 0; i < gridIndicators.Length; i++)
                {
                    gridIndicators[i] = Instantiate<SpriteRenderer>(gridIndicatorPrefab);
                }
            }
            for (int p = 0; p < 2; p++)
            {
                for (int i = 0; i < 4; i++)
                {
                    var go = gridIndicators[i + p * 4].gameObject;
                    int row = uiRunner.runner.PositionToColRow(i).y;
                    gridIndicators[i + p * 4].sprite = gridIndicatorImage[i];
                    gridIndicators[i + p * 4].flipX = p > 0;
                    go.transform.position = uiRunner.CombatPosToDrawPosition(p, i);
                }
            }
        }



        /// <summary>
        /// Side 0 columns are mirrored so both sides sit next to each other in the middle. Example:
        /// side 0 column 1 row 0 gives (0,0), and side 1 column 0 gives x 2.
        /// </summary>
        private Vector2Int SideColRowToXY(int side, Vector2Int pos)
        {
            if (side == 0)
            {
                return new Vector2Int(1 - pos.x, pos.y); // Range 0-1
            }
            else
            {
                return new Vector2Int(2 + pos.x, pos.y); // Range 2-3
            }
        }

        private Vector2Int SidePosToXY(int side, int pos)
        {
            return SideColRowToXY(side, uiRunner.runner.PositionToColRow(pos));
        }

        /// <summary>
        /// The inverse of SideColRowToXY. Example: (3,1) gives side 1 with column and row (1,1),
        /// which the runner turns into a position and looks up.
        /// </summary>
        private CombatUnit GridXyToUnit(Vector2Int pos)
        {
            int side;
            Vector2Int colRow;
            if (pos.x < 2)
            {
                side = 0;
                colRow = new Vector2Int(1 - pos.x, pos.y);
            }
            else
            {
                side = 1;
                colRow = new Vector2Int(pos.x - 2, pos.y);
            }
            return uiRunner.runner.UnitAtPos(side, uiRunner.runner.ColRowToPosition(colRow));
        }

        CombatUnit[] gridUnits;

        private void UpdateGridLook()
        {
            UpdateGridIndicators();

            if (gridUnits == null)
            {
                gridUnits = new CombatUnit[8];
            }
            for (int i = 0; i < gridUnits.Length; i++)
            {
                gridUnits[i] = null;
            }

            foreach (var u in uiRunner.runner.units)
            {
                // Index is side * 4 + position; any value outside 0 to 7 is skipped.
                int gridIndex = u.side * 4 + u.position;
                if (gridIndex >= 0 && gridIndex < gridUnits.Length)
                    gridUnits[gridIndex] = u;
            }

            // Indicator index i maps to side i / 4 and position i % 4, the same layout
            // UpdateGridIndicators uses.
            for (int i = 0; i < gridIndicators.Length; i++)
            {
                var col = gridFrameColorDefault;
                var mat = gridBlend;
                var side = i < 4 ? 0 : 1;
                var xy = SidePosToXY(side, i % 4);

                if (gridSelectionActive && xy == gridSelectionPosition)
                {
                    mat = gridPlain;
                    col = gridFrameColorTarget;
                }

                gridIndicators[i].color = col;
                gridIndicators[i].material = mat;

            }
        }

        /// <summary>
        /// A manual call always tries; an automatic call needs a free summon left. The counter is
        /// lowered before the spot and candidate checks, so a later false return still uses one up.
        /// The return value says whether the choice window opened, not whether a member joined.
        /// </summary>
        public bool SummonTeamMember(bool manual = true, Action<bool> onDone = null)
        {
            UiCombatRun run = uiRunner.runner;

            if (!manual && freeSummons <= 0)
            {
                return false;
            }
            freeSummons -= 1;

            if (!run.HasEmptySpot(run.PLAYER_SIDE))
            {
                if (manual)
                    run.ShowToast(messages.noEmptySpots.GetLocalizedString());
                return false;
            }

            GameSession session = Profile.GetSession();

            var candidates = new List<PlayerCharacter>();
            // A candidate is a team member that is neither among removed units nor already on the
            // field, matched by config id and combatID.
            foreach (var member in session.teamMembers)
            {
                if (run.removedUnits.Exists((u) => u?.config.id == member.combatID)) // Member is killed
                    continue;
                if (run.units.Exists((u) => u?.config.id == member.combatID)) // Member already active in battle
                    continue;
                candidates.Add(member);
            }

            if (candidates.Count == 0)
            {
                if (manual)
                    run.ShowToast(messages.noSummonCandidate.GetLocalizedString());
                return false;
            }

            // The ability menu is hidden while the choice window is open and is restored only if
            // the choice is cancelled while the menu would be showing.
            bottomPanels &= ~BottomPanels.AbilitySelction;

            characterChoiceWindow.Choose(candidates, (result) =>
            {
                // A choice runs the summon preview ability as the move (manual calls only) and
                // then adds the member at position -1. A cancel sets the free summon counter to
                // zero. onDone is told whether someone was chosen.
                if (result != null)
                {
                    var action = run.data.AbilityById.GetValueOrDefault("cw.summon_team_preview");

                    if (manual)
                    {
                        uiRunner.DoMove(action);
                    }
                    var setup = uiRunner.GetComponent<CombatSetup>();
                    CombatUnit newUnit = setup.AddUnitFromSession(result, -1);
                    newUnit?.ui.ArriveAnimation();
                }
                else
                {
                    freeSummons = 0;

                    if (moveShowing)
                        bottomPanels |= BottomPanels.AbilitySelction;
                }
                onDone?.Invoke(result != null);
            }, true, messages.callTeammate.GetLocalizedString());
            return true;
        }

        /// <summary>
        /// Music fades out for every result; only Win and Loose also get a toast and a fanfare.
        /// </summary>
        void OnCombatEnded(object o, CombatEndedEvent ev)
        {

            MusicHandler.currentHandler.FadeOutMusic(fadeOutTime: 0.25f);

            if (ev.result.type == NorviVan.CombatRunner.CombatResultType.Win)
            {
                uiRunner.runner.ShowToast(LocalizedMessage.GetMessage("CombatUI/victory"));
                uiRunner.runner.PlayCombatEndFanfare(true);
            }
            else if (ev.result.type == NorviVan.CombatRunner.CombatResultType.Loose)
            {
                uiRunner.runner.ShowToast(LocalizedMessage.GetMessage("CombatUI/defeat"));
                uiRunner.runner.PlayCombatEndFanfare(false);
            }
        }

        void ShowStatusEffectGroup(CombatUnit unit)
        {
            ShowStatusEffectGroup(unit, unit.GetStatusEffects(true), 0);
        }
        /// <summary>
        /// Anchors the status panel just above the bottom panel, 5 units in from the edge. With
        /// Opposite it anchors bottom-left for side 0 units and bottom-right otherwise; Same flips
        /// that, and Midle centres it. Max height is the popup container height minus the offset
        /// minus 48. Example: 1080 and 300 give 732.
        /// </summary>
        public void ShowStatusEffectGroup(CombatUnit unit, List<StatusEffect> effects, int offset)
        {
            statusInfoPanel.Show(effects, offset);

            statusInfoPanel.gameObject.SetActive(true);

            Settings settings = Profile.GetSettings();


            float height = bottomPanel.rect.height;
            var tr = (RectTransform)statusInfoPanel.transform;
            var newPos = new Vector2(5f, height);
            switch (settings.statusEffectGroupSide)
            {
                case Settings.StatusEffectPanelSide.Opposite:
                case Settings.StatusEffectPanelSide.Same:
                    bool left = unit.side == 0;
                    if (settings.statusEffectGroupSide == Settings.StatusEffectPanelSide.Same)
                        left = !left;

                    if (left)
                    {
                        tr.anchorMin = tr.anchorMax = tr.pivot = Vector2.zero;
                    }
                    else
                    {
                        tr.anchorMin = tr.anchorMax = new Vector2(1, 0);
                        tr.pivot = new Vector2(1, 0);
                        newPos.x = -newPos.x;
                    }
                    break;
                case Settings.StatusEffectPanelSide.Midle:
                    tr.pivot = new Vector2(0.5f, 0);
                    tr.anchorMax = tr.anchorMin = new Vector2(0.5f, 0);
                    newPos.x = 0;
                    break;
            }
            float maxHeight = popupContainer.rect.height - newPos.y - 48;
            tr.GetComponent<ScrollviewParentSizer>().maxSize.y = maxHeight;
            tr.sizeDelta = tr.sizeDelta.ChangeY(maxHeight);
            tr.anchoredPosition = newPos;
        }
        public void HideStatusEffectGroup()
        {
            statusInfoPanel.gameObject.SetActive(false);
        }

        public StatusEffectInfoGroup statusInfoPanel;

        /// <summary>
        /// Its height is the vertical offset of the status effect panel.
        /// </summary>
        public RectTransform bottomPanel;

        public bool hideDamageEstimates;

        /// <summary>
        /// The ability picked through PerformAbility, read during selection, hover previews and
        /// cursor movement.
        /// </summary>
        CombatAbility currentAction;

        /// <summary>
        /// The last menu visibility from HandleNormalInteractions, used to spot changes and to
        /// restore the ability menu after a cancelled summon.
        /// </summary>
        bool moveShowing;
    }
}
