
/*
 * Shows a prefab tooltip next to this object's own RectTransform, closing any other active hint.
 */
using NorviVan;


using UnityEngine;

public class UIHint : UIHoverHintBase
{
    public GameObject prefab;

    public override GameObject ShowHint()
    {
        if (!prefab)
            return null;

        GameObject obj = IxnenexPoolManager.Create(prefab);
        return hint = TooltipEngine.current.ShowHint(obj, this, transform as RectTransform, true);
    }
}
