using UnityEngine;
using UnityEngine.EventSystems;

namespace NorviVan
{
public class CombatBackground : MonoBehaviour
{
    public SpriteRenderer backgroundImage;
    public PolygonCollider2D cameraColider;
    public Transform spot1; // pivot
    public Transform spot2; // drag end drop target
    public Transform center;

    public Vector3 SpotOffsetYOverride;
    public Vector3 SpotOffsetXOverride;

    [SerializeField]
    public BackgroundDecroation[] backgroundDecorations;

    private const float MIN_H = 218;
    private const float MIN_W = 216; // dont ask

    /// <summary>
    /// Builds the camera collider as a rectangle around the sprite pivot, at least MIN_W by MIN_H
    /// in sprite rect units. Example: a 100x80 rect with pivot (50,0) and zero offset gives x from
    /// -108 to 108 and y from -1 to 217.
    /// </summary>
    public void SetSprite(Sprite sprite, Vector2 offset = default(Vector2))
    {
        backgroundImage.sprite = sprite;

        Rect rect = sprite.rect;
        Vector2 pivot = sprite.pivot;

        // Half the width, rounded down. The extra 0.1 guards against float error, so widths 100
        // and 101 both give 50.
        Vector2 sizeOffset = new Vector2(Mathf.Floor(rect.width / 2f + 0.1f), 0);
        Vector2 zeroPivoted = -pivot;

        // make it taller by fraction? (for tiling np)
        zeroPivoted.y -= 1;

        // make it taller by a lot for banner background
        zeroPivoted.y -= Mathf.Max(0, offset.y - 1);

        Vector2 plusPivoted = rect.size - pivot;
        if (plusPivoted.y - zeroPivoted.y < MIN_H)
        {
            plusPivoted.y = zeroPivoted.y + MIN_H;
        }
        if (plusPivoted.x - zeroPivoted.x < MIN_W)
        {
            // side +-1 so I guess a single value per (width-mod-2) would be fine
            float addW = Mathf.Ceil((MIN_W - (plusPivoted.x - zeroPivoted.x)) / 2f);
            zeroPivoted.x -= addW;
            plusPivoted.x += addW;
        }
        // The corners are listed in order around the rectangle, starting from the bottom-left, so
        // the polygon does not cross itself.
        cameraColider.points = new[] { zeroPivoted, new Vector2(zeroPivoted.x, plusPivoted.y), plusPivoted, new Vector2(plusPivoted.x, zeroPivoted.y) };

        // complicated adjust to start at sprite origin (which is not 0.5 all around)
        backgroundImage.transform.localPosition = sizeOffset - pivot + offset;
    }

    /// <summary>
    /// Each decoration is rolled once per instance on Awake. The roll always sets the active state
    /// explicitly, overriding whatever the scene saved.
    /// </summary>
    private void Awake()
    {
        if (backgroundDecorations != null)
        {
            IRandomGenerator r = new UnityRandomGenerator();
            foreach (BackgroundDecroation decro in backgroundDecorations)
            {
                if (r.ChancePercent(decro.spawnPercentage))
                {
                    decro.decoration.SetActive(true);
                }
                else
                {
                    decro.decoration.SetActive(false);
                }
            }
        }
    }

    [System.Serializable]
    public class BackgroundDecroation
    {
        public int spawnPercentage; // 0 to 100
        public GameObject decoration;
    }
}
}
