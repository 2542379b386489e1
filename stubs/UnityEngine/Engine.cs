// Stand-in for UnityEngine's engine services: Debug, Application, Screen, Cursor, assets, rendering, animation and audio components (plain holders of their values).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public enum LogType { Error, Assert, Warning, Log, Exception }

	public static class Debug
	{
		/// <summary>Where the log goes; the start points it at the console.</summary>
		public static Action<LogType, string> sink = (type, text) => Console.Error.WriteLine((type == LogType.Log ? "" : type + ": ") + text);
		public static void Log(object message) => sink(LogType.Log, message?.ToString());
		public static void Log(object message, Object context) => Log(message);
		public static void LogWarning(object message) => sink(LogType.Warning, message?.ToString());
		public static void LogError(object message) => sink(LogType.Error, message?.ToString());
		public static void LogError(object message, Object context) => LogError(message);
		public static void LogException(Exception e) => sink(LogType.Exception, e.ToString());
		public static void Assert(bool condition, object message) { if (!condition) sink(LogType.Assert, message?.ToString()); }
	}

	public static class Application
	{
		public static string persistentDataPath { get; set; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "NorviVan");
		public static string consoleLogPath => System.IO.Path.Combine(persistentDataPath, "Player.log");
		public static string version { get; set; } = "0.0.0";
		public static bool isPlaying { get; set; } = true;
		public static bool isEditor => false;
		public static int targetFrameRate { get; set; } = -1;
		public static event Func<bool> wantsToQuit;
		public static event Action quitting;
		/// <summary>True once Quit has gone through.</summary>
		public static bool hasQuit { get; private set; }
		public static void Quit() => Quit(0);
		/// <summary>
		/// Does not end the process, unlike Unity; it only sends OnApplicationQuit to root objects,
		/// raises quitting and clears isPlaying.
		/// </summary>
		public static void Quit(int exitCode)
		{
			if (hasQuit) return;
			if (wantsToQuit != null)
				foreach (Func<bool> f in wantsToQuit.GetInvocationList())
					if (!f()) return;
			hasQuit = true;
			foreach (var go in GameObject.all.ToArray())
				if (go && go.transform.parent == null) go.BroadcastMessage("OnApplicationQuit");
			quitting?.Invoke();
			isPlaying = false;
		}
		/// <summary>
		/// Only logs the address; no browser is opened, unlike Unity.
		/// </summary>
		public static void OpenURL(string url) => Debug.Log("OpenURL " + url);
	}

	public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }
	public struct Resolution
	{
		public int width, height;
		public RefreshRate refreshRateRatio;
		public override string ToString() => $"{width} x {height}";
	}
	public struct RefreshRate { public uint numerator, denominator; public double value => denominator == 0 ? 0 : (double)numerator / denominator; }

	public static class Screen
	{
		public static int width { get; private set; } = 1920;
		public static int height { get; private set; } = 1080;
		public static bool fullScreen { get; set; }
		public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;
		public static Resolution currentResolution => new Resolution { width = width, height = height, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } };
		public static Resolution[] resolutions => new[] { currentResolution };
		public static void SetResolution(int w, int h, bool full) { width = w; height = h; fullScreen = full; }
	}

	public class Display
	{
		public static Display main { get; } = new Display();
		public static Display[] displays { get; } = { main };
		public bool active => true;
		public int systemWidth => Screen.width;
		public int systemHeight => Screen.height;
		public int renderingWidth => Screen.width;
		public int renderingHeight => Screen.height;
	}

	public static class QualitySettings { public static int vSyncCount { get; set; } }

	public enum CursorLockMode { None, Locked, Confined }
	public enum CursorMode { Auto, ForceSoftware }
	public static class Cursor
	{
		public static bool visible { get; set; } = true;
		public static CursorLockMode lockState { get; set; }
		public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode mode) { }
	}

	public enum KeyCode { None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, BackQuote = 96, F1 = 282, Mouse0 = 323, Mouse1 = 324 }

	public static class GUIUtility { public static string systemCopyBuffer { get; set; } = ""; }

	// Assets
	public class ScriptableObject : Object
	{
		public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
		public static ScriptableObject CreateInstance(Type t)
		{
			var so = (ScriptableObject)Activator.CreateInstance(t, true);
			so.name = t.Name;
			MessageCache.Find(t, "Awake")?.Invoke(so, null);
			MessageCache.Find(t, "OnEnable")?.Invoke(so, null);
			return so;
		}
	}
	public class TextAsset : Object
	{
		public TextAsset(string text) { this.text = text; }
		public string text { get; }
	}
	public enum TextureFormat { RGBA32 = 4, ARGB32 = 5, RGB24 = 3 }
	public enum TextureWrapMode { Repeat, Clamp, Mirror }
	public class Texture : Object
	{
		public virtual int width { get; set; }
		public virtual int height { get; set; }
		public TextureWrapMode wrapMode { get; set; }
	}
	public class Texture2D : Texture
	{
		Color[] pixels;
		public Texture2D(int width, int height) { this.width = width; this.height = height; pixels = new Color[width * height]; }
		public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height) { }
		/// <summary>
		/// Reads the array directly without applying wrapMode, so an x past the width reads the
		/// next row and points outside the array throw, whereas Unity clamps or repeats by wrap
		/// mode.
		/// </summary>
		public Color GetPixel(int x, int y) => pixels[y * width + x];
		public void SetPixel(int x, int y, Color c) => pixels[y * width + x] = c;
		public void Apply() { }
	}
	public class RenderTexture : Texture
	{
		public bool IsCreated() => false;
		public void Release() { }
	}
	public class Sprite : Object
	{
		public Texture2D texture { get; set; }
		public Rect rect { get; set; }
		public Rect textureRect => rect;
		public Vector2 pivot { get; set; }
		public Vector2 textureRectOffset { get; set; }
		public Vector2[] vertices => new[] { -pivot / pixelsPerUnit, (rect.size - pivot) / pixelsPerUnit, new Vector2(-pivot.x, rect.height - pivot.y) / pixelsPerUnit, new Vector2(rect.width - pivot.x, -pivot.y) / pixelsPerUnit };
		public float pixelsPerUnit { get; set; } = 100;
	}
	public class Shader : Object
	{
	}
	public class Material : Object
	{
		readonly Dictionary<string, object> props = new Dictionary<string, object>();
		public Texture mainTexture { get; set; }
		public void SetFloat(string n, float v) => props[n] = v;
		/// <summary>
		/// An id is stored under its decimal string, so values set by id and by property name never
		/// meet, whereas Unity maps both to the same property.
		/// </summary>
		public void SetFloat(int id, float v) => props[id.ToString()] = v;
		public float GetFloat(string n) => props.TryGetValue(n, out var v) ? (float)v : 0;
		public float GetFloat(int id) => GetFloat(id.ToString());
		public void SetColor(string n, Color v) => props[n] = v;
		public void SetColor(int id, Color v) => props[id.ToString()] = v;
		public Color GetColor(string n) => props.TryGetValue(n, out var v) ? (Color)v : Color.clear;
		public void SetVector(string n, Vector4 v) => props[n] = v;
	}
	public class AudioClip : Object { public float length { get; set; } }
	public class AnimationClip : Object { public float length { get; set; } }

	public static class Resources
	{
		/// <summary>Assets the start serves under their resource paths.</summary>
	}

	public class AsyncOperation : YieldInstruction
	{
		public float progress { get; internal set; }
		public bool isDone => progress >= 1;
		public bool allowSceneActivation { get; set; } = true;
		public event Action<AsyncOperation> completed;
		internal void Complete() { progress = 1; completed?.Invoke(this); }
	}

	// Components the game reads and sets; plain holders of their values.
	public class Renderer : Component
	{
		public bool enabled { get; set; } = true;
		public Material material { get; set; }
		public Bounds bounds { get; set; }
	}
	public class SpriteRenderer : Renderer
	{
		public Sprite sprite { get; set; }
		public Color color { get; set; } = Color.white;
		public bool flipX { get; set; }
		public bool flipY { get; set; }
	}
	public class ParticleSystemRenderer : Renderer { public Vector3 pivot { get; set; } }

	public class Camera : Behaviour
	{
		/// <summary>
		/// Takes the first Camera found, with no check of the MainCamera tag that Unity uses.
		/// </summary>
		public static Camera main => FindObjectOfType<Camera>();
		public float orthographicSize { get; set; } = 5;
		public float aspect => pixelRect.height == 0 ? 1 : pixelRect.width / pixelRect.height;
		public RenderTexture targetTexture { get; set; }
		public Color backgroundColor { get; set; }
		public Rect pixelRect => new Rect(0, 0, targetTexture?.width ?? Screen.width, targetTexture?.height ?? Screen.height);
		/// <summary>
		/// Conversions treat the camera as orthographic and unrotated. Example: orthographicSize 5
		/// on a 1080-pixel-high screen gives 10/1080 units per pixel, so a point 1 unit right of
		/// the camera on a 1920-wide screen lands at x 108 + 960 = 1068.
		/// </summary>
		float UnitsPerPixel => orthographicSize * 2 / Math.Max(1, pixelRect.height);
		public Vector3 WorldToScreenPoint(Vector3 p)
		{
			var local = p - transform.position;
			return new Vector3(local.x / UnitsPerPixel + pixelRect.width / 2, local.y / UnitsPerPixel + pixelRect.height / 2, local.z);
		}
		public Vector3 ScreenToWorldPoint(Vector3 p) => transform.position + new Vector3((p.x - pixelRect.width / 2) * UnitsPerPixel, (p.y - pixelRect.height / 2) * UnitsPerPixel, p.z);
		public Vector3 ScreenToViewportPoint(Vector3 p) => new Vector3(p.x / pixelRect.width, p.y / pixelRect.height, p.z);
		public void Render() { }
		public void ResetAspect() { }
	}

	public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
	public class Canvas : Behaviour
	{
		public RenderMode renderMode { get; set; }
		public Camera worldCamera { get; set; }
		public Canvas rootCanvas { get { Canvas c = this; for (var t = transform.parent; t != null; t = t.parent) { var p = t.GetComponent<Canvas>(); if (p != null) c = p; } return c; } }
	}
	public class CanvasGroup : Behaviour
	{
		public float alpha { get; set; } = 1;
		public bool interactable { get; set; } = true;
		public bool blocksRaycasts { get; set; } = true;
		public bool ignoreParentGroups { get; set; }
	}

	public struct AnimatorStateInfo
	{
		public float normalizedTime { get; internal set; }
		internal int hash;
		public bool IsName(string name) => hash == Animator.StringToHash(name);
	}
	public class Animator : Behaviour
	{
		readonly Dictionary<int, object> parameters = new Dictionary<int, object>();
		AnimatorStateInfo state;
		public float speed { get; set; } = 1;
		public bool keepAnimatorStateOnDisable { get; set; }
		/// <summary>
		/// Uses string.GetHashCode, so hashes differ from Unity's and, on runtimes that randomize
		/// string hashes, from one run to the next.
		/// </summary>
		public static int StringToHash(string name) => name == null ? 0 : name.GetHashCode();
		public void Play(string name, int layer = -1, float normalizedTime = 0) => state = new AnimatorStateInfo { hash = StringToHash(name), normalizedTime = normalizedTime };
		public void Play(int hash, int layer = -1, float normalizedTime = 0) => state = new AnimatorStateInfo { hash = hash, normalizedTime = normalizedTime };
		public void SetFloat(string n, float v) => parameters[StringToHash(n)] = v;
		public void SetFloat(int id, float v) => parameters[id] = v;
		public float GetFloat(string n) => parameters.TryGetValue(StringToHash(n), out var v) ? (float)v : 0;
		/// <summary>
		/// Returns the state set by the last Play unchanged: the layer is ignored and
		/// normalizedTime never advances.
		/// </summary>
		public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) => state;
	}
	public class StateMachineBehaviour : ScriptableObject
	{
		public virtual void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
	}

	public class AudioSource : Behaviour
	{
		public AudioClip clip { get; set; }
		public float volume { get; set; } = 1;
		public float pitch { get; set; } = 1;
		public bool loop { get; set; }
		public bool mute { get; set; }
		public float spatialBlend { get; set; }
		public float minDistance { get; set; } = 1;
		public float maxDistance { get; set; } = 500;
		public float time { get; set; }
		public bool isPlaying { get; private set; }
		/// <summary>
		/// No sound is made and time never advances, so isPlaying stays true until Stop or Pause
		/// even for a short clip.
		/// </summary>
		public void Play() { isPlaying = clip != null; time = 0; }
		public void PlayDelayed(float delay) => Play();
		public void PlayOneShot(AudioClip c, float volumeScale) { }
		public void Stop() { isPlaying = false; }
		public void Pause() { isPlaying = false; }
		public void UnPause() { isPlaying = clip != null; }
	}

	public class ParticleSystem : Component
	{
		public bool isPlaying { get; private set; }
		/// <summary>
		/// Each read builds a new MainModule that keeps startSize only in itself, so a value set
		/// through it is lost; Unity's modules write through to the particle system.
		/// </summary>
		public MainModule main => new MainModule(this);
		public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule();
		public struct TextureSheetAnimationModule { public void SetSprite(int index, Sprite sprite) { } }
		public void Play() => isPlaying = true;
		public void Play(bool withChildren) => isPlaying = true;
		public void Stop() => isPlaying = false;
		public void Stop(bool withChildren) => isPlaying = false;
		public struct MainModule
		{
			readonly ParticleSystem ps;
			internal MainModule(ParticleSystem ps) { this.ps = ps; }
			public MinMaxCurve startSize { get; set; }
		}
		public struct MinMaxCurve { public float constant; public MinMaxCurve(float c) { constant = c; } public static implicit operator MinMaxCurve(float c) => new MinMaxCurve(c); }
	}

	public class Collider2D : Behaviour
	{
		public Vector2 offset { get; set; }
	}
	public class BoxCollider2D : Collider2D { public Vector2 size { get; set; } = Vector2.one; }
	public class PolygonCollider2D : Collider2D
	{
		Vector2[] pts = new Vector2[0];
		public Vector2[] points { get => pts; set => pts = value; }
	}

	[Serializable]
	public class Gradient
	{
		public GradientColorKey[] colorKeys { get; set; } = { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) };
		public GradientAlphaKey[] alphaKeys { get; set; } = { new GradientAlphaKey(1, 0), new GradientAlphaKey(1, 1) };
		public Color Evaluate(float t)
		{
			var keys = colorKeys;
			Color c = keys[keys.Length - 1].color;
			if (t <= keys[0].time) c = keys[0].color;
			else for (var i = 1; i < keys.Length; i++)
				if (t <= keys[i].time) { c = Color.Lerp(keys[i - 1].color, keys[i].color, Mathf.InverseLerp(keys[i - 1].time, keys[i].time, t)); break; }
			var ak = alphaKeys;
			var a = ak[ak.Length - 1].alpha;
			if (t <= ak[0].time) a = ak[0].alpha;
			else for (var i = 1; i < ak.Length; i++)
				if (t <= ak[i].time) { a = Mathf.Lerp(ak[i - 1].alpha, ak[i].alpha, Mathf.InverseLerp(ak[i - 1].time, ak[i].time, t)); break; }
			c.a = a;
			return c;
		}
	}
	public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color c, float t) { color = c; time = t; } }
	public struct GradientAlphaKey { public float alpha; public float time; public GradientAlphaKey(float a, float t) { alpha = a; time = t; } }

	// Attributes the scripts carry for the editor; they mean nothing at run time.
	public sealed class SerializeField : Attribute { }
	[AttributeUsage(AttributeTargets.Field)] public sealed class SerializeReference : Attribute { }
	public sealed class HideInInspector : Attribute { }
	[AttributeUsage(AttributeTargets.Field)] public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
	[AttributeUsage(AttributeTargets.Field)] public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
	[AttributeUsage(AttributeTargets.Field)] public sealed class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
	[AttributeUsage(AttributeTargets.Method)] public sealed class ContextMenu : Attribute { public ContextMenu(string itemName) { } }
	[AttributeUsage(AttributeTargets.Field)] public sealed class ContextMenuItemAttribute : Attribute { public ContextMenuItemAttribute(string name, string function) { } }
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)] public sealed class RequireComponent : Attribute { public RequireComponent(Type t) { } public RequireComponent(Type t, Type t2) { } }
	[AttributeUsage(AttributeTargets.Class)] public sealed class CreateAssetMenuAttribute : Attribute { public string fileName { get; set; } public string menuName { get; set; } public int order { get; set; } }
}
