/*
 * A pooled smoke puff that fades, shrinks and drifts over a randomised lifetime, then returns
 * itself to IxnenexPoolManager. OnEnable rerolls lifetime and scale on every reuse. If a
 * BasicAnimation is present, its frames are stretched to span that lifetime.
 */
using UnityEngine;

public class SmokeParticle : MonoBehaviour
{
    SpriteRenderer spriteRenderer;
    public float fadeSpeed = 1f;
    public float shrinkSpeed = 1f;
    public Vector3 driftDirection = Vector3.up;
    public float driftSpeed = 0.1f;
    public float initialScale = 0.5f;
    public float scaleVariation = 0.2f;
    public float particleLifetime = 0.5f;
    public float lifetimeVariation = 0.25f;
    public bool fadeScalesWithLifeTime = true;
    float currentLifeTime;
    BasicAnimation basicAnim;

    void Awake()
    {
        spriteRenderer = GetComponent<SpriteRenderer>();
        basicAnim = GetComponent<BasicAnimation>();
    }

    void OnEnable()
    {
        spriteRenderer.color = Color.white;
        // For example, 0.5 ± 0.25 gives a lifetime between 0.25 and 0.75 seconds.
        currentLifeTime = (particleLifetime + Random.Range(-lifetimeVariation, lifetimeVariation));

        transform.localScale =
            Vector3.one * (1f + Random.Range(-scaleVariation, scaleVariation));

        if (basicAnim != null)
        {
            // Frame time is lifetime divided by frame count, for example 0.6 s over 4 frames gives
            // 0.15 s each.
            basicAnim.animTime = currentLifeTime / basicAnim.animationParts.Length;
            basicAnim.Restart();
        }

        // Makes the lifetime/fadeSpeed ratio in Update start at 1 and reach 0 at the end.
        if (fadeScalesWithLifeTime)
            fadeSpeed = currentLifeTime;
    }

    // Update is called once per frame
    void Update()
    {
        // Ratio 1 gives white, ratio 0.5 gives 1 - 0.75 = 0.25 of the way to clear, and ratio 0
        // gives fully clear.
        spriteRenderer.color = Color.Lerp(
                Color.white,
                Color.clear,
                1f - Util.EaseOutSquare(currentLifeTime / fadeSpeed));

        // This is an exponential approach, so the scale rarely reaches zero exactly; the lifetime
        // check usually ends the particle.
        transform.localScale = Vector3.Lerp(transform.localScale, Vector3.zero, shrinkSpeed * Time.deltaTime);
        transform.position += driftDirection * (driftSpeed * Time.deltaTime);

        currentLifeTime -= Time.deltaTime;
        if (
            spriteRenderer.color.a <= 0
            || transform.localScale.x <= 0
            || currentLifeTime <= 0
        )
        {
            IxnenexPoolManager.Return(gameObject);
        }
    }
}
