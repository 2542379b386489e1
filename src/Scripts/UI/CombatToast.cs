/*
 * Shows a message in a toast whose visibility is driven by named Animator states on layer 0.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace NorviVan.UI
{
	public class CombatToast : MonoBehaviour
	{
		public AnimationClip appearClip;
		public AnimationClip disappearClip;

		public TMPro.TMP_Text text;

		private Animator animator;

		void Awake()
		{
			animator = GetComponent<Animator>();
		}

		public void ShowText(string message)
		{
			text.text = message;

			var state = animator.GetCurrentAnimatorStateInfo(0);

			// While the appear animation is running, only the text changes. During the show state,
			// show restarts from its start so the new message stays up for the full time; in any
			// other state, appear plays from its start.
			if (!state.IsName("CombatToastAppear"))
			{
				if (state.IsName("CombatToastShow"))
				{
					animator.Play("CombatToastShow", 0, 0f);
				}
				else
				{
					animator.Play("CombatToastAppear", 0, 0f);
				}
			}
		}
	}
}
