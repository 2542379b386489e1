using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Localization;
using UnityEngine.UI;
using TMPro;

namespace NorviVan.UI
{
    /// <summary>
    /// This tab assigns characters to roles. With the keyboard, submit picks a member up and
    /// navigation places them. With the mouse, members are dragged between groups.
    /// </summary>
    public class TeamRoleTab : MonoBehaviour, ISubmitHandler, ICancelHandler, IMoveSelectedObjEvent, IDropHandler
    {
        public DataItemContainer idleMembers;
        public DataItemContainer activeMembers;

        /// <summary>
        /// With numberedSlots, members has a fixed length of amountLimit, a null marks an empty
        /// slot, and the index matches rolePosition. Without it, members is compact with at most
        /// one trailing null placeholder. An amountLimit of 0 means unlimited.
        /// </summary>
        [Serializable]
        class RoleConfig
        {
            public DataItemContainer container;
            public RectTransform rectOverride;
            public PlayerCharacter.TeamRole role;
            public int amountLimit;
            public bool numberedSlots;
            // List of actual PC instances/references in this group, null if the slot is a placeholder
            [NonSerialized]  // Important for making the general container data-binding work here
            public List<PlayerCharacter> members = new List<PlayerCharacter>();
            /// <summary>
            /// Assumes the container has one child per members entry, in the same order.
            /// </summary>
            public PartyRoleButton GetButton(int index)
            {
                return container.transform.GetChild(index).GetComponent<PartyRoleButton>();
            }
            /// <summary>
            /// Numbered groups count non-null slots. Other groups drop a trailing placeholder from
            /// the count, e.g. [A, B, null] gives 2.
            /// </summary>
            public int RealMembers
            {
                get {
                    int count = 0;
                    if (numberedSlots) {
                        foreach (var pc in members) {
                            count += pc == null ? 0 : 1;
                        }
                    } else {
                        if (members.Count > 0 && members[members.Count-1] == null)
                            return members.Count - 1;
                        else
                            return members.Count;
                    }
                    return count;
                }
            }
            /// <summary>
            /// For groups without numbered slots, assigning null removes that entry instead of
            /// leaving a hole, then restores the placeholder and rebinds. For example, setting
            /// index 0 of [A, B, null] to null yields [B, null].
            /// </summary>
            public void AssignSlot(int index, PlayerCharacter pc)
            {
                if (pc != null) {
                    pc.rolePosition = index;
                    pc.teamRole = role;
                }
                members[index] = pc;
                GetButton(index).SetData(pc);
                if (!numberedSlots && pc == null) {
                    // Always remove the affected placeholder
                    members.RemoveAt(index);
                    FixupPlaceholder();
                    container.SetData(members);
                }
            }
            /// <summary>
            /// Keeps the non-numbered invariant. An empty list gets one null. A full last slot gets
            /// a null appended while below the limit. A list above the limit loses its last entry,
            /// one per call. With a limit of 4: [A, B, C] becomes [A, B, C, null], and [A, B, C, D,
            /// null] becomes [A, B, C, D].
            /// </summary>
            public void FixupPlaceholder()
            {
                if (!numberedSlots) {
                    if (members.Count == 0) {
                        members.Add(null);
                        return;
                    }
                    else if (members[members.Count-1] != null) {
                        // No placeholder left and there are still slots free, add one
                        if (amountLimit == 0 || amountLimit > members.Count) {
                            members.Add(null);
                            return;
                        }
                    }
                    if (amountLimit > 0 && members.Count > amountLimit) {
                        members.RemoveAt(members.Count - 1);
                    }
                }
            }
        }

        // Map of role to which group at which cursor position is 'selected'
        private Dictionary<PlayerCharacter.TeamRole, int> slotIndex;
        // Config for each role: amount of slots, limit of members, container representing the group.
        // Some roles use numbered slots, and some use single objects that are merged into one list automatically.
        [SerializeField]
        RoleConfig[] roles;

