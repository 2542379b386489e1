
/*
 * Places pooled tooltip objects on one canvas next to an on-screen rectangle. Callers pass a
 * RectTransform or a screen-space Rect. RectTransformToScreen and WorldRectToScreen turn it into
 * screen pixels, ScreenToCanvas maps that into this canvas, and the layout helpers choose a side
 * per axis that stays on the canvas. The engine tracks one activeHint, so it can close the old
 * hint when a new one opens. The static current reference is how the hint components find the
 * engine.
 */
using NorviVan;
using NorviVan.UI;

using System;

using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

using Random = UnityEngine.Random;

[RequireComponent(typeof(Canvas))]
public class TooltipEngine : MonoBehaviour
{
    /// <summary>
    /// Set in Awake, so it points to whichever engine woke up most recently.
    /// </summary>
    public static TooltipEngine current;
    public GameObject tooltipHintPrefab;
    private Canvas canvas;

    [HideInInspector]
    public GameObject activeHint;

    public void Awake()
    {
        current = this;
        canvas = GetComponent<Canvas>();
    }

    public void HideHint()
    {
        HideHint(activeHint);
    }

    public bool HasHint()
    {
        return activeHint != null;
    }

    /// <summary>
    /// It compares against activeHint so that hiding an older hint still open (shown with
    /// closePrevious false) does not clear the current one.
    /// </summary>
    public void HideHint(GameObject hint)
    {
        if (hint != null)
        {
            IxnenexPoolManager.Return(hint);

            if(hint == activeHint)
            {
                activeHint = null;
            }
        }
    }

    public GameObject ShowTextHint(UITextHint hintDescr, RectTransform parentElement, bool closePrevious, GameObject customPrefab = null)
    {
        return ShowTextHint(hintDescr.tooltipName, hintDescr.tooltipDesc, hintDescr, parentElement, closePrevious, customPrefab);
    }

    /// <summary>
    /// A null customPrefab falls back to tooltipHintPrefab. When both are unset, nothing is created
    /// and null is returned. The created prefab must carry a BasicHintDisplay.
    /// </summary>
    public GameObject ShowTextHint(string header, string content, UIHintBase hintOptions, RectTransform parentElement, bool closePrevious, GameObject customPrefab = null, Rect? rectOverride = null)
    {
        if (customPrefab == null)
        {
            customPrefab = tooltipHintPrefab;
        }

        if (!customPrefab)
            return null;

        GameObject obj = IxnenexPoolManager.Create(customPrefab);
        BasicHintDisplay disp = obj.GetComponent<BasicHintDisplay>();
        disp.SetData(header, content);
        ShowHint(obj, hintOptions, parentElement, closePrevious, rectOverride);
        return obj;
    }

    /// <summary>
    /// Gives the tooltip's start offset from the parent's start on one axis, and the signed enum
    /// value also signs the spacing. For example, with pWidth 100, tooltipWidth 40 and offset 2,
    /// Above gives 102 (just past the parent), Bellow gives -42 (just before it) and Middle gives
    /// 30 (centred, no spacing).
    /// </summary>
    static float CalcPreferredPos(UIHintBase.PreferredLocation preferredSide, float pWidth, float tooltipWidth, float offset)
    {
        float pos = 0;

        switch (preferredSide)
        {
            case UIHintBase.PreferredLocation.Bellow:
                pos = -tooltipWidth;
                break;
            case UIHintBase.PreferredLocation.Middle:
                pos = (pWidth - tooltipWidth) / 2;
                break;
            case UIHintBase.PreferredLocation.Above:
                pos = pWidth;
                break;
        }


        pos += offset * (int)preferredSide;

        return pos;
    }

    /// <summary>
    /// True when the span [pos, pos+size] starts before 0 or ends past screenSize.
    /// </summary>
    static bool IsOutsideScreen(float pos, float size, float screenSize)
    {
        return pos < 0 || (pos + size) > screenSize;
    }

