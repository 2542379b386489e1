// Stand-in for UnityEngine.MonoBehaviour, coroutines, yield instructions and the engine's frame loop (FrameLoop is the stand-in's own driver).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	/// <summary>
	/// Coroutines are stacks of enumerators that FrameLoop.Step advances at most once a frame,
	/// during each behaviour's Update tick and after its Update message. A nested enumerator is
	/// pushed and resumed, while waits on seconds, on another Coroutine or on an AsyncOperation
	/// hold the stack until they are met. Game time and frame count move only through Time.Advance,
	/// which Step calls.
	/// </summary>
	public class YieldInstruction { }
	public abstract class CustomYieldInstruction : IEnumerator
	{
		public virtual bool keepWaiting => false;
		public object Current => null;
		public bool MoveNext() => keepWaiting;
		public void Reset() { }
	}
	public sealed class WaitForSeconds : YieldInstruction { internal readonly float seconds; public WaitForSeconds(float seconds) => this.seconds = seconds; }
	public sealed class WaitForEndOfFrame : YieldInstruction { }
	public sealed class WaitForSecondsRealtime : CustomYieldInstruction
	{
		float until = -1;
		public float waitTime { get; set; }
		public WaitForSecondsRealtime(float time) => waitTime = time;
		public override bool keepWaiting
		{
			get
			{
				if (until < 0) until = Time.unscaledTime + waitTime;
				if (Time.unscaledTime < until) return true;
				until = -1;
				return false;
			}
		}
	}
	public sealed class WaitUntil : CustomYieldInstruction
	{
		readonly Func<bool> predicate;
		public WaitUntil(Func<bool> predicate) => this.predicate = predicate;
		public override bool keepWaiting => !predicate();
	}
	public sealed class WaitWhile : CustomYieldInstruction
	{
		readonly Func<bool> predicate;
		public WaitWhile(Func<bool> predicate) => this.predicate = predicate;
		public override bool keepWaiting => predicate();
	}

	public sealed class Coroutine : YieldInstruction
	{
		internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
		internal bool done;
		internal float waitUntilTime = -1;
		internal Coroutine waitingFor;
		internal AsyncOperation waitingOp;
		internal int lastFrame = -1;

		// Advances the coroutine by one step; false once it has finished.
		internal bool Step()
		{
			if (done) return false;
			if (waitingFor != null) { if (!waitingFor.done) return true; waitingFor = null; }
			if (waitingOp != null) { if (!waitingOp.isDone) return true; waitingOp = null; }
			if (waitUntilTime >= 0) { if (Time.time < waitUntilTime) return true; waitUntilTime = -1; }
			while (stack.Count > 0)
			{
				var top = stack.Peek();
				if (!top.MoveNext()) { stack.Pop(); continue; }
				switch (top.Current)
				{
					case WaitForSeconds w: waitUntilTime = Time.time + w.seconds; return true;
					case Coroutine c: waitingFor = c; return true;
					case AsyncOperation op: waitingOp = op; return true;
					case IEnumerator e: stack.Push(e); continue;
					// Any other yield, null and WaitForEndOfFrame included, resumes on the next
					// frame's Update, whereas Unity resumes WaitForEndOfFrame at the end of the
					// same frame.
					default: return true;
				}
			}
			done = true;
			return false;
		}
	}

	public class MonoBehaviour : Behaviour
	{
		internal readonly List<Coroutine> coroutines = new List<Coroutine>();

		internal override void Message(string name)
		{
			var m = MessageCache.Find(GetType(), name);
			if (m == null) return;
			var result = m.Invoke(this, null);
			if (result is IEnumerator e) StartCoroutine(e);
		}

		public Coroutine StartCoroutine(IEnumerator routine)
		{
			var c = new Coroutine { lastFrame = Time.frameCount };
			c.stack.Push(routine);
			if (c.Step()) coroutines.Add(c);
			return c;
		}
		public void StopCoroutine(Coroutine c) { if (c == null) return; c.done = true; coroutines.Remove(c); }
		public void StopAllCoroutines() { foreach (var c in coroutines.ToArray()) c.done = true; coroutines.Clear(); }

		public static void print(object message) => Debug.Log(message);

		internal void Tick(string phase)
		{
			if (phase == "Update" && !started) { started = true; Message("Start"); if (destroyed || !isActiveAndEnabled) return; }
			Message(phase);
			if (phase == "Update")
				foreach (var c in coroutines.ToArray())
				{
					// A disabled or inactive behaviour only pauses its coroutines here, whereas
					// Unity keeps them running on a disabled behaviour and stops them when the
					// GameObject is deactivated.
					if (destroyed || !isActiveAndEnabled || c.lastFrame == Time.frameCount) continue;
					c.lastFrame = Time.frameCount;
					if (!c.Step()) coroutines.Remove(c);
				}
		}
	}

	/// <summary>The stand-in's frame loop: what the Unity player does each frame, driven by the start or by tests.</summary>
	public static class FrameLoop
	{
		static readonly List<Behaviour> behaviours = new List<Behaviour>();
		static readonly List<(double at, Action action)> scheduled = new List<(double, Action)>();
		static readonly List<Action> endOfFrame = new List<Action>();
		/// <summary>Raised once a frame after the behaviours' updates (tweens and other libraries hook in here).</summary>
		public static event Action Updated;

		internal static void Register(Behaviour b) { if (!behaviours.Contains(b)) behaviours.Add(b); }
		internal static void Schedule(float delay, Action action) => scheduled.Add((Time.time + delay, action));
		internal static void EndOfFrame(Action action) => endOfFrame.Add(action);

		/// <summary>Runs one frame of <paramref name="deltaTime"/> seconds.</summary>
		public static void Step(float deltaTime = 1f / 60f)
		{
			Time.Advance(deltaTime);
			behaviours.RemoveAll(b => !b);
			foreach (var b in behaviours.ToArray().OfType<MonoBehaviour>())
				if (b && b.isActiveAndEnabled) b.Tick("Update");
			Updated?.Invoke();
			foreach (var b in behaviours.ToArray().OfType<MonoBehaviour>())
				if (b && b.isActiveAndEnabled && b.started) b.Tick("LateUpdate");
			foreach (var s in scheduled.Where(s => s.at <= Time.time).ToArray()) { scheduled.Remove(s); s.action(); }
			FlushEndOfFrame();
		}

		/// <summary>Runs frames until <paramref name="done"/> holds, or <paramref name="maxFrames"/> have run; true when it held.</summary>
		public static bool RunUntil(Func<bool> done, int maxFrames = 100000, float deltaTime = 1f / 60f)
		{
			for (var i = 0; i < maxFrames; i++)
			{
				if (done()) return true;
				Step(deltaTime);
			}
			return done();
		}

		internal static void FlushEndOfFrame()
		{
			while (endOfFrame.Count > 0)
			{
				var actions = endOfFrame.ToArray();
				endOfFrame.Clear();
				foreach (var a in actions) a();
			}
		}
	}

	public static class Time
	{
		static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
		public static float timeScale { get; set; } = 1f;
		public static float deltaTime { get; private set; }
		public static float unscaledDeltaTime { get; private set; }
		public static float time { get; private set; }
		public static float unscaledTime { get; private set; }
		public static double unscaledTimeAsDouble => unscaledTime;
		public static float fixedDeltaTime { get; set; } = 0.02f;
		public static int frameCount { get; private set; }
		public static float realtimeSinceStartup => (float)realtimeSinceStartupAsDouble;
		public static double realtimeSinceStartupAsDouble => clock.Elapsed.TotalSeconds;
		internal static void Advance(float dt)
		{
			frameCount++;
			unscaledDeltaTime = dt;
			unscaledTime += dt;
			deltaTime = dt * timeScale;
			time += deltaTime;
		}
	}
}