        // Button currently being moved with the keyboard.
        // Null if none is movable.
        PartyRoleButton movableButton = null;

        // Button being moved, null if none.
        PartyRoleButton draggedButton = null;

        [SerializeField]
        PartyRoleButton dragIndicator;

        [SerializeField]
        LocalizedString select1Warning;
        [SerializeField]
        LocalizedString selectAllWarning;
        [SerializeField]
        TMP_Text infoField;

        /// <summary>
        /// Party is always capped at 4, overriding the serialized value. This must run before
        /// placeholders are allocated.
        /// </summary>
        private void RefreshLimits()
        {
            foreach (var c in roles) {
                if (c.role == PlayerCharacter.TeamRole.Party)
                    c.amountLimit = 4;
            }
        }
        /// <summary>
        /// Maps each role to its index in roles. If two configs share a role, the later one wins.
        /// </summary>
        private void Awake()
        {
            slotIndex = new Dictionary<PlayerCharacter.TeamRole, int>();

            for (int i=0; i<roles.Length; i++) {
                slotIndex[roles[i].role] = i;
            }
        }

        public void RefreshFromSession()
        {
            RefreshLimits();
            GameSession session = Profile.GetSession();

            // Numbered groups start with amountLimit empty slots, and all other groups start
            // empty.
            foreach (var r in roles) {
                // Allocate placeholders
                r.members.Clear();
                if (r.numberedSlots) {
                    for (int i=0; i<r.amountLimit; i++) {
                        r.members.Add(null);
                    }
                }
            }
            
            // Run through members of the session, assign to whatever slot is stored for that person.
            // Multiple persons at the same slot, or a slot overflow causes the person who reached it to
            // be thrown to Idle.
            foreach (var pc in session.teamMembers) {
                bool found = false;
                // Roles with no config give -1 and end up in roles[0]. A group with a positive
                // limit accepts members only through a free numbered slot in range. Unlimited
                // groups append. A member sent to roles[0] keeps its stored teamRole and
                // rolePosition.
                int slotId = slotIndex.GetValueOrDefault(pc.teamRole, -1);
                if (slotId >= 0) {
                    var role = roles[slotId];
                    int pos = pc.rolePosition;
                    if (role.numberedSlots && role.amountLimit > 0) {
                        if (pos >= 0 && pos < role.members.Count && role.members[pos] == null) {
                            role.members[pos] = pc;
                            found = true;
                        }
                    }
                    if (!found && role.amountLimit <= 0) {
                        // Grow as needed
                        role.members.Add(pc);
                        found = true;
                    }
                }
                if (!found) {
                    // If not handled by conditions above, add to Idle group.
                    roles[0].members.Add(pc);
                }
            }

            // Re-apply the current lists to all containers
            foreach (var r in roles) {
                // Adds the single trailing placeholder, but only while the group is below its
                // limit.
                if (!r.numberedSlots) {
                    // Avoid adding more than one NULL in the unlimited groups
                    if (r.amountLimit == 0 || r.members.Count < r.amountLimit) {
                        r.members.Add(null);
                    }
                }
                r.container.SetData(r.members);
            }

            RefreshAssignmentWarning();
        }

        void OnEnable()
        {
            ClearInteractions();
            RefreshFromSession();
        }
        void OnDisable()
        {
            // In the end, characters who may not be part of the active party will be set back to Idle
            Profile.GetSession().FixupActiveParty();
        }
        void ClearInteractions()
        {
            StopMoving();
            StopDrag();
        }

        /// <summary>
        /// Submit on a filled button enters keyboard move mode. While a button is already movable,
        /// submit only ends the mode; placement happens in OnMoveSelected.
        /// </summary>
        public void OnSubmit(BaseEventData eventData)
        {
            if (!eventData.selectedObject)
                return;
            var entry = eventData.selectedObject.GetComponent<PartyRoleButton>();
            if (!entry)
                return;

            if (movableButton != null)
            {
                StopMoving();
                return;
            }

            if (entry.Data == null) {
                // Cannot move the empty entries
                return;
            }

            movableButton = entry;
            movableButton.Moving = true;
        }

