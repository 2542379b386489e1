
/*
 * Shows a tooltip for an object in the game world, not a UI element. It anchors either to the
 * mouse or to a world-space rectangle around the object's position, projected to the screen
 * through the main camera.
 */
using NorviVan.UI;


using UnityEngine;

public class UIGameWorldHint : UIHoverHintBase
{
    public GameObject prefab;

    public Rect dimensions;

    bool useMousePosition;

    public override GameObject ShowHint()
    {
        if (!prefab)
            return null;

        GameObject obj = IxnenexPoolManager.Create(prefab);
        Rect rect;

        if (useMousePosition)
        {
            // A 1×1 rect at the cursor's screen position serves as the parent.
            var pos = Rewired.ReInput.controllers.Mouse.screenPosition;
            rect = new Rect(pos, Vector2.one);
        }
        else
        {
            // dimensions is an offset relative to the transform's world position. Rotation and
            // scale are ignored.
            rect = dimensions;
            rect.position += (Vector2)transform.position;
            rect = TooltipEngine.WorldRectToScreen(rect, Camera.main);
        }

        SendShowEvent(obj);
        return hint = TooltipEngine.current.ShowHint(obj, this, rect, true);
    }

    [ContextMenu("Set dimensions from colider")]
    public void SetDimensionsFromColider()
    {
        var col = GetComponent<BoxCollider2D>();
        if (col != null)
        {
            dimensions.size = col.size;
            // The collider offset is its centre, so subtracting half the size gives the lower-left
            // corner. For example, size (2,1) at offset (0,0) gives position (-1,-0.5).
            dimensions.position = col.offset - col.size / 2;
        }
    }
}
