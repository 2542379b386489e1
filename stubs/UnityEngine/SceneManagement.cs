// Stand-in for UnityEngine.SceneManagement (scene loads raise sceneLoaded/sceneUnloaded and destroy what DontDestroyOnLoad did not keep; engine scenes are not written, so a loaded scene holds nothing of its own), and for UnityEngine.Audio, Playables, Pool, U2D, Assertions, Serialization and Scripting.
using System;
using System.Linq;

namespace UnityEngine.SceneManagement
{
	public enum LoadSceneMode { Single, Additive }

	public struct Scene
	{
		internal int handle;
		public string name { get; internal set; }
		public bool isLoaded => handle != 0;
		public override bool Equals(object o) => o is Scene s && s.handle == handle;
		public override int GetHashCode() => handle;
		public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
		public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
	}

	public static class SceneManager
	{
		static int handles;
		static Scene active;
		public static event Action<Scene, LoadSceneMode> sceneLoaded;
		public static event Action<Scene> sceneUnloaded;
		public static event Action<Scene, Scene> activeSceneChanged;

		public static void LoadScene(string name) => LoadScene(name, LoadSceneMode.Single);
		/// <summary>
		/// Unlike Unity, where LoadScene takes effect in the next frame, this stub loads the scene
		/// at once: with Single mode it destroys unkept root objects, raises sceneUnloaded and
		/// activeSceneChanged, and then raises sceneLoaded before returning.
		/// </summary>
		public static void LoadScene(string name, LoadSceneMode mode)
		{
			var scene = new Scene { name = name, handle = ++handles };
			if (mode == LoadSceneMode.Single)
			{
				var old = active;
				foreach (var go in GameObject.all.ToArray())
					if (go && go.transform.parent == null && !go.keptOnLoad) Object.DestroyImmediate(go);
				if (old.isLoaded) sceneUnloaded?.Invoke(old);
				active = scene;
				activeSceneChanged?.Invoke(old, scene);
			}
			sceneLoaded?.Invoke(scene, mode);
		}

		/// <summary>Loads at the end of the next frame, or once allowSceneActivation is set.</summary>
		public static AsyncOperation LoadSceneAsync(string name) => LoadSceneAsync(name, LoadSceneMode.Single);
		public static AsyncOperation LoadSceneAsync(string name, LoadSceneMode mode)
		{
			var op = new AsyncOperation { progress = 0.9f };
			void Poll()
			{
				if (!op.allowSceneActivation) return;
				FrameLoop.Updated -= Poll;
				LoadScene(name, mode);
				op.Complete();
			}
			FrameLoop.Updated += Poll;
			return op;
		}
	}
}

namespace UnityEngine.Audio
{
	public class AudioMixer : Object
	{
		readonly System.Collections.Generic.Dictionary<string, float> values = new System.Collections.Generic.Dictionary<string, float>();
		/// <summary>
		/// This stub accepts any name and always returns true, and GetFloat returns false for names
		/// never set; Unity only sets and reads parameters the mixer exposes and returns false for
		/// other names.
		/// </summary>
		public bool SetFloat(string name, float value) { values[name] = value; return true; }
		public bool GetFloat(string name, out float value) => values.TryGetValue(name, out value);
	}
}

namespace UnityEngine.Playables
{
	public enum PlayState { Paused, Playing, Delayed }
	public class PlayableDirector : Behaviour
	{
		public PlayState state { get; private set; }
		public event Action<PlayableDirector> played;
		public event Action<PlayableDirector> paused;
		public event Action<PlayableDirector> stopped;
		public void Play() { state = PlayState.Playing; played?.Invoke(this); }
		public void Pause() { state = PlayState.Paused; paused?.Invoke(this); }
		public void Stop() { state = PlayState.Paused; stopped?.Invoke(this); }
	}
}

namespace UnityEngine.Pool
{
	using System.Collections.Generic;
	public class CollectionPool<TCollection, TItem> where TCollection : class, ICollection<TItem>, new()
	{
		static readonly Stack<TCollection> pool = new Stack<TCollection>();
		public static TCollection Get() => pool.Count > 0 ? pool.Pop() : new TCollection();
		public static PooledObject Get(out TCollection value) { value = Get(); return new PooledObject(value); }
		public static void Release(TCollection c) { c.Clear(); pool.Push(c); }
		public struct PooledObject : IDisposable
		{
			readonly TCollection value;
			internal PooledObject(TCollection v) { value = v; }
			public void Dispose() => Release(value);
		}
	}
}

namespace UnityEngine.U2D
{
	public class SpriteAtlas : Object
	{
		public System.Collections.Generic.List<Sprite> sprites = new System.Collections.Generic.List<Sprite>();
		public Sprite GetSprite(string name) => sprites.Find(s => s.name == name);
	}
	public class SpriteShapeRenderer : Renderer { public Color color { get; set; } = Color.white; public void SetLocalAABB(Bounds b) => bounds = b; }
	public class SpriteShapeController : Behaviour { public Spline spline { get; } = new Spline(); }
	public class Spline
	{
		readonly System.Collections.Generic.List<Vector3> points = new System.Collections.Generic.List<Vector3>();
		public int GetPointCount() => points.Count;
		public void SetPosition(int i, Vector3 p) => points[i] = p;
		/// <summary>
		/// Sprite indices and tangents are ignored in this stub, unlike the real Spline, which
		/// stores them per point.
		/// </summary>
		public void SetSpriteIndex(int i, int sprite) { }
		public void SetLeftTangent(int i, Vector3 t) { }
		public void SetRightTangent(int i, Vector3 t) { }
	}
}

namespace UnityEngine.Assertions { public static class Assert { public static void IsTrue(bool c, string message = null) { if (!c) Debug.LogError(message ?? "Assertion failed"); } public static void IsNotNull(object o, string message = null) { if (o == null) Debug.LogError(message ?? "Value was null"); } } }
namespace UnityEngine.Serialization { [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = true)] public sealed class FormerlySerializedAsAttribute : Attribute { public FormerlySerializedAsAttribute(string oldName) { } } }
namespace UnityEngine.Scripting { [AttributeUsage(AttributeTargets.All)] public sealed class PreserveAttribute : Attribute { } }
