using UnityEngine;
using UnityEngine.EventSystems;

namespace NorviVan.UI
{
    public class CursorScaler : PersistentSingleton<CursorScaler>
    {
        public Texture2D sourceTexture;
        public Vector2Int sizeOverride;
        public Vector2 hotspot;

        const int MAX_SCALE = 16;
        int currentScale = 1;
        Texture2D[] textures = new Texture2D[MAX_SCALE + 1];

        bool hasModified = false;

        public enum PreferredCursorMode
        {
            Auto = 0,
            First = 0,
            NoScaling = 1,
            UnityAuto = 2,
            Software = 3,
            Last = 3,
        }

        Texture2D GenerateTexture(int scale)
        {
            Vector2Int si = new Vector2Int(sourceTexture.width, sourceTexture.height);
            if(sizeOverride.x > 0 && sizeOverride.y > 0)
            {
                si = sizeOverride;
            }
            Vector2Int size = si * scale;
            int pow2size = 1;
            while (pow2size < size.x || pow2size < size.y)
                pow2size *= 2;
            Texture2D newTex = new Texture2D(pow2size, pow2size, TextureFormat.RGBA32, false);

            for (int y = 0; y < pow2size; y++)
            {
                for (int x = 0; x < pow2size; x++)
                {
                    newTex.SetPixel(x, y, Color.clear);
                }
            }

            for (int y = 0; y < si.y; y++)
            {
                for (int scY = 0; scY < scale; scY++)
                {
                    for (int x = 0; x < si.x; x++)
                    {
                        Color srcColor = sourceTexture.GetPixel(x, sourceTexture.height - 1 - y);
                        for (int scX = 0; scX < scale; scX++)
                        {
                            newTex.SetPixel(x * scale + scX, pow2size - 1 - (y * scale + scY), srcColor);
                        }
                    }
                }
            }
			newTex.wrapMode = TextureWrapMode.Clamp;
            newTex.Apply();

            return newTex;
        }

        PreferredCursorMode lastCursorMode = PreferredCursorMode.NoScaling;

        public void SetScale(int scale, bool force = false, PreferredCursorMode preferredMode = PreferredCursorMode.Auto)
        {
            if (scale == currentScale && preferredMode == lastCursorMode && !force)
                return;

            lastCursorMode = preferredMode;

            if (scale < 1)
                scale = 1;
            if (scale > MAX_SCALE)
                scale = MAX_SCALE;

            if (preferredMode == PreferredCursorMode.NoScaling)
            {
                if (hasModified)
                    Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
                return;
            }

            currentScale = scale;

            if (textures[scale] == null)
                textures[scale] = GenerateTexture(scale);

            Texture2D tex = textures[scale];

            CursorMode cursorMode = CursorMode.ForceSoftware;

            int maxHwResolution = 128; // Strictly speaking, hw cursors are limited by system settings
#if UNITY_EDITOR || UNITY_STANDALONE
            maxHwResolution = 32;
#endif
            if (preferredMode == PreferredCursorMode.Auto)
            {
                cursorMode = tex.height <= maxHwResolution ? CursorMode.Auto : CursorMode.ForceSoftware;
            }
            else if (preferredMode == PreferredCursorMode.UnityAuto)
            {
                cursorMode = CursorMode.Auto;
            }
            else
            {
                cursorMode = CursorMode.ForceSoftware;
            }

            hasModified = true;
            Cursor.SetCursor(tex, hotspot * scale, cursorMode);
        }
    }
}
