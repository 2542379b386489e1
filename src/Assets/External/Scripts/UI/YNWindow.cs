/*
 * A serializable pairing of a localized label with a value of type T, such as one dropdown option.
 */
using System;
using Rewired;
using UnityEngine;
using UnityEngine.EventSystems;
using TMPro;

namespace NorviVan.UI
{
    [Serializable]
    public class LocalizedDropdownValue<T>
    {
        public UnityEngine.Localization.LocalizedString label;
        public T value;
    }
}
