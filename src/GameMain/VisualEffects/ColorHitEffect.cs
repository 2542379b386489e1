/*
 * Tweens the target unit's _HitEffectBlend material value with a flash ease, then deactivates at
 * once so the pooled object is returned. The target may be set before or after enabling, so
 * running tracks the order. OnEnable runs at once if a target is already set, and otherwise sets
 * running to 1 so that SetParam runs it. Run sets running to 2 so that later SetParam calls don't
 * repeat it.
 */
using DG.Tweening;


namespace NorviVan
{
    public class ColorHitEffect : EffectAnimationBase
    {
        CombatUnit target;
        public float duration = 0.2f;
        public float delay = 0.2f; 
        public float maxAmount = 1;

        int running = 0;

        public override void Stop()
        {

        }

        void OnEnable()
        {
            if (target != null)
            {
                Run();
            }
            running = 1;
        }

        public override void SetParam(CombatUnit target, long amount)
        {
            this.target = target;
            if (running == 1)
            {
                Run();
            }
        }



        void Run()
        {
            running = 2;

            var unit = target?.ui;

            var targetMat = unit?.animationMaterial;
            if (targetMat == null)
            {
                gameObject.SetActive(false);
                return;
            }
            unit.DOKill(true);
            targetMat.DOFloat(maxAmount, "_HitEffectBlend", duration).SetDelay(delay).SetEase(Ease.InOutFlash, 2f, 0f).SetTarget(unit);
            gameObject.SetActive(false);
        }

        void OnDisable()
        {
            
            running = 0;
            OnFinish.Invoke();
            IxnenexPoolManager.Return(gameObject);
            target = null;
        }
    }
}
