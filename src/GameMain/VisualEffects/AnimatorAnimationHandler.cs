/*
 * Plays named Animator states and invokes OnFinish once per play. EndCurrent clears
 * currentAnimation before invoking OnFinish, so a second call for the same play does nothing. A
 * play ends at whichever comes first: the countdown in Update reaching zero, OnAnimationFinish
 * having counted down repeat, or OnAnimationPhaseDone while earlyExit is set.
 */
using UnityEngine;

namespace NorviVan
{
    [RequireComponent(typeof(Animator))]
    public class AnimatorAnimationHandler : EffectAnimationBase
    {
        public float ANIMATION_TIMEOUT = 10;

        bool earlyExit = true;

        Animator _animator;
        public Animator animator {
            get{
                if(_animator==null)
                {
                    _animator = gameObject.GetComponent<Animator>();
                }
                return _animator;
            }
        }

        string currentAnimation;
        float timeout;

        int repeat = 1;

        public override void Stop()
        {
            
        }

        void Awake()
        {
            
        }


        void EndCurrent() {
            if (currentAnimation == null)
                return;

            currentAnimation = null;
            OnFinish.Invoke();
        }

        void Update()
        {
            if (currentAnimation != null)
            {
                timeout -= Time.deltaTime;
                if (timeout <= 0)
                {
                    EndCurrent();
                }
            }
        }

        public void OnAnimationFinish(AnimatorStateInfo stateInfo)
        {
            if (string.IsNullOrEmpty(currentAnimation))
                return;

            repeat--;

            if (stateInfo.IsName(currentAnimation) && repeat <= 0)
            {
                EndCurrent();
            }
        }


        public void OnAnimationPhaseDone(string anim)
        {
            if (!earlyExit)
                return;

            if(currentAnimation != null)
            {
                EndCurrent();
            }
        }

        public void PlayAnimation(string name, bool restart = false)
        {
            repeat = 1;
            // When the state being restarted is the one already playing, repeat becomes 2. One
            // finish notification then only brings it to 1, and a second one is needed to end the
            // play.
            if (animator.GetCurrentAnimatorStateInfo(0).IsName(name) && restart) {
                repeat = 2;
            }
            // Ends the previous play first, so its OnFinish fires before the new name replaces it.
            if (!string.IsNullOrEmpty(currentAnimation))
            {
                EndCurrent();
            }

            currentAnimation = name;
            timeout = ANIMATION_TIMEOUT;

            if (restart)
            {
                animator.Play(name, -1, 0);
            } else
            {
                animator.Play(name);
            }
          
        }

    }
}
