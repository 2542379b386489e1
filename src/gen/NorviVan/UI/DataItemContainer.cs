/*
 * Presents a collection as one pooled child per item under this transform and hands each child's
 * IDataItemDisplay its data and index. SetData records the selected child's index, resizes the
 * children through the pool, and fills them with items and then placeholder data. It then restores
 * selection at the same index, clamped, or falls back to SelectDefault. OnSelectedChildChanged
 * stores the selection in lastIndex, and a SelectedChildTracker on the same object keeps the last
 * selected child. When the container itself is selected it passes selection to a child one frame
 * later.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Random = UnityEngine.Random;

namespace NorviVan.UI
{
    public class DataItemContainer : MonoBehaviour, ISelectHandler, IChildSelectionHandler, ISelectionGroup
    {
        public enum PrefabSelectionMode
        {
            Sequential,
            Random,
        }
        
        public PrefabSelectionMode prefabSelection = PrefabSelectionMode.Sequential;

        public bool fillPlaceholders;
        
        /// <summary>
        /// When fillPlaceholders is set, the exact number of children kept, with the unused ones
        /// given placeholderData.
        /// </summary>
        public int placeholderSlotCount;
        
        public object placeholderData;

        public GameObject[] itemPrefabs;

        /// <summary>
        /// Set by SetData so that Start does not clear children that were already filled.
        /// </summary>
        bool dataSet;

        public bool selectLastAsDefault = true;
        
        /// <summary>
        /// Stays -1 until a child is selected; SelectIndex treats -1 as out of range and picks the
        /// first child.
        /// </summary>
        int lastIndex = -1;

        void Start()
        {
            // Without data, authored children are returned to the pool at startup.
            if (!dataSet)
            {
                Clear();
            }
        }

        void Update()
        {
        }

        void ResizeElements(int count)
        {
            var curCount = transform.childCount;

            // Trims from the last child; each is detached first so childCount drops, then
            // deactivated and returned to the pool.
            while (curCount > count)
            {
                curCount--;
                var obj = transform.GetChild(curCount);
                obj.transform.SetParent(null);
                obj.gameObject.SetActive(false);
                IxnenexPoolManager.Return(obj.gameObject);
            }

            while (curCount < count)
            {
                GameObject prefab = null;

                switch (prefabSelection)
                {
                    case PrefabSelectionMode.Sequential:
                        // Prefabs cycle by slot: with prefabs A and B, slots 0, 1 and 2 get A, B
                        // and A; itemPrefabs must be non-empty for the container to grow.
                        prefab = itemPrefabs[curCount % itemPrefabs.Length];
                        break;
                    case PrefabSelectionMode.Random:
                        prefab = Util.RandomElement(itemPrefabs);
                        break;

                }

                var newItem = IxnenexPoolManager.Create(prefab, Vector3.zero, Quaternion.identity, null);
                // Parented without keeping its world position, then its scale is reset to 1.
                newItem.transform.SetParent(transform, false);
                newItem.transform.localScale = new Vector3(1f, 1f, 1f);
                curCount++;
            }
        }
        
        public int CalculateSelectionIndex()
        {
            // Counts only direct children; no EventSystem, no selection, or a deeper descendant
            // gives -1.
            var obj = EventSystem.current?.currentSelectedGameObject;

            if (obj?.transform.parent == transform)
            {
                var cnt = transform.childCount;
                for (int i = 0; i < cnt; i++)
                {
                    if (transform.GetChild(i) == obj.transform)
                        return i;
                }
            }

            return -1;
        }
        
        public void SelectIndex(int i)
        {
            GameObject obj = null;
            
            // An out-of-range index such as -1 falls back to the first child; with no children
            // nothing is selected.
            if (i >= 0 && i < transform.childCount)
            {
                obj = transform.GetChild(i).gameObject;
            }
            else if (transform.childCount > 0)
            {
                obj = transform.GetChild(0).gameObject;
            }

            if (obj != null)
            {
                EventSystem.current.SetSelectedGameObject(obj);
                // Keeps the tracker's last selected child in step with the new selection.
                var tracker = SelectionTracker;
                if (tracker != null)
                {
                    tracker.UpdateCurrentSelected(obj);
                }
            }
        }
        
        public void SetData<T>(ICollection<T> items, int maxCount = -1)
        {
            dataSet = true;
            
            var ourTransform = transform;
            
            // Read before resizing, since trimming children can detach the selected one.
            var prevIndex = CalculateSelectionIndex();

            var count = maxCount;
            // A negative maxCount means no limit; larger values are clamped to items.Count.
            if (count < 0 || count > items.Count)
                count = items.Count;

            var resizeTarget = count;
            
            if (fillPlaceholders)
            {
                // Placeholders fix the child count: 3 items in 5 slots fill children 0-2 with data
                // and 3-4 with placeholderData, while 7 items in 5 slots show only the first 5.
                resizeTarget = placeholderSlotCount;
                
                count = System.Math.Min(count, resizeTarget);
            }
            
            ResizeElements(resizeTarget);

            int i = 0;

            // Whether the container object itself holds the selection, checked after resizing.
            var needSelect = EventSystem.current?.currentSelectedGameObject == gameObject;
            
            foreach (var data in items)
            {
                if (i >= count)
                {
                    break;
                }
                
                // Every child needs an IDataItemDisplay, which receives both the item and its slot
                // index.
                var child = ourTransform.GetChild(i);

                child.gameObject.SetActive(true);
                var dataItem = child.GetComponent<IDataItemDisplay>();
                dataItem.SetData(data);
                dataItem.SetIndex(i);
                i++;
            }

            while (i < resizeTarget)
            {
                var child = ourTransform.GetChild(i);
                
                child.gameObject.SetActive(true);
                var dataItem = child.GetComponent<IDataItemDisplay>();
                dataItem.SetData(placeholderData);
                dataItem.SetIndex(i);
                i++;
            }
            
            // Clamped to real items: a previous index 4 with 3 items selects child 2, so
            // placeholder slots are never chosen here.
            if (prevIndex >= 0 && count > 0)
            {
                // reselect previous index if possible
                SelectIndex(System.Math.Min(prevIndex, count - 1));
            }
            else if (needSelect || prevIndex >= 0)
            {
                // Reached when the container itself was selected, or a child was selected but no
                // items remain.
                SelectDefault();
            }
        }

        public void Clear()
        {
            ResizeElements(0);
        }

        public void SelectDefault()
        {
            if (transform.childCount > 0)
            {
                // lastIndex may be -1, which SelectIndex turns into the first child.
                if (selectLastAsDefault)
                    SelectIndex(lastIndex);
                else
                    SelectIndex(0);
            }
            else
            {
                // With no children, the container keeps selection itself.
                EventSystem.current.SetSelectedGameObject(gameObject);
            }
        }

        IEnumerator UpdateSelectionI()
        {
            // The hand-off waits a frame because the EventSystem rejects a new selection made
            // while OnSelect is still running; it proceeds only if nothing else took selection in
            // the meantime.
            yield return null;

            if (EventSystem.current.currentSelectedGameObject == gameObject)
            {
                SelectDefault();
            }
        }
        
        public void OnSelect(BaseEventData eventData)
        {
            StartCoroutine(UpdateSelectionI());
        }

        public void RefreshItemViews()
        {
            for (int i = 0; i < transform.childCount; i++)
            {
                var item = transform.GetChild(i).GetComponent<IDataItemDisplay>();

                if (item != null)
                {
                    // Re-applies each child's current data so displays redraw after it changed in
                    // place; children without a display are skipped.
                    item.SetData(item.GetData());
                }
            }
        }

        SelectedChildTracker selectionTracker;

        public SelectedChildTracker SelectionTracker
        {
            get
            {
                // Cached lazily; a missing tracker stays null and is looked up again on later
                // reads.
                if (selectionTracker == null)
                {
                    selectionTracker = GetComponent<SelectedChildTracker>();
                }

                return selectionTracker;
            }
        }
        
        public object SelectedData
        {
            get
            {
                // Null if there is no tracker, no last selected child, or no display on that
                // child.
                return SelectionTracker?.LastSelectedChild?.GetComponent<IDataItemDisplay>()?.GetData();
            }
        }

        public bool forwardSelectionEvent;
        
        public void OnSelectedChildChanged(ChildSelectionEvent ev)
        {
            if (selectLastAsDefault)
            {
                // lastIndex becomes -1 when the selection is not a direct child.
                lastIndex = CalculateSelectionIndex();
            }
            
            // Optionally re-raises the event on the nearest ancestor IChildSelectionHandler.
            if (forwardSelectionEvent)
                EventBubbling.ForwardToParent<IChildSelectionHandler>(gameObject, ev, SelectionReporter.OnSelectedChildHandler);
        }

        public Selectable GetGroupTarget()
        {
            Selectable result = null;

            // Null when the tracker holds no last selected child.
            var child = SelectionTracker?.LastSelectedChild;
            if (child != null)
            {
                result = child.GetComponent<Selectable>();
            }

            return result;
        }
    }
}
