/*
 * Copies another SpriteRenderer's sprite and flip flags onto this object's renderer each
 * LateUpdate, so changes made to the source during Update show in the same frame.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

namespace NorviVan
{
	[RequireComponent(typeof(SpriteRenderer))]
	public class SpriteSync : MonoBehaviour
    {
		public SpriteRenderer other;

		SpriteRenderer currentRenderer;

		void Awake()
		{
			currentRenderer = GetComponent<SpriteRenderer>();
		}

        void LateUpdate()
        {
			currentRenderer.sprite = other.sprite;
			currentRenderer.flipX = other.flipX;
			currentRenderer.flipY = other.flipY;
		}
    }
}