        /// <summary>
        /// Cancel first leaves move mode, and is forwarded to the parent only when nothing is being
        /// moved.
        /// </summary>
        public void OnCancel(BaseEventData eventData)
        {
            if (movableButton != null) {
                StopMoving();
                return;
            }
            EventBubbling.ForwardToParent<ICancelHandler>(gameObject, eventData, ExecuteEvents.cancelHandler);
        }
        
        void StopMoving()
        {
            if (movableButton != null)
            {
                movableButton.Moving = false;
                movableButton = null;
            }
        }

        /// <summary>
        /// The group is found through the nearest DataItemContainer parent. Returns null when that
        /// container belongs to no role.
        /// </summary>
        RoleConfig GetGroup(PartyRoleButton button)
        {
            var container = button.GetComponentInParent<DataItemContainer>();
            foreach (var role in roles) {
                if (role.container == container)
                    return role;
            }
            return null;
        }

        /// <summary>
        /// In numbered groups the slots are cleared in place, but only the passed button's display
        /// is updated. Otherwise the first occurrence is removed, and the whole container is
        /// rebound after the placeholder is fixed.
        /// </summary>
        void RemoveFromGroup(RoleConfig group, PlayerCharacter data, PartyRoleButton button)
        {
            // In numbered slots, clear all occurrences, regardless of passed in source button
            if (group.numberedSlots) {
                for (int i=0; i<group.members.Count; i++) {
                    if (group.members[i] == data)
                        group.members[i] = null;
                }
                button.SetData(null);
                return;
            }

            group.members.Remove(data);
            group.FixupPlaceholder();
            group.container.SetData(group.members);
        }

