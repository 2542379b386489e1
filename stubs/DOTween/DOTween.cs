// Stand-in for DOTween: tweens and sequences that advance with the stand-in frame loop, set their values and fire their callbacks.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DG.Tweening
{
	public delegate void TweenCallback();
	public delegate void TweenCallback<in T>(T value);
	public enum Ease { Unset, Linear, InSine, OutSine, InOutSine, InQuad, OutQuad, InOutQuad, InCubic, OutCubic, InOutCubic, InQuart, OutQuart, InOutQuart, InQuint, OutQuint, InOutQuint, InExpo, OutExpo, InOutExpo, InCirc, OutCirc, InOutCirc, InElastic, OutElastic, InOutElastic, InBack, OutBack, InOutBack, InBounce, OutBounce, InOutBounce, Flash, InFlash, OutFlash, InOutFlash }
	public enum RotateMode { Fast, FastBeyond360, WorldAxisAdd, LocalAxisAdd }

	public abstract class Tween
	{
		internal float duration, delay, elapsed;
		internal bool started, isComplete, killed, playing = true, relative, autoKill = true, ignoreTimeScale;
		internal Ease ease = Ease.OutQuad;
		internal Sequence parent;
		public float timeScale = 1;
		public object target;
		public TweenCallback onComplete;

		internal Tween() => DOTween.Add(this);
		internal float Eased(float t) => EaseMath.Evaluate(ease, t);
		internal virtual void Begin() { }
		internal abstract void Render(float time);

		/// <summary>Moves the tween to <paramref name="time"/> seconds after its delay; true once finished.</summary>
		internal bool GoTo(float time)
		{
			if (!started) { started = true; Begin(); }
			Render(Math.Min(time, duration));
			return time >= duration;
		}

		internal void Update(float dt)
		{
			if (killed || isComplete || !playing) return;
			elapsed += dt * timeScale;
			if (elapsed < delay) return;
			if (GoTo(elapsed - delay)) Finish();
		}

		internal void Finish()
		{
			if (isComplete) return;
			isComplete = true;
			onComplete?.Invoke();
			if (autoKill) Kill();
		}
		internal void Kill()
		{
			if (killed) return;
			killed = true;
			DOTween.Remove(this);
		}
	}

	public abstract class Tweener : Tween { internal abstract void SetFromCurrent(); }

	public sealed class TweenerCore<T> : Tweener
	{
		readonly Func<T> getter;
		readonly Action<T> setter;
		readonly Func<T, T, float, T> lerp;
		readonly Func<T, T, T> add;
		internal T startValue, endValue;
		bool fromSet;
		internal TweenerCore(Func<T> getter, Action<T> setter, T end, float duration, Func<T, T, float, T> lerp, Func<T, T, T> add)
		{
			this.getter = getter; this.setter = setter; endValue = end; this.duration = duration; this.lerp = lerp; this.add = add;
		}
		internal override void Begin()
		{
			if (!fromSet) startValue = getter();
			if (relative && add != null) endValue = add(startValue, endValue);
		}
		internal void SetFrom(T from, bool isRelative)
		{
			var current = getter();
			endValue = current;
			startValue = isRelative && add != null ? add(current, from) : from;
			fromSet = true;
			setter(startValue);
		}
		internal override void SetFromCurrent()
		{
			var current = getter();
			startValue = relative && add != null ? add(current, endValue) : endValue;
			endValue = current;
			relative = false;
			fromSet = true;
			setter(startValue);
		}
		internal override void Render(float time) => setter(lerp(startValue, endValue, duration <= 0 ? 1 : Eased(time / duration)));
	}

	public sealed class Sequence : Tween
	{
		readonly List<(float at, Tween tween, TweenCallback callback)> items = new List<(float, Tween, TweenCallback)>();
		float lastTime = -1, lastStart;
		internal void Add(float at, Tween t)
		{
			if (t != null) { DOTween.Remove(t); t.parent = this; }
			items.Add((at, t, null));
			duration = Math.Max(duration, at + (t == null ? 0 : t.delay + t.duration));
		}
		internal void AddCallback(float at, TweenCallback c) { items.Add((at, null, c)); duration = Math.Max(duration, at); }
		internal float Last => lastStart;
		internal void SetLast(float at) => lastStart = at;
		internal override void Render(float time)
		{
			foreach (var (at, tween, callback) in items)
			{
				if (callback != null) { if (time >= at && lastTime < at || time >= at && at == 0 && lastTime < 0) callback(); continue; }
				if (tween == null || time < at + tween.delay && !tween.started) continue;
				if (!tween.isComplete && tween.GoTo(Math.Max(0, time - at - tween.delay))) { tween.isComplete = true; tween.onComplete?.Invoke(); }
			}
			lastTime = time;
		}
	}

	public static class DOTween
	{
		static readonly List<Tween> active = new List<Tween>();
		static bool hooked;
		internal static void Add(Tween t)
		{
			if (!hooked) { hooked = true; FrameLoop.Updated += () => Update(Time.deltaTime, Time.unscaledDeltaTime); }
			active.Add(t);
		}
		internal static void Remove(Tween t) => active.Remove(t);
		static void Update(float dt, float unscaled)
		{
			foreach (var t in active.ToArray())
			{
				try { t.Update(t.ignoreTimeScale ? unscaled : dt); }
				catch (Exception e) { Debug.LogException(e); t.Kill(); }
			}
		}
		public static Sequence Sequence() => new Sequence();
		public static int Kill(object targetOrId, bool complete = false)
		{
			var n = 0;
			foreach (var t in active.ToArray())
				if (Equals(t.target, targetOrId)) { if (complete) t.Complete(); t.Kill(); n++; }
			return n;
		}
		public static int Complete(object targetOrId, bool withCallbacks = false)
		{
			var n = 0;
			foreach (var t in active.ToArray())
				if (Equals(t.target, targetOrId)) { t.Complete(withCallbacks); n++; }
			return n;
		}
		public static TweenerCore<float> To(Func<float> getter, Action<float> setter, float end, float duration) => new TweenerCore<float>(() => getter(), v => setter(v), end, duration, Mathf.LerpUnclamped, (a, b) => a + b);
		public static TweenerCore<Vector3> To(Func<Vector3> getter, Action<Vector3> setter, Vector3 end, float duration) => new TweenerCore<Vector3>(() => getter(), v => setter(v), end, duration, Vector3.LerpUnclamped, (a, b) => a + b);
		public static TweenerCore<Vector2> To(Func<Vector2> getter, Action<Vector2> setter, Vector2 end, float duration) => new TweenerCore<Vector2>(() => getter(), v => setter(v), end, duration, Vector2.LerpUnclamped, (a, b) => a + b);
		public static TweenerCore<Color> To(Func<Color> getter, Action<Color> setter, Color end, float duration) => new TweenerCore<Color>(() => getter(), v => setter(v), end, duration, Color.LerpUnclamped, (a, b) => a + b);
	}

	public static class DOVirtual
	{
		public static Tweener Float(float from, float to, float duration, TweenCallback<float> onUpdate)
		{
			var v = from;
			return DOTween.To(() => v, x => { v = x; onUpdate(x); }, to, duration).SetEase(Ease.Linear);
		}
		public static Tweener Int(int from, int to, float duration, TweenCallback<int> onVirtualUpdate)
		{
			float v = from;
			return DOTween.To(() => v, x => { v = x; onVirtualUpdate((int)Math.Round(x)); }, to, duration).SetEase(Ease.Linear);
		}
	}

	public static class TweenSettingsExtensions
	{
		public static T SetEase<T>(this T t, Ease ease) where T : Tween { t.ease = ease; return t; }
		/// <summary>
		/// The overshoot or amplitude is dropped in this stub; in DOTween it shapes the Back and
		/// Elastic eases.
		/// </summary>
		public static T SetEase<T>(this T t, Ease ease, float overshootOrAmplitude) where T : Tween { t.ease = ease; return t; }
		public static T SetEase<T>(this T t, Ease ease, float amplitude, float period) where T : Tween { t.ease = ease; return t; }
		public static T SetDelay<T>(this T t, float delay) where T : Tween { t.delay = delay; if (t.parent != null) t.parent.duration += delay; return t; }
		public static T SetUpdate<T>(this T t, bool isIndependentUpdate) where T : Tween { t.ignoreTimeScale = isIndependentUpdate; return t; }
		public static T SetAutoKill<T>(this T t, bool autoKill = true) where T : Tween { t.autoKill = autoKill; return t; }
		public static T SetRelative<T>(this T t, bool isRelative = true) where T : Tween { t.relative = isRelative; return t; }
		public static T SetTarget<T>(this T t, object target) where T : Tween { t.target = target; return t; }
		public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween { t.onComplete = action; return t; }
		public static T From<T>(this T t) where T : Tweener { t.SetFromCurrent(); return t; }
		public static T From<T>(this T t, bool isRelative) where T : Tweener { t.relative = isRelative; t.SetFromCurrent(); return t; }
		/// <summary>
		/// This stub ignores setImmediately and always writes the from value at once; in DOTween,
		/// false applies it only when the tween starts.
		/// </summary>
		public static TweenerCore<T> From<T>(this TweenerCore<T> t, T fromValue, bool setImmediately = true, bool isRelative = false) { t.SetFrom(fromValue, isRelative); return t; }
		public static TweenerCore<Color> From(this TweenerCore<Color> t, float fromAlpha, bool setImmediately = true, bool isRelative = false)
		{
			var c = t.endValue; c.a = fromAlpha; t.SetFrom(c, false);
			return t;
		}
		public static Sequence Append(this Sequence s, Tween t) { s.SetLast(s.duration); s.Add(s.duration, t); return s; }
		public static Sequence Join(this Sequence s, Tween t) { s.Add(s.Last, t); return s; }
		public static Sequence Insert(this Sequence s, float atPosition, Tween t) { s.Add(atPosition, t); return s; }
		public static Sequence AppendInterval(this Sequence s, float interval) { s.SetLast(s.duration); s.duration += interval; return s; }
		public static Sequence AppendCallback(this Sequence s, TweenCallback callback) { s.SetLast(s.duration); s.AddCallback(s.duration, callback); return s; }
		public static Sequence InsertCallback(this Sequence s, float atPosition, TweenCallback callback) { s.AddCallback(atPosition, callback); return s; }
	}

	public static class TweenExtensions
	{
		public static void Complete(this Tween t) => Complete(t, false);
		/// <summary>
		/// This stub ignores withCallbacks; in DOTween it makes a completed Sequence fire the
		/// internal callbacks it jumps over.
		/// </summary>
		public static void Complete(this Tween t, bool withCallbacks)
		{
			if (t == null || t.killed || t.isComplete) return;
			t.GoTo(t.duration);
			t.Finish();
		}
		public static void Kill(this Tween t, bool complete = false) { if (t == null) return; if (complete) t.Complete(); t.Kill(); }
		public static T Play<T>(this T t) where T : Tween { t.playing = true; return t; }
		public static T Pause<T>(this T t) where T : Tween { t.playing = false; return t; }
		/// <summary>
		/// This stub ignores includeDelay: elapsed restarts at zero, so the delay always replays,
		/// whereas DOTween skips the delay when includeDelay is false.
		/// </summary>
		public static void Restart(this Tween t, bool includeDelay = true, float changeDelayTo = -1)
		{
			t.elapsed = 0; t.isComplete = false; t.playing = true;
			if (changeDelayTo >= 0) t.delay = changeDelayTo;
			if (t.killed) { t.killed = false; DOTween.Add(t); }
			if (t.started) t.GoTo(0);
		}
		public static void Rewind(this Tween t, bool includeDelay = true) { t.elapsed = 0; t.isComplete = false; t.playing = false; if (t.started) t.GoTo(0); }
		public static YieldInstruction WaitForCompletion(this Tween t) => new WaitUntilDone(t);
		sealed class WaitUntilDone : YieldInstruction, System.Collections.IEnumerator
		{
			readonly Tween tween;
			public WaitUntilDone(Tween t) => tween = t;
			public object Current => null;
			public bool MoveNext() => tween != null && !tween.killed && !tween.isComplete;
			public void Reset() { }
		}
	}

	public static class ShortcutExtensions
	{
		static T Target<T>(T t, object target) where T : Tween { t.target = target; return t; }
		static TweenerCore<float> Float(object target, Func<float> get, Action<float> set, float end, float d) => Target(DOTween.To(get, set, end, d), target);
		static TweenerCore<Vector3> Vec3(object target, Func<Vector3> get, Action<Vector3> set, Vector3 end, float d) => Target(DOTween.To(get, set, end, d), target);
		static TweenerCore<Color> Alpha(object target, Func<Color> get, Action<Color> set, float end, float d) { var c = get(); c.a = end; return Target(DOTween.To(get, set, c, d), target); }

		public static TweenerCore<float> DOFade(this CanvasGroup t, float end, float d) => Float(t, () => t.alpha, v => t.alpha = v, end, d);
		public static TweenerCore<float> DOFade(this AudioSource t, float end, float d) => Float(t, () => t.volume, v => t.volume = v, end, d);
		public static TweenerCore<Color> DOFade(this Graphic t, float end, float d) => Alpha(t, () => t.color, v => t.color = v, end, d);
		public static TweenerCore<Color> DOColor(this Material t, Color end, string property, float d) => Target(DOTween.To(() => t.GetColor(property), v => t.SetColor(property, v), end, d), t);
		public static TweenerCore<float> DOFloat(this Material t, float end, string property, float d) => Float(t, () => t.GetFloat(property), v => t.SetFloat(property, v), end, d);
		public static TweenerCore<float> DOFillAmount(this Image t, float end, float d) => Float(t, () => t.fillAmount, v => t.fillAmount = v, end, d);
		/// <summary>
		/// This stub ignores snapping here and in DOLocalMove, DOLocalMoveY and DOAnchorPos;
		/// DOTween with true rounds each value to whole numbers.
		/// </summary>
		public static TweenerCore<Vector3> DOMove(this Transform t, Vector3 end, float d, bool snapping = false) => Vec3(t, () => t.position, v => t.position = v, end, d);
		public static TweenerCore<Vector3> DOLocalMove(this Transform t, Vector3 end, float d, bool snapping = false) => Vec3(t, () => t.localPosition, v => t.localPosition = v, end, d);
		public static TweenerCore<float> DOLocalMoveY(this Transform t, float end, float d, bool snapping = false) => Float(t, () => t.localPosition.y, v => { var p = t.localPosition; p.y = v; t.localPosition = p; }, end, d);
		public static TweenerCore<Vector3> DOScale(this Transform t, Vector3 end, float d) => Vec3(t, () => t.localScale, v => t.localScale = v, end, d);
		public static TweenerCore<Vector3> DOScale(this Transform t, float end, float d) => t.DOScale(new Vector3(end, end, end), d);
		/// <summary>
		/// In this stub, Fast and FastBeyond360 both lerp the raw Euler angles, and both AxisAdd
		/// modes add in local space; DOTween's Fast takes the shortest path, and WorldAxisAdd adds
		/// around world axes.
		/// </summary>
		public static TweenerCore<Vector3> DORotate(this Transform t, Vector3 end, float d, RotateMode mode = RotateMode.Fast)
		{
			if (mode == RotateMode.LocalAxisAdd || mode == RotateMode.WorldAxisAdd)
			{
				var start = t.localRotation; var added = Vector3.zero;
				return Vec3(t, () => added, v => { added = v; t.localRotation = start * Quaternion.Euler(v); }, end, d);
			}
			return Vec3(t, () => t.eulerAngles, v => t.eulerAngles = v, end, d);
		}
		public static Tweener DOBlendableMoveBy(this Transform t, Vector3 by, float d, bool snapping = false)
		{
			var moved = Vector3.zero;
			return Vec3(t, () => moved, v => { t.position += v - moved; moved = v; }, by, d);
		}
		/// <summary>
		/// This stub ignores elasticity; in DOTween it sets how far the punch swings back past the
		/// start.
		/// </summary>
		public static Tweener DOPunchScale(this Transform t, Vector3 punch, float d, int vibrato = 10, float elasticity = 1)
		{
			var baseScale = t.localScale; float p = 0;
			return Target(DOTween.To(() => p, v => { p = v; t.localScale = baseScale + punch * (Mathf.Sin(v * Mathf.PI * vibrato) * (1 - v)); }, 1, d).SetEase(Ease.Linear), t);
		}
		public static TweenerCore<Vector2> DOAnchorPos(this RectTransform t, Vector2 end, float d, bool snapping = false) => Target(DOTween.To(() => t.anchoredPosition, v => t.anchoredPosition = v, end, d), t);
		public static int DOKill(this Component t, bool complete = false) => DOTween.Kill(t, complete);
		public static int DOKill(this Material t, bool complete = false) => DOTween.Kill(t, complete);
		public static int DOComplete(this Component t, bool withCallbacks = false) => DOTween.Complete(t, withCallbacks);
		public static int DOComplete(this Material t, bool withCallbacks = false) => DOTween.Complete(t, withCallbacks);
	}

	/// <summary>The inspector-set tween component; it animates its own duration (the values it tweened were set in scenes).</summary>
	public class DOTweenAnimation : MonoBehaviour
	{
		public float duration = 1, delay;
		public Ease easeType = Ease.OutQuad;
		public Tween tween;
		public Vector3 endValueV3;
		float progress;
		Tween Make() => tween = DOTween.To(() => progress, v => progress = v, 1, duration).SetDelay(delay).SetEase(easeType).SetAutoKill(false).SetTarget(this);
		public void CreateTween(bool regenerateIfExists = false, bool andPlay = true) { if (tween == null || regenerateIfExists) { tween?.Kill(); Make(); } if (!andPlay) tween.Pause(); }
		public void RecreateTween() => CreateTween(true, false);
		public void RecreateTweenAndPlay() => CreateTween(true, true);
		public void DOPlay() => (tween ?? Make()).Play();
		public void DORestart() => (tween ?? Make()).Restart();
		public void DOPause() => tween?.Pause();
		public void DOComplete() => tween?.Complete();
		public void DOKill() { tween?.Kill(); tween = null; }
		/// <summary>
		/// This stub only resets progress and pauses; DOTween's DOPlayBackwards runs the tween in
		/// reverse to its start.
		/// </summary>
		public void DOPlayBackwards() { progress = 0; tween?.Pause(); }
		public void DORewindAndPlayNext() { tween?.Rewind(); DOPlay(); }
	}

	static class EaseMath
	{
		internal static float Evaluate(Ease e, float t)
		{
			const float PI = (float)Math.PI;
			switch (e)
			{
				case Ease.Linear: return t;
				case Ease.InSine: return 1 - (float)Math.Cos(t * PI / 2);
				case Ease.OutSine: return (float)Math.Sin(t * PI / 2);
				case Ease.InOutSine: return -((float)Math.Cos(PI * t) - 1) / 2;
				case Ease.InQuad: return t * t;
				case Ease.Unset: case Ease.OutQuad: return 1 - (1 - t) * (1 - t);
				case Ease.InOutQuad: return t < 0.5f ? 2 * t * t : 1 - (float)Math.Pow(-2 * t + 2, 2) / 2;
				case Ease.InCubic: return t * t * t;
				case Ease.OutCubic: return 1 - (float)Math.Pow(1 - t, 3);
				case Ease.InOutCubic: return t < 0.5f ? 4 * t * t * t : 1 - (float)Math.Pow(-2 * t + 2, 3) / 2;
				case Ease.OutBounce: return Bounce(t);
				case Ease.InBounce: return 1 - Bounce(1 - t);
				case Ease.InOutBounce: return t < 0.5f ? (1 - Bounce(1 - 2 * t)) / 2 : (1 + Bounce(2 * t - 1)) / 2;
				// The flash eases run linearly in this stub; in DOTween they flash back and forth.
				case Ease.Flash: case Ease.InFlash: case Ease.OutFlash: case Ease.InOutFlash: return t;
				// In this stub, Quart, Quint, Expo, Circ, Elastic and Back, in all their In and
				// Out forms, fall back to OutQuad; DOTween gives each its own curve.
				default: return 1 - (1 - t) * (1 - t);
			}
		}
		static float Bounce(float t)
		{
			const float n = 7.5625f, d = 2.75f;
			if (t < 1 / d) return n * t * t;
			if (t < 2 / d) return n * (t -= 1.5f / d) * t + 0.75f;
			if (t < 2.5 / d) return n * (t -= 2.25f / d) * t + 0.9375f;
			return n * (t -= 2.625f / d) * t + 0.984375f;
		}
	}
}
