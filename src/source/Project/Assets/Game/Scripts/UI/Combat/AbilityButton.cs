/*
 * Drives a combat ability button's visuals: the setters swap the icon, the type-colored marker and
 * the default and pressed background sprites, and HaveTargets toggles an extra shading overlay.
 * Shading is applied lazily. Changing HaveTargets or calling SetColorAccent marks a refresh, and
 * the next Update applies the shading once and clears the mark.
 */
using System;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace NorviVan.UI
{
	public class AbilityButton : MonoBehaviour
	{
		/// <summary>
		/// The refresh mark is set only when the value actually changes, so assigning the same
		/// value every frame costs nothing in Update.
		/// </summary>
		public bool HaveTargets { get { return _haveTargets; } set { if(value != _haveTargets) _needRefresh = true; _haveTargets = value; }  }
		private bool _haveTargets = true;
		private bool _needRefresh = true;

		[Serializable]
		public struct BackgroundVariant
		{
			public Sprite defaultSprite;
			public Sprite pressed;
		}

		public Image typeColorMarker;
		public Image icon;
		public Image mainBackground;
		public Image pressedImage;

		public Image extraShading;
		
		void Awake()
		{
			var animator = GetComponent<Animator>();
			if(animator != null)
				animator.keepAnimatorStateOnDisable = true;
		}

		// Use this for initialization
		void Start()
		{
		}

		// Update is called once per frame
		void Update()
		{
			if(_needRefresh)
			{
				// The mark is cleared before the shading is applied, so one pending change leads
				// to exactly one update. Without an extraShading image the mark is still consumed.
				_needRefresh = false;
				if(extraShading)
					extraShading.enabled = !HaveTargets;
			}
		}

		// ReSharper disable once InconsistentNaming
		public void SetColorAccent(Color color)
		{
			typeColorMarker.color = color;
			_needRefresh = true;
		}

		public void SetIcon(Sprite sprite)
		{
			icon.sprite = sprite;
		}

		public void SetVariation(BackgroundVariant variant)
		{
			mainBackground.sprite = variant.defaultSprite;
			pressedImage.sprite = variant.pressed;
		}
	}
}
