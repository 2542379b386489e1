/*
 * Marks a map event type that adds no fields or behaviour to MapEventData.
 */
using System;

namespace NorviVan
{
    [Serializable]
    public class HiddenEffects : MapEventData
    {
        
    }
}
