/*
 * Each frame pushes the session's resource value for key into an animated text box and replays the
 * increase tween whenever SetValue reports true.
 */
using DG.Tweening;
using UnityEngine;

namespace NorviVan.UI
{
    public class ResourceIndicator : MonoBehaviour
    {
        public AnimatedTextIncrease textBox;

        public string key;
        
        public DOTweenAnimation increasAnim;
        
        public void Update()
        {
            if (textBox.SetValue(Profile.GetSession().resources.GetResourceValue(key)))
            {
                increasAnim.DORewindAndPlayNext();
            }
        }
    }
}
