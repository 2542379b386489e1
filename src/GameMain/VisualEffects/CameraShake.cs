/*
 * Pooled effect that, on enable, sends a Cinemachine impulse when camera movement is enabled in
 * settings and deactivates itself after timeout seconds. Disabling invokes OnFinish and returns
 * the object to the pool.
 */
using Cinemachine;
using DG.Tweening;
using System.Collections;
using UnityEngine;


namespace NorviVan
{
    public class CameraShake : EffectAnimationBase
    {        
        public float timeout = 2;

        public override void Stop()
        {
            gameObject.SetActive(false);
        }

        IEnumerator TimeoutDisable()
        {
            yield return new WaitForSeconds(timeout);
            Stop();
        }

        void OnEnable()
        {
            StartCoroutine(TimeoutDisable());
            if (Profile.GetSettings().cameraMovement)
            {
                GetComponent<CinemachineImpulseSource>().GenerateImpulse();
            }
        }

        void OnDisable()
        {
            OnFinish.Invoke();
            IxnenexPoolManager.Return(gameObject);
        }
    }
}
