/*
 * Pans a Cinemachine map camera by pointer drag or key input, and sizes a 2D confiner polygon so
 * the visible area, including a side panel, fits around the background image. Update recomputes
 * the required bounds every frame and rewrites the polygon only when they change. That computation
 * also sets cameraScale and viewCenter, which dragging and ShowObject reuse. Manual panning
 * disables the framing transposer so the virtual camera's position can be set directly, and
 * ShowObject re-enables it to follow a target.
 */
using System;
using System.Linq;
using Cinemachine;
using DG.Tweening;
using NorviVan.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using Rewired;

namespace NorviVan {
	public class MapCameraFraming : MonoBehaviour {
		public Image background;
		public CinemachineVirtualCamera vcam;
		public Transform cameraTarget;

		private float cameraScale = 1;
		private float viewCenter = 0.5f;
		private Rect lastSize;

		private Vector2 dragStartPos;
		private Vector3 dragStartCamPos;
		private bool viewMoved = false;

		public float keyMovementSpeed = 3f;

		public GameObject player;

		private void DisableFocusOnPlayer()
		{
			var framing = vcam.GetCinemachineComponent(CinemachineCore.Stage.Body);
			if (framing is CinemachineFramingTransposer)
			{
				framing.enabled = false;
			}
			// Starts the virtual camera where the real camera is, so turning off follow causes no
			// jump.
			vcam.transform.position = Camera.main.transform.position;
			viewMoved = true;
		}

		public void StartDrag(Vector2 p0)
		{
			dragStartCamPos = Camera.main.transform.position;
			dragStartPos = p0;
			DisableFocusOnPlayer();
		}

		public void DragTo(Vector2 pos)
		{
			// The drag delta in pixels is divided by cameraScale (pixels per unit, at least 1) to
			// get world units. For example, a 200 px drag at scale 50 moves the camera 4 units the
			// opposite way.
			vcam.transform.position = dragStartCamPos - (Vector3)(pos - dragStartPos)/cameraScale;
		}

		public void StopDrag()
		{
			
		}

		public void MoveBy(Vector2 v)
		{
			// Input below magnitude 0.1 is ignored, so it neither pans nor breaks focus on the
			// player.
			if (v.sqrMagnitude < 0.01f) return;
			if (!viewMoved) 
				DisableFocusOnPlayer();
			vcam.transform.position = Camera.main.transform.position + (Vector3)(v * keyMovementSpeed);
		}

		public void ShowPlayer()
		{
			ShowObject(player);
		}

		public void ShowObject(GameObject newTarget)
		{
			var tComponent = vcam.GetCinemachineComponent(CinemachineCore.Stage.Body);
			var framing = tComponent as CinemachineFramingTransposer;

			if (framing != null)
			{
				vcam.Follow = newTarget.transform;
				framing.m_TrackedObjectOffset = Vector3.zero;
				framing.m_ScreenX = viewCenter;
				framing.m_ScreenY = 0.5f;
				tComponent.enabled = true;
			}

			viewMoved = false;
		}

		Rect RequiredBounds()
		{
			Rect retVal = new Rect();
			Camera cam = Camera.main;
			float v = cam.orthographicSize;
			Vector2 size = cam.pixelRect.size;
			// Pixels per world unit: an orthographic size of 5 on a 1080 px tall view gives 108.
			float pxToUnits = size.y / (2 * v);
			cameraScale = Math.Max(1, pxToUnits);
			float unitsToPx = 1 / pxToUnits;
			Vector2 requiredSize = size * unitsToPx;
			requiredSize.x = Mathf.Ceil(requiredSize.x + 2);
			requiredSize.y = Mathf.Ceil(requiredSize.y + 2); //size in units
			Rect backgroundSize = background.rectTransform.rect;
			float panelWidth = SceneSingleton<MapUI>.instance.SidePanelWidth() * unitsToPx; //adjust for side panel
			backgroundSize.width += panelWidth - 2;

			CinemachineFramingTransposer framing =
				(CinemachineFramingTransposer) vcam.GetCinemachineComponent(CinemachineCore.Stage.Body);

			// Moves the tracked target's screen X off centre by half the panel's share of the view
			// width. For example, a 4 unit panel over a 20 unit view gives 0.4.
			float widthOffset = panelWidth / requiredSize.x / 2;
			viewCenter = 0.5f - widthOffset;
			framing.m_ScreenX = viewCenter;

			// A background narrower than the view widens the bounds to the view width, centred by
			// a negative xMin of half the surplus.
			if (backgroundSize.width < requiredSize.x)
			{
				retVal.xMin = -Mathf.Floor((requiredSize.x - backgroundSize.width) / 2);
				retVal.width = requiredSize.x;
			}
			else
			{
				retVal.width = backgroundSize.width;
			}

			if (backgroundSize.height < requiredSize.y)
			{
				retVal.yMin = -Mathf.Floor((requiredSize.y - backgroundSize.height) / 2);
				retVal.height = requiredSize.y;
			}
			else
			{
				retVal.height = backgroundSize.height;
			}

			return retVal;
		}

		void SetBoundSize(Rect newSize)
		{
			//redefine polygon
			lastSize = newSize;
			var bounds = vcam.GetComponent<CinemachineConfiner2D>();
			var poly = (PolygonCollider2D)bounds.m_BoundingShape2D;
			var points = poly.points;

			if(points.Length != 4) points = new Vector2[4];

			Vector2 pivot = newSize.min;
			{
				points[0] = newSize.min;
				points[1] = pivot + new Vector2(newSize.width, 0);
				points[2] = pivot + newSize.size;
				points[3] = pivot + new Vector2(0, newSize.height);
			}

			poly.points = points;
			poly.offset = Vector2.zero;
			bounds.InvalidateCache();
		}


		public void RefreshCameraBounds()
		{
			Rect required = RequiredBounds();

			// Rewriting only on change avoids invalidating the confiner cache every frame.
			if (this.lastSize != required)
			{
				SetBoundSize(required);
			}
		}

		private void Update()
		{
			RefreshCameraBounds();
		}
	}
}