    /// <summary>
    /// Tries the preferred side first, then the mirrored side (negating the enum swaps Above and
    /// Bellow; Middle stays Middle). Example: parentOffset 950, pWidth 100, tooltipWidth 200,
    /// screen 1000, Above with offset 2 gives 102, so the span 1052–1252 overflows. Bellow gives
    /// -202, span 748–948, which fits, so -202 is returned.
    /// </summary>
    static float PreferredPosInsideWindow(UIHintBase.PreferredLocation preferredSide, float pWidth, float parentOffset, float tooltipWidth, float offset, float screenSize)
    {
        float pos = 0;

        pos = CalcPreferredPos(preferredSide, pWidth, tooltipWidth, offset);
        if (IsOutsideScreen(parentOffset + pos, tooltipWidth, screenSize))
        {
            pos = CalcPreferredPos((UIHintBase.PreferredLocation)(-(int)preferredSide), pWidth, tooltipWidth, offset);
        }

        if (IsOutsideScreen(parentOffset + pos, tooltipWidth, screenSize))
        {
            // Tooltip is too large
            if (tooltipWidth > screenSize)
            {
                // Here the result is not adjusted by parentOffset, unlike the clamp branch.
                pos = -(tooltipWidth - screenSize) / 2;
            }
            else
            {
                pos = CalcPreferredPos((UIHintBase.PreferredLocation)preferredSide, pWidth, tooltipWidth, offset);
                // The clamp bounds keep parentOffset+pos within [0, screenSize-tooltipWidth], so
                // the tooltip is pushed just far enough back onto the canvas.
                pos = Mathf.Clamp(pos, -parentOffset, screenSize - tooltipWidth - parentOffset);
            }
        }

        return pos;
    }

    /// <summary>
    /// Projects the rect's two world corners through the camera. When the camera renders into a
    /// texture, those texture pixels are treated as a local rect of the remapper's target surface
    /// and mapped again to real screen space. Without a remapper it throws NotSupportedException.
    /// </summary>
    public static Rect WorldRectToScreen(Rect rect, Camera cam)
    {
        Vector2 lowerLeft = rect.min;
        Vector2 upperRight = rect.max;

        lowerLeft = cam.WorldToScreenPoint(lowerLeft);
        upperRight = cam.WorldToScreenPoint(upperRight);

        Rect screenRect = VectorExtensions.RectFromCorners(lowerLeft, upperRight);
        if (cam.targetTexture != null)
        {
            var remapper = cam.GetComponent<RenderBufferRaycastRemapper2D>();
            if (remapper == null)
                throw new System.NotSupportedException("A camera rendering to a texture needs a RenderBufferRaycastRemapper2D.");

            screenRect = RectTransformToScreen(remapper.targetSurface, screenRect);
        }

        return screenRect;
    }

    /// <summary>
    /// Walks up from the element, itself included, to the first Canvas and uses the render mode of
    /// that canvas's root. Overlay canvases already have world space equal to screen pixels.
    /// World-space canvases are projected through the root's worldCamera. Any other mode throws,
    /// and an element under no canvas yields a zero Rect. rectOverride is read in the element's
    /// local space.
    /// </summary>
    public static Rect RectTransformToScreen(RectTransform rectTransform, Rect? rectOverride = null)
    {
        var transform = rectTransform as Transform;
        while (transform != null)
        {
            var canvas = transform.GetComponent<Canvas>();
            if (canvas == null)
            {
                transform = transform.parent;
                continue;
            }

            canvas = canvas.rootCanvas;

            Rect rect = rectOverride ?? rectTransform.rect;

            switch (canvas.renderMode)
            {
                case RenderMode.ScreenSpaceOverlay:
                    {
                        Vector3 canvasLowerLeft = rectTransform.TransformPoint(rect.min);
                        Vector3 canvasUpperRight = rectTransform.TransformPoint(rect.max);

                        return VectorExtensions.RectFromCorners(canvasLowerLeft, canvasUpperRight);
                    }
                case RenderMode.WorldSpace:
                    {
                        var cam = canvas.worldCamera;

                        Vector3 canvasLowerLeft = rectTransform.TransformPoint(rect.min);
                        Vector3 canvasUpperRight = rectTransform.TransformPoint(rect.max);
                        return WorldRectToScreen(VectorExtensions.RectFromCorners(canvasLowerLeft, canvasUpperRight), cam);
                    }
            }
            throw new System.NotSupportedException("Unsupported canvas render mode.");
        }
        return default(Rect);
    }

    /// <summary>
    /// Only overlay canvases are supported. The result is in the canvas's local space, which is
    /// centred on its pivot rather than starting at zero.
    /// </summary>
    public static Rect ScreenToCanvas(Rect rect, Canvas canvas)
    {
        var rectTransform = canvas.transform as RectTransform;

        if (canvas.renderMode == RenderMode.ScreenSpaceOverlay)
        {
            Vector3 canvasLowerLeft = rectTransform.InverseTransformPoint(rect.min);
            Vector3 canvasUpperRight = rectTransform.InverseTransformPoint(rect.max);

            return VectorExtensions.RectFromCorners(canvasLowerLeft, canvasUpperRight);
        }
        throw new System.NotSupportedException("Unsupported canvas render mode.");
    }

