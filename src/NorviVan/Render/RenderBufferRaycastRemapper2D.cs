/*
 * Physics2D raycaster for a camera that renders into a texture shown on a UI surface. When active,
 * it moves the pointer position so it is relative to the surface's bottom-left corner, raycasts,
 * and then restores the position.
 */
using System.Collections.Generic;
using UnityEngine.EventSystems;
using UnityEngine;
using UnityEngine.UI;

namespace NorviVan
{
	public class RenderBufferRaycastRemapper2D : Physics2DRaycaster
	{
		public RectTransform targetSurface;
		public Camera targetCamera;
		public Canvas canvas;

		public bool active => targetSurface != null && targetCamera.targetTexture != null;

		public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
		{
			if (!active)
			{
				base.Raycast(eventData, resultAppendList);
				return;
			}

			var saveMousePos = eventData.position;
			try
			{
				Rect rect = targetSurface.rect;
				Vector3 bottomLeft = targetSurface.TransformPoint(rect.min);
				Vector3 topRight = targetSurface.TransformPoint(rect.max);

				var diff = saveMousePos - (Vector2)bottomLeft;

				eventData.position = diff;
				base.Raycast(eventData, resultAppendList);
				
			}
			finally
			{
				// Restoring in finally means later raycasters see the real screen position even if
				// the base raycast throws.
				eventData.position = saveMousePos;
			}
		}
	}
}
