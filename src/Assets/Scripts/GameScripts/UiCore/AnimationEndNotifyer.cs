/*
 * Forwards each animator state exit to the AnimatorAnimationHandler on the same object, so the
 * handler learns when an animation has finished.
 */
using UnityEngine;

namespace NorviVan
{
public class AnimationEndNotifyer : StateMachineBehaviour
{
    AnimatorAnimationHandler animatorHandler;

    public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        if (animatorHandler == null)
        {
            animatorHandler = animator.GetComponent<AnimatorAnimationHandler>();
        }
        if (animatorHandler == null)
        {
            return;
        }
        animatorHandler.OnAnimationFinish(stateInfo);
    }
}
}
