/*
 * A marker on the combat timeline that eases horizontally toward PreferredPos, lifts when
 * highlighted, and reports hover through its OnPointerEnter and OnPointerExit UnityEvents. While
 * enabled it listens for extra-navigation start events and offers its on-screen rect as a
 * navigation target. Select and Deselect from that system fire the same events as mouse hover, so
 * listeners handle both input paths alike.
 */
using System;
using DG.Tweening;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace NorviVan.UI
{
	public class TimelineMarker : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, ExtraNavigationSystem.IExtraSelectables
	{
		/// <summary>
		/// Updates the preferred position of the markers
		/// horizontal speed defined by the distance to travel
		/// but also has a min speed.
		/// The speed falls off to 0 as they approach the
		/// preferred position.
		/// </summary>

		public float minSpeed = 8f;

		/// <summary>
		/// Speed per second is distance divided by moveT, but never below minSpeed. From 100 units
		/// away with moveT 2 it moves at 50 units/s; at 10 units away it is raised from 5 to 8.
		/// MoveTowards keeps it from overshooting.
		/// </summary>
		public float moveT = 2f;


		/// <summary>
		/// Bottom markers move down by this much when highlighted; all other sides move up.
		/// </summary>
		public float highlightDistance = 2f;

		[Flags]
		public enum Side
		{
			None = 0,
			Top = 1,
			Bottom = 2,
			Other = 4
		}

		public Image contentImage;
		public Image background;
		public AnimatedTextIncrease tickText;
		public RectTransform animateRoot;

		public Sprite Image
		{
			get { return contentImage.sprite; }
			set { contentImage.sprite = value; }
		}

		public Image intentIconBackground;
		public Image abilityIcon;
		public Image intentIcon;
		public Image unphasedIcon;

		public object data;
		public long index;
		/// <summary>
		/// Target x in the parent's local space, read every Update.
		/// </summary>
		public float PreferredPos;
		public Side side;
		public int tick;
		public int priority;
		public int stableIndex;

		/// <summary>
		/// These fields share the interface methods' names, so those interfaces are implemented
		/// explicitly below.
		/// </summary>
		public UnityEngine.Events.UnityEvent<TimelineMarker> OnPointerEnter = new UnityEngine.Events.UnityEvent<TimelineMarker>();
		public UnityEngine.Events.UnityEvent<TimelineMarker> OnPointerExit = new UnityEngine.Events.UnityEvent<TimelineMarker>();

		private bool highlightCurrent = false;

		public CombatUnit unit;

		internal TimelineUI.Marker markerInfo;

		public bool Highlight
		{
			get { return highlightCurrent; }
			set
			{
				if (value != highlightCurrent)
				{
					// Without an animateRoot no tween runs, but the highlight state is still
					// recorded.
					if (animateRoot)
					{
						if (value)
							animateRoot.transform.DOLocalMoveY(side == Side.Bottom ? -highlightDistance : highlightDistance, 0.2f);
						else
						{
							animateRoot.transform.DOLocalMoveY(0, 0.2f);
						}
					}

					highlightCurrent = value;
				}
			}
		}

		public bool enableExtraNavigation = true;
		public ExtraNavigationSystem.CommonOptions extraNavigation;

		void IPointerEnterHandler.OnPointerEnter(PointerEventData eventData)
		{
			if (!eventData.IsPointerMoving())
				return;

			if (!Cursor.visible)
				return;

			OnPointerEnter.Invoke(this);
		}

		void IPointerExitHandler.OnPointerExit(PointerEventData eventData)
		{
			OnPointerExit.Invoke(this);
		}

		void Update()
		{
			Vector3 pos = transform.localPosition;
			// Only moves while more than a tiny tolerance away from the target.
			if (Mathf.Abs(pos.x - PreferredPos) > 5e-9f)
			{
				float speed = (float)Math.Abs((pos.x - PreferredPos) / moveT);
				speed = (float)Math.Max(speed, minSpeed);
				speed *= Time.deltaTime;
				transform.localPosition = pos.ChangeX(Mathf.MoveTowards(pos.x, PreferredPos, Mathf.Abs(speed)));
			}
		}

		void OnEnable()
		{
			// Registered while enabled and removed in OnDisable. Removal is skipped when
			// EventsDontCreate returns null.
			ObserverEngineScene.Events.AddListener<ExtraNavigationSystem.ExtraNavigationStartEvent>(OnExtraNavigationStart);
		}

		private void OnExtraNavigationStart(object o, ExtraNavigationSystem.ExtraNavigationStartEvent ev)
		{
			if (!enableExtraNavigation)
				return;
			if (!extraNavigation.ShouldUse(ev))
				return;

			var item = new ExtraNavigationSystem.NavReceiverItem();

			var tt = transform as RectTransform;

			item.obj = tt;
			item.group = extraNavigation.group;
			item.selectable = this;

			// Uses the background's rect, else the content image's; with neither, the marker is
			// not offered for navigation.
			RectTransform root = background ? background.transform as RectTransform : null;

			if (root == null && contentImage != null)
			{
				root = contentImage.transform as RectTransform;
			}

			if (root == null)
				return;

			item.rect = TooltipEngine.RectTransformToScreen(root);
			ev.interactables.Add(item);
		}

		void OnDisable()
		{
			ObserverEngineScene.EventsDontCreate?.RemoveListener<ExtraNavigationSystem.ExtraNavigationStartEvent>(OnExtraNavigationStart);
		}

		/// <summary>
		/// Navigation focus is reported exactly like a pointer entering.
		/// </summary>
		public void Select(ExtraNavigationSystem.NavReceiverItem target, ExtraNavigationSystem navSystem)
		{
			OnPointerEnter.Invoke(this);
		}

		public void Deselect()
		{
			OnPointerExit.Invoke(this);
		}
	}
}
