/*
 * Plays a sprite list on this object's SpriteRenderer or, failing that, its UI Image, showing each
 * frame for animTime seconds. OnEnable picks the starting frame and phase. Update adds up elapsed
 * time and moves at most one frame per call, then loops or calls FinalizeAnimation at the end.
 * FinalizeAnimation can disable the object or component, fire onAnimationDone and hand the object
 * back to IxnenexPoolManager. An index equal to animationParts.Length means stopped, and Update
 * then does nothing.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

public class BasicAnimation : MonoBehaviour
{
    public bool loop = true;
    public bool autoPlay = true;
    public bool returnOnFinish = true;
    public float animTime;
    int index;
    float time;
    public bool scaledTime;
    public bool shuffle;
    public bool disableGameObjectOnFinish;
    public bool disableComponentOnFinish;
    SpriteRenderer spriteRenderer;
    Image uirenderer;
    public Sprite[] animationParts;
    public UnityEvent onAnimationDone;

    private void OnEnable()
    {
        if (spriteRenderer == null)
            spriteRenderer = GetComponent<SpriteRenderer>();
        // The Image is only looked up when there is no SpriteRenderer, and SetSprite prefers the
        // SpriteRenderer.
        if (spriteRenderer == null)
            uirenderer = GetComponent<Image>();

        if (shuffle)
        {
            // Each enable gets a random frame and a random phase within that frame.
            index = Random.Range(0, animationParts.Length);
            time = Random.Range(0, animTime);
        }
        else
        {
            // With autoPlay off, index is placed past the end, so nothing plays until Restart or
            // SetIndex.
            index = autoPlay ? 0 : animationParts.Length;
            time = 0;
        }

        // Guard needed because index may equal Length here.
        if (index < animationParts.Length)
            SetSprite(animationParts[index]);
    }

    public void Synchronize(BasicAnimation other)
    {
        if (other != null && other.index < animationParts.Length)
        {
            index = other.index;
            time = other.time;
        }
    }

    public void SetIndex(int _index)
    {
        this.index = _index;
        SetSprite(animationParts[index]);
    }

    public int GetIndex()
    {
        return index;
    }

    public void SetSprite(Sprite currentSprite)
    {
        if (spriteRenderer != null)
            spriteRenderer.sprite = currentSprite;
        else if (uirenderer != null)
            uirenderer.sprite = currentSprite;
    }

    // Update is called once per frame
    void Update()
    {
        if (
            (animationParts == null) || (animationParts.Length == 0)
            || (index >= animationParts.Length)
        )
        {
            return;
        }
        time += scaledTime ? Time.deltaTime : Time.unscaledDeltaTime;

        if (time > animTime)
        {
            // The overshoot is carried into the next frame rather than dropped. For example, with
            // animTime 0.1 and time 0.13, frame advances and 0.03 remains.
            time -= animTime;
            // Only one frame advances per Update, so a large backlog is discarded. It is reset
            // when it exceeds 100 frames' worth, or 2 frames' worth during the first two rendered
            // frames.
            if (
                (time > (animTime * 100.0f))
                || ((Time.frameCount < 2) && (time > (animTime * 2.0f)))
            )
            {
                time = 0;
            }

            index++;

            if (index >= animationParts.Length)
            {
                if (loop)
                {
                    index = 0;
                    SetSprite(animationParts[index]);
                }
                else
                {
                    // Index stays at Length, so later Updates return early.
                    FinalizeAnimation();
                }
            }
            else
                SetSprite(animationParts[index]);
        }
    }

    /// <summary>
    /// Order matters: deactivation and the event happen before the pool return, which deactivates
    /// again and enqueues.
    /// </summary>
    public void FinalizeAnimation()
    {
        if (disableGameObjectOnFinish)
            gameObject.SetActive(false);

        if (disableComponentOnFinish)
            this.enabled = false;

        if (onAnimationDone != null)
            onAnimationDone.Invoke();

        if (returnOnFinish)
        {
            IxnenexPoolManager.Return(gameObject);
        }
    }

    [ContextMenu("Play")]
    public void Restart()
    {
        gameObject.SetActive(true);
        // Reactivating runs OnEnable, which may set a shuffled or stopped index. These assignments
        // then force frame 0.
        index = 0;
        time = 0f;
        SetSprite(animationParts[index]);
    }

    public void Stop(bool finalize)
    {
        // Marks the animation stopped while still showing the first sprite.
        index = animationParts.Length;
        SetSprite(animationParts[0]);
        if (finalize)
            FinalizeAnimation();
    }

    /// <summary>
    /// Total duration of one pass, for example 0.1 s × 8 frames = 0.8 s.
    /// </summary>
    public float GetLength()
    {
        return animTime * animationParts.Length;
    }
}