        /// <summary>
        /// Selection is deferred by one frame, so it applies after the current event and any
        /// rebinding have finished. If pc appears in several slots, the last match keeps the
        /// selection.
        /// </summary>
        IEnumerator SelectNext(PlayerCharacter pc, bool moving)
        {
            yield return null;
            StopMoving();
            foreach (var role in roles) {
                for (int i=0; i<role.members.Count; i++) {
                    if (role.members[i] == pc) {
                        var child = role.container.transform.GetChild(i).gameObject;
                        EventSystem.current.SetSelectedGameObject(child);
                        var button = child.GetComponent<PartyRoleButton>();
                        if (moving) {
                            SetMovableButton(button);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// If the preferred button is missing or occupied, the first empty slot among the first
        /// amountLimit children is used instead. Returns false when every slot is filled.
        /// </summary>
        bool AddToNumberedGroup(PlayerCharacter pc, RoleConfig group, PartyRoleButton preferredPosition)
        {
            int slot = 0;
            if (preferredPosition == null || preferredPosition.Data != null) {
                preferredPosition = null;
                for (int i=0; i<group.amountLimit; i++) {
                    var pos = group.container.transform.GetChild(i).GetComponent<PartyRoleButton>();
                    if (pos.Data == null) {
                        preferredPosition = pos;
                        slot = i;
                        break;
                    }
                }
            } else {
                for (int i=0; i<group.amountLimit; i++) {
                    if (group.GetButton(i) == preferredPosition) {
                        slot = i;
                        break;
                    }
                }
            }

            if (!preferredPosition)
                return false; // No slot available in this group

            group.AssignSlot(slot, pc);
            return true;
        }

        /// <summary>
        /// Relies on a button's sibling index matching its members index.
        /// </summary>
        int GetButtonIndex(PartyRoleButton button, RoleConfig group)
        {
            return button.transform.GetSiblingIndex();
        }

        /// <summary>
        /// group1 is written before group2. A null written into a group without numbered slots
        /// removes that entry, via AssignSlot.
        /// </summary>
        bool SwapRoles(RoleConfig group1, PartyRoleButton button1, RoleConfig group2, PartyRoleButton button2)
        {
            int index1 = GetButtonIndex(button1, group1);
            int index2 = GetButtonIndex(button2, group2);

            var pc1 = button1.Data;
            var pc2 = button2.Data;

            group1.AssignSlot(index1, pc2);
            group2.AssignSlot(index2, pc1);

            return true;
        }

        /// <summary>
        /// The previous movable button is always released, even when the new one is empty and does
        /// not take over.
        /// </summary>
        void SetMovableButton(PartyRoleButton button)
        {
            if (movableButton)
                movableButton.Moving = false;
            
            if (button.Data == null) 
                return;

            movableButton = button;
            movableButton.Moving = true;
        }

        internal void StopDrag()
        {
            if (draggedButton == null)
                return;
            dragIndicator.gameObject.SetActive(false);
            draggedButton = null;
        }

        // Entrypoint from the handler of the button, which broadcasts mouse events
        internal void HandleButtonDrag(PartyRoleButton button, PointerEventData pointerEvent)
        {
            StopMoving();
            draggedButton = button;
            dragIndicator.gameObject.SetActive(true);
            dragIndicator.SetData(button.Data);
        }

        internal void ProcessDragMove(PartyRoleButton button, PointerEventData pointerEvent)
        {
            (dragIndicator.transform as RectTransform).position = pointerEvent.position;
        }
        
        /// <summary>
        /// Drags that started on an empty slot are ignored.
        /// </summary>
        internal void HandleDropOnButton(PartyRoleButton targetButton, PointerEventData pointerEvent)
        {
            var startButton = draggedButton;
            if (draggedButton != null && draggedButton.Data != null) {
                StopDrag();
                MoveRole(startButton, targetButton, false);
            }
        }

        /// <summary>
        /// A drop on a button targets that button. Otherwise the first group whose container, or
        /// rectOverride, contains the hit object receives the character. SelectNext is started
        /// before MoveRole but runs a frame later, after the move.
        /// </summary>
        public void OnDrop(PointerEventData eventData)
        {
            if (draggedButton == null)
                return;
            GameObject ret = eventData.pointerCurrentRaycast.gameObject;
            var button = ret.GetComponentInParent<PartyRoleButton>();
            if (button != null)
            {
                // Straight onto a button, replace the entry. Button also deals with "outside of text" clicking.
                StartCoroutine(SelectNext(draggedButton.Data, false));
                MoveRole(draggedButton, button, false);
            }
            else
            {
                // Maybe it was dragged onto the group background, so that we don't require pin-pointing.
                // Must find clicked group though.
                foreach (var group in roles)
                {
                    var container = group.container.transform as RectTransform;
                    if (group.rectOverride)
                        container = group.rectOverride;

                    if (ret.transform.IsChildOf(container)) {
                        StartCoroutine(SelectNext(draggedButton.Data, false));
                        MoveRole(draggedButton, null, false, group);
                        break;
                    }
                }
            }
            StopDrag();
        }

        /// <summary>
        /// Acts only for the button currently in move mode. If the navigation target is not a
        /// PartyRoleButton, MoveRole gets neither a target nor a group and does nothing.
        /// </summary>
        public void OnMoveSelected(MoveSelectedObjEvent ev)
        {
            var source = ev.target?.GetComponent<PartyRoleButton>();
            if (!source)
                return;
            if (movableButton != source)
                return;
            var selectable = SelectableHelpers.GetDefaultMoveTarget(source.GetComponent<Selectable>(), ev.originalEvent);
            if (selectable == null)
                return;
            var button = selectable.GetComponent<PartyRoleButton>();

            MoveRole(source, button, true);
        }

        /// <summary>
        /// With no active member, select1Warning is shown. With fewer than 4 active and at least 4
        /// team members, selectAllWarning is shown. The 4 matches the Party cap in RefreshLimits.
        /// </summary>
        void RefreshAssignmentWarning()
        {
            var session = Profile.GetSession();
            int active = session.ActivePartyMemberCount();
            if (active == 0) {
                infoField.text = select1Warning.GetLocalizedString();
            } else if (active < 4 && session.teamMembers.Count >= 4) {
                infoField.text = selectAllWarning.GetLocalizedString();
            } else {
                infoField.text = "";
            }
            GetComponentInParent<PartyWindow>().UpdateRoleMarker();
        }

        // Main method to reassign (drag, copy, drag with hotkeys)
        // There are two ways to invoke: by passing targetButton that may be null,
        // and passing targetRole.

        // If target button is not null, its group will be determined by iterating all of our groups for its transform parent.
        // Otherwise group2 must be passed in.
        void MoveRole(PartyRoleButton source, PartyRoleButton targetButton, bool keyboard, RoleConfig group2=null)
        {
            // No target button and no target group
            if (targetButton == null && group2 == null)
                return;
            // Don't drop on yourself
            if (targetButton == source)
                return;
            RoleConfig group1 = GetGroup(source);
            if (targetButton != null) {
                group2 = GetGroup(targetButton);
            }
            PlayerCharacter pc1, pc2;
            pc1 = source.Data;
            pc2 = targetButton?.Data;

            // Moving into Training is refused with the error sound once TRAINING_LIMIT reaches 1.
            // The check runs before the group comparison, so it also applies to moves within
            // Training.
            if (group2.role == PlayerCharacter.TeamRole.Training && source.Data.stats.GetStatValue("TRAINING_LIMIT") >= 1) {
                MusicHandler.currentHandler.PlayUISound(MusicHolder.instance.errorSound, 2f);
                return;
            }

            // Either swapping within the group, or same permissible group selected
            if (group1 == group2) {
                
                // Within a numbered group, a move always swaps, and a swap with an empty slot just
                // moves the character. Within other groups, it swaps only with a filled button.
                // Dropping on the placeholder or the background keeps the order and only restores
                // the cursor.
                if (targetButton != null && (group1.numberedSlots || pc2 != null)) {
                    SwapRoles(group1, source, group2, targetButton);
                    if (keyboard)
                        SetMovableButton(targetButton);
                } else {
                    if (movableButton != null) {
                        // Restore the cursor back to the same button
                        EventSystem.current.SetSelectedGameObject(source.gameObject);
                        StartCoroutine(SelectNext(pc1, true));
                    }
                }
            }
            // If moving to a different group, and the new group is a single group, just add onto the end
            else if (!group2.numberedSlots) {
                // A full group accepts a character only by swapping with a target button. A
                // background drop onto a full group changes nothing.
                if (group2.amountLimit > 0 && group2.RealMembers >= group2.amountLimit) {
                    // Group full
                    if (targetButton)
                        SwapRoles(group1, source, group2, targetButton);
                    if (keyboard)
                        SetMovableButton(targetButton);
                }
                else {
                    // Pushed onto the end just before the empty (null) entry
                    group2.members.Insert(group2.members.Count-1, pc1);
                    pc1.teamRole = group2.role;
                    group2.FixupPlaceholder();
                    group2.container.SetData(group2.members);
                    RemoveFromGroup(group1, pc1, source);
                    if (keyboard) {
                        StartCoroutine(SelectNext(pc1, true));
                        SetMovableButton(group2.GetButton(group2.members.Count-1));
                    }
                }
            }
            // Target is a numbered, slotused group - make room or swap
            else if ((targetButton == null || keyboard) && AddToNumberedGroup(pc1, group2, targetButton)) {
                RemoveFromGroup(group1, pc1, source);
                if (keyboard) {
                    StartCoroutine(SelectNext(pc1, true));
                }
            } else {
                SwapRoles(group1, source, group2, targetButton);
                if (keyboard)
                    SetMovableButton(targetButton);
            }

            RefreshAssignmentWarning();
        }
    }
}