    Rect MapToCanvas(RectTransform input, Canvas output, Rect? rectOverride = null)
    {
        return ScreenToCanvas(RectTransformToScreen(input, rectOverride), output);
    }

    /// <summary>
    /// Converts the element to screen space first, so the Rect overload below handles every kind of
    /// caller.
    /// </summary>
    public GameObject ShowHint(GameObject hint, UIHintBase hintOption, RectTransform parentElement, bool closePrevious = true, Rect? rectOverride = null)
    {
        Rect parentRect = RectTransformToScreen(parentElement, rectOverride);

        return ShowHint(hint, hintOption, parentRect, closePrevious);
    }

    /// <summary>
    /// The hint is reparented to this canvas without keeping its world position, and its scale is
    /// reset. The layout is rebuilt straight away so that the rect size read below matches the new
    /// content and not the size from the pooled object's last use.
    /// </summary>
    public GameObject ShowHint(GameObject hint, UIHintBase hintOption, Rect parentRect, bool closePrevious)
    {
        if (closePrevious && activeHint != null)
        {
            HideHint();
        }

        activeHint = hint;

        hint.SetActive(true);
        hint.transform.SetParent(canvas.transform, false);
        hint.transform.localScale = Vector3.one;

        LayoutRebuilder.ForceRebuildLayoutImmediate(hint.transform as RectTransform);

        Vector3 spacing = hintOption.spacing;

        RectTransform tooltipRect = hint.transform as RectTransform;
        Rect canvasRect = (canvas.transform as RectTransform).rect;

        parentRect = ScreenToCanvas(parentRect, canvas);
        // Shifts the parent rect so the canvas's lower-left corner becomes the origin, which puts
        // both axes in the 0..width and 0..height range that PreferredPosInsideWindow checks
        // against.
        parentRect.position -= canvasRect.min;

        var normalRect = tooltipRect.rect;
        var tooltipRectOverride = normalRect;

        // When a size override names a child, that child's rect is used for placement, in place of
        // the tooltip's full rect.
        var tooltipSizeOverride = hint.GetComponent<TooltipSizeOverride>();

        if(tooltipSizeOverride != null && tooltipSizeOverride.actualSize != null)
        {
            tooltipRectOverride = tooltipSizeOverride.actualSize.rect;
        }

        spacing.x = PreferredPosInsideWindow(hintOption.preferredPositionX, parentRect.width, parentRect.xMin, tooltipRectOverride.width, hintOption.spacing.x, canvasRect.width);
        spacing.y = PreferredPosInsideWindow(hintOption.preferredPositionY, parentRect.height, parentRect.yMin, tooltipRectOverride.height, hintOption.spacing.y, canvasRect.height);


        // These are interval-overlap tests in parent-relative coordinates. They are true when the
        // tooltip span [spacing, spacing+size] intersects the parent span [0, parentSize] on that
        // axis.
        bool sharesX = spacing.x < parentRect.width && spacing.x + tooltipRectOverride.width > 0;
        bool sharesY = spacing.y < parentRect.height && spacing.y + tooltipRectOverride.height > 0;

        // Preffered place was not possible, correct
        if (sharesX && sharesY)
        {
            // Overlap on both axes means the tooltip would cover its parent, unless both
            // preferences are Middle. The tooltip then moves fully above the parent when there is
            // more room above its top than below its bottom, and fully below otherwise. Example:
            // canvas height 1000 and a parent spanning y 100–200 give r = 800 > 100, so spacing.y
            // becomes the parent's height.
            if (hintOption.preferredPositionX != 0 || hintOption.preferredPositionY != 0)
            {
                var r = canvasRect.height - parentRect.yMax;
                if (r > parentRect.yMin)
                {
                    spacing.y = parentRect.height;
                }
                else
                {
                    spacing.y = -tooltipRectOverride.height;
                }
            }
        }

        // Subtracting the anchor point measured from the canvas's lower-left converts the target
        // into anchoredPosition terms. Subtracting normalRect.min, which is the rect's lower-left
        // relative to the pivot, lands the tooltip's lower-left corner, not its pivot, on the
        // target.
        var pivotOffset = tooltipRect.anchorMin * canvasRect.size;
        tooltipRect.anchoredPosition = (Vector2)spacing + parentRect.min - pivotOffset - normalRect.min;

        return hint;
    }
}
