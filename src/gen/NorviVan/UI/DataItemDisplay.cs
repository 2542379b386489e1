/*
 * Base view for items shown by DataItemContainer; it holds the typed data and slot index it is
 * given.
 */
using UnityEngine;

namespace NorviVan.UI
{
    public class DataItemDisplayBase<T> : MonoBehaviour, IDataItemDisplay
    {
        protected T data;
        protected int index;

        void Refresh()
        {
            SetData(GetData());
        }

        public T Data => data;

        public object GetData()
        {
            return data;
        }

        public T GetItem()
        {
            return data;
        }

        public virtual void SetData(object data)
        {
            // Casts without checking: a wrong type throws InvalidCastException, and null throws
            // when T is a value type.
            this.data = (T) data;
        }

        public void SetIndex(int index)
        {
            this.index = index;
        }
    }
}
