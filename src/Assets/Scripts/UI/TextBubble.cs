/*
 * Speech bubble that pops in and out with a DOTween animation. Playing it forwards shows the
 * bubble and playing it backwards hides it. Hide collapses the bubble to zero scale. FinishHide
 * does the same except while StartShow is restarting the animation.
 */
using DG.Tweening.Core;
using UnityEngine;

namespace NorviVan
{
    public class TextBubble : MonoBehaviour
    {
        [SerializeField] private DG.Tweening.DOTweenAnimation showAnim;
        [SerializeField] private RectTransform rect;
        [SerializeField] private GameObject idleAnimation;
        [SerializeField] private GameObject activePart;
        [SerializeField] private CanvasGroup canvasGroup;

        private bool restarting = false;
        
        private void Awake()
        {
            // Tweens are built up front, including on inactive children, so later play and restart
            // calls have tweens to act on.
            foreach (var anim in GetComponentsInChildren<DG.Tweening.DOTweenAnimation>(true))
            {
                anim.CreateTween(false, false);
            }
        }
        
        private void OnEnable()
        {
        }

        public void StartHide()
        {
            showAnim.DOPlayBackwards();
        }

        public void Hide()
        {
            rect.transform.localScale = Vector3.zero;
        }

        public void FinishHide()
        {
            if (!restarting)
            {
                Hide();
            }
        }

        public void StartShow()
        {
            rect.transform.localScale = Vector3.one;
            // The flag is set around the restart, so a FinishHide call during DORestart does not
            // collapse the bubble just being shown.
            restarting = true;
            showAnim.DORestart();
            restarting = false;
        }

        private void OnDisable()
        {
        }
    }
}
