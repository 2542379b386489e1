using System.Runtime.CompilerServices;
using UnityEngine.UI;
using UnityEngine;
using Cinemachine;
using NorviVan.UI;

#if UNITY_EDITOR
using UnityEditor;
#endif

namespace NorviVan
{
	[RequireComponent(typeof(Camera))]
	public class RenderTextureScaler : MonoBehaviour
	{
		public Vector2Int referenceSize;
		public Vector2Int drawingSize;
		public SizeLogic mode = SizeLogic.ExtendWidth;

		public Camera targetCamera;
		public CinemachineVirtualCamera cinemachineCam;
		public RawImage drawSurface;
		public Vector2Int sidePanelBottomLeft;
		public Vector2Int sidePanelTopRight;
		public CanvasScaler syncCanvas;

		public int currentScaleFactor = 1;

		public enum SizeLogic
		{
			ExtendWidth,
			ExtendHeight,
			ExtendBoth,
			ExtendNarrowest
		}

		public bool updateCursor = false;

		int ceilMultiple(int amount, int m)
		{
			amount += m - 1;
			amount /= m;
			amount *= m;
			return amount;
		}

		void Update()
		{
			var texture = targetCamera != null ? targetCamera.targetTexture : null;

			if (drawSurface != null)
			{
				drawSurface.gameObject.SetActive(texture != null);
			}

			var screen = new RectInt(0, 0, Screen.width, Screen.height);
			int pixelScale = 1;

			Vector2Int totalSize = referenceSize;
			totalSize += sidePanelBottomLeft;
			totalSize += sidePanelTopRight;

			var horzSize = screen.width / totalSize.x;
			var vertSize = screen.height / totalSize.y;

			if (mode == SizeLogic.ExtendWidth || (mode == SizeLogic.ExtendNarrowest && screen.width < screen.height))
			{
				pixelScale = horzSize;
			}
			if (mode == SizeLogic.ExtendHeight || (mode == SizeLogic.ExtendNarrowest && screen.height <= screen.width))
			{
				pixelScale = vertSize;
			}
			if (mode == SizeLogic.ExtendBoth)
			{
				pixelScale = Mathf.Min(horzSize, vertSize);
			}

			pixelScale = Mathf.Clamp(pixelScale, 1, 100);

			//If limited drawing size > currentSize at the greater resolutin, adjust to the lower    
			if (drawingSize.x > 0 && drawingSize.y > 0 && pixelScale > 1)
			{
				var options = pixelScale - 1;

				if (screen.width / options <= drawingSize.x && screen.height / options <= drawingSize.y)
				{
					pixelScale = options;
				}
			}
			
			currentScaleFactor = pixelScale;

			var totalSizePixels = screen.size - currentScaleFactor * (sidePanelBottomLeft + sidePanelTopRight);

			//Ceil size to multiple of 2x scale. This is necessary for cursor control and for pixel perfect pixel sizing
			totalSizePixels.x = ceilMultiple(totalSizePixels.x, 2 * currentScaleFactor);
			totalSizePixels.y = ceilMultiple(totalSizePixels.y, 2 * currentScaleFactor);

			if (cinemachineCam != null)
			{
				var lens = cinemachineCam.m_Lens;
				lens.OrthographicSize = totalSizePixels.y / (2 * currentScaleFactor);
				cinemachineCam.m_Lens = lens;
			}

			if (texture != null)
			{
				//Resize if necessary
				if (texture.width != totalSizePixels.x || texture.height != totalSizePixels.y)
				{
					if (texture.IsCreated())
						texture.Release();

					texture.width = totalSizePixels.x;
					texture.height = totalSizePixels.y;

					targetCamera.ResetAspect();
				}
			}

			if (drawSurface != null && texture != null)
			{
				drawSurface.rectTransform.sizeDelta = new Vector2(texture.width, texture.height);

				var anchor = currentScaleFactor * (sidePanelBottomLeft + sidePanelTopRight);

				var centerShift = (totalSizePixels - (screen.size - anchor)) / 2;

				var mod1 = sidePanelBottomLeft * currentScaleFactor;
			
				drawSurface.rectTransform.anchoredPosition = -new Vector3(centerShift.x, centerShift.y, 0) + new Vector3(mod1.x, mod1.y, 0);
			}

			var canvasScaler = pixelScale;

			if (syncCanvas != null)
			{
				syncCanvas.scaleFactor = canvasScaler;
			}

			if (updateCursor)
			{
				var scaler = CursorScaler.instance;
				var settings = Profile.GetSettings();
				if (scaler != null && settings != null)
				{
					scaler.SetScale(pixelScale, preferredMode: settings.cursorStyle);	
				}
			}
		}
	}
}
