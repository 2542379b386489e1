/*
 * Points a close-up combat camera at an ability's user and targets while the effect runs.
 * SetAbilityCall finds the combat runner's CombatVCams and clears its shared Cinemachine target
 * group. It then puts the user in slot 0, followed by each target and that target's placeholder
 * transform. OnEnable turns the close-up camera on only when camera movement is enabled in
 * settings, and starts a timeout. Stop turns the camera off and deactivates the object, and
 * OnDisable invokes OnFinish and returns the object to its pool.
 */
using Cinemachine;
using NorviVan.UI;
using System.Collections;
using UnityEngine;


namespace NorviVan
{
    public class AbilityZoomIn : EffectAnimationBase
    {
        public float timeout = 30;

        private CombatVCams cameras;

        public override void Stop()
        {
            if(cameras != null)   
                cameras.closeupCamera.gameObject.SetActive(false);
            gameObject.SetActive(false);
        }

        /// <summary>
        /// Writes the transform into slot pos while the group's existing slots last, and otherwise
        /// appends a member with slot 1's weight and radius. pos always advances, so a null
        /// transform still uses up a slot.
        /// </summary>
        private void AddViewTarget(CinemachineTargetGroup targetGroup, Transform transform, ref int pos)
        {
            if (pos < targetGroup.m_Targets.Length)
            {
                targetGroup.m_Targets[pos].target = transform;
            } else
            {
                var secondOption = targetGroup.m_Targets[1];
                targetGroup.AddMember(transform, secondOption.weight, secondOption.radius);
            }
            ++pos;
        }

        public override void SetAbilityCall(AbilityInvocation call)
        {
            base.SetAbilityCall(call);

            var runner = UnityEngine.Object.FindObjectOfType<UiCombatRunner>();
            cameras = runner.GetComponent<CombatVCams>();

            CinemachineTargetGroup targetGroup = cameras.targetGroup;

            // clear
            for (int i = 0; i < targetGroup.m_Targets.Length; ++i)
            {
                targetGroup.m_Targets[i].target = null;
            }


            targetGroup.m_Targets[0].target = call.user?.ui?.transform;

            int j = 1;
            foreach (var target in call.targets)
            {
                var trans = target?.ui?.transform;
                AddViewTarget(targetGroup, trans, ref j);


                if (target != null) {
                    var placeholderTrans = CombatUIInteractions.instance.runner.io.PlaceholderTransform(target.side, target.position);
                    AddViewTarget(targetGroup, placeholderTrans, ref j);
                }
            }

        }

        void Refresh()
        {
        }

        IEnumerator TimeoutDisable()
        {
            yield return new WaitForSeconds(timeout);
            Stop();
            OnFinish.Invoke();
        }

        void OnEnable()
        {
            var runner = UnityEngine.Object.FindObjectOfType<UiCombatRunner>();
            if(Profile.GetSettings().cameraMovement)
            {
                cameras = runner.GetComponent<CombatVCams>();
                cameras.closeupCamera.gameObject.SetActive(true);
            }
            StartCoroutine(TimeoutDisable());
        }

        void OnDisable()
        {
            OnFinish.Invoke();
            IxnenexPoolManager.Return(gameObject);
        }
    }
}
