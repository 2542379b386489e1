/*
 * Keeps a stack of input consumers where the last entry is the one given input. Push disables the
 * old top, then adds and enables the new one. Pop disables the top and re-enables the entry
 * beneath with InputEnable(false). Remove, SwitchTop and MoveToTopOrAdd reshape the stack through
 * these steps. Push, Pop and a top-level SwitchTop keep currentConsumer equal to the last entry,
 * and Awake publishes the instance through the static currentManager.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace NorviVan {

public class InputFocusManager : MonoBehaviour {

    public delegate void OnActionCallback();

    public interface IInputConsumer {
        string GetId();
        void InputEnable(bool firstTime = true);
        void InputDisable(bool early = false);

        /// <summary>
        /// A default interface method, so implementers that don't declare Group, such as
        /// InputBlocker, are in group 0.
        /// </summary>
        public int Group() {
            return 0;
        }
    }

    public class InputBlocker : IInputConsumer {

        public string GetId() {
            return "Input blocker";
        }

        public void InputDisable(bool early = false) {
        }

        public void InputEnable(bool firstTime) {
            var eventSystem = EventSystem.current;
            if (eventSystem != null) eventSystem.SetSelectedGameObject(null);
        }
    }


    public bool destroyDuplicates = false;

    public static InputFocusManager currentManager;

    private List<IInputConsumer> activeConsumers = new List<IInputConsumer>();

    private IInputConsumer currentConsumer = null;
    
    private void Awake() {
        currentManager = this;
    }

    /// <summary>
    /// Walks down from the top until reference is met. It returns true only if reference is in the
    /// stack and every consumer above it shares its group. Example: for stack A(0), B(0), C(1) and
    /// reference B, C is checked first, its group 1 differs from 0, so the result is false; with
    /// reference C the loop stops at once and returns true.
    /// </summary>
    public bool CurrentGroupOnTop(IInputConsumer reference) {
        int group = reference.Group();
        int count = activeConsumers.Count;
        int i = count - 1;
        for (; i >= 0 && activeConsumers[i] != reference; --i) {
            if (activeConsumers[i].Group() != group) {
                return false;
            }
        }

        return i >= 0;
    }

    public void Push(IInputConsumer newConsumer, bool active = true) {
        if (activeConsumers.Count > 0) {
            activeConsumers[activeConsumers.Count - 1].InputDisable();
        }

        activeConsumers.Add(newConsumer);
        if (active) {
            newConsumer.InputEnable(true);
        } else {
            newConsumer.InputDisable(true);
        }

        currentConsumer = newConsumer;
    }

    /// <summary>
    /// With an empty stack the consumer is pushed and enabled; otherwise it is inserted at the
    /// bottom, disabled, and currentConsumer is unchanged.
    /// </summary>
    public void Set0(IInputConsumer newConsumer) {
        if (activeConsumers.Count == 0) {
            Push(newConsumer);
        } else {
            activeConsumers.Insert(0, newConsumer);
            newConsumer.InputDisable(false);
        }
    }

    public void Pop() {
        if (activeConsumers.Count > 0) {
            currentConsumer.InputDisable();
            activeConsumers.RemoveAt(activeConsumers.Count - 1);
            if (activeConsumers.Count > 0) {
                currentConsumer = activeConsumers[activeConsumers.Count-1];
                currentConsumer.InputEnable(false);
            } else {
                currentConsumer = null;
            }
        }
    }

    /// <summary>
    /// A consumer below the top loses only its first occurrence and gets no InputDisable call; one
    /// not in the stack is ignored.
    /// </summary>
    public void Remove(IInputConsumer consumer) {
        if (currentConsumer == consumer) Pop();
        else {
            activeConsumers.Remove(consumer);
        }
    }

    /// <summary>
    /// Replaces old in place. Only when old is on top is it disabled and newInput enabled and made
    /// current. A null or absent old makes newInput be pushed instead.
    /// </summary>
    public void SwitchTop(IInputConsumer old, IInputConsumer newInput) {
        if (old == null) Push(newInput);
        else {
            for (int i = 0; i < activeConsumers.Count; ++i) {
                if (activeConsumers[i] == old) {
                    if (i + 1 == activeConsumers.Count) {
                        activeConsumers[i].InputDisable();
                        activeConsumers[i] = newInput;
                        currentConsumer = newInput;
                        newInput.InputEnable(true);
                    } else {
                        activeConsumers[i] = newInput;
                    }

                    return;
                }
            }

            Push(newInput);
        }
    }

    /// <summary>
    /// A consumer already on top gets no calls; one lower down is removed and pushed again, so the
    /// previous top is disabled first.
    /// </summary>
    public void MoveToTopOrAdd(IInputConsumer consumer) {
        int idx = activeConsumers.IndexOf(consumer);
        if (idx >= 0) {
            if (idx + 1 != activeConsumers.Count) {
                activeConsumers.RemoveAt(idx);
                Push(consumer);
            }
        } else {
            Push(consumer);
        }
    }

    public IInputConsumer getCurrentMenu() {
        if (activeConsumers.Count > 0) {
            return activeConsumers[activeConsumers.Count-1];
        }

        return null;
    }

    [ContextMenu("Print consumer stack")]
    public void DebugListMenus() {
        for (int i = 0; i < activeConsumers.Count; ++i) {
            UnityEngine.Debug.Log($"Open Menu: {i} {activeConsumers[i].GetId()}");
        }
    }
}

}
