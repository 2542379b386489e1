/*
 * Copies a scale factor onto this object's CanvasScaler every frame. A RenderTextureScaler's
 * current factor is used first, then a reference CanvasScaler's factor; if neither is assigned,
 * the factor is left unchanged.
 */
using UnityEngine;
using UnityEngine.UI;

namespace NorviVan
{
    [RequireComponent(typeof(CanvasScaler))]
    public class CanvasScaleCopy : MonoBehaviour
    {
        CanvasScaler output;
        public CanvasScaler referenceScaler;
        public RenderTextureScaler referenceTextureScaler;

        void Awake()
        {
            output = GetComponent<CanvasScaler>();
        }

        public void Update()
        {
            if (output == null) { return; }

            if (referenceTextureScaler != null)
            {
                output.scaleFactor = referenceTextureScaler.currentScaleFactor;
            }
            else if(referenceScaler != null)
            {
                output.scaleFactor = referenceScaler.scaleFactor;
            }
        }
    }
}
