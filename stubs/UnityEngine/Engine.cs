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
		public static void LogWarning(object message, Object context) => LogWarning(message);
		public static void LogError(object message) => sink(LogType.Error, message?.ToString());
		public static void LogError(object message, Object context) => LogError(message);
		public static void LogFormat(string format, params object[] args) => Log(string.Format(format, args));
		public static void LogWarningFormat(string format, params object[] args) => LogWarning(string.Format(format, args));
		public static void LogErrorFormat(string format, params object[] args) => LogError(string.Format(format, args));
		public static void LogException(Exception e) => sink(LogType.Exception, e.ToString());
		public static void LogException(Exception e, Object context) => LogException(e);
		public static void Assert(bool condition) { if (!condition) sink(LogType.Assert, "Assertion failed"); }
		public static void Assert(bool condition, object message) { if (!condition) sink(LogType.Assert, message?.ToString()); }
		public static void DrawLine(Vector3 a, Vector3 b, Color c) { }
		public static void Break() { }
	}

	public enum RuntimePlatform { WindowsPlayer, OSXPlayer, LinuxPlayer, WindowsEditor, OSXEditor, LinuxEditor, Switch, PS4, PS5, XboxOne, GameCoreXboxOne, GameCoreXboxSeries }

	public static class Application
	{
		public static string persistentDataPath { get; set; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "NorviVan");
		public static string dataPath => AppContext.BaseDirectory;
		public static string streamingAssetsPath => System.IO.Path.Combine(dataPath, "StreamingAssets");
		public static string consoleLogPath => System.IO.Path.Combine(persistentDataPath, "Player.log");
		public static string version { get; set; } = "0.0.0";
		public static string productName { get; set; } = "NorviVan";
		public static bool isPlaying { get; set; } = true;
		public static bool isEditor => false;
		public static bool isFocused => true;
		public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
		public static int targetFrameRate { get; set; } = -1;
		public static bool runInBackground { get; set; }
		public static event Func<bool> wantsToQuit;
		public static event Action quitting;
		public static event Action<string, string, LogType> logMessageReceived;
		/// <summary>True once Quit has gone through.</summary>
		public static bool hasQuit { get; private set; }
		public static void Quit() => Quit(0);
		public static void Quit(int exitCode)
		{
			if (hasQuit) return;
			if (wantsToQuit != null)
				foreach (Func<bool> f in wantsToQuit.GetInvocationList())
					if (!f()) return;
			hasQuit = true;
			foreach (var go in GameObject.all.ToArray())
				if (go) go.BroadcastMessage("OnApplicationQuit");
			quitting?.Invoke();
			isPlaying = false;
		}
		public static void OpenURL(string url) => Debug.Log("OpenURL " + url);
	}

	public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }
	public struct Resolution
	{
		public int width, height;
		public RefreshRate refreshRateRatio;
		public int refreshRate => (int)refreshRateRatio.value;
		public override string ToString() => $"{width} x {height}";
	}
	public struct RefreshRate { public uint numerator, denominator; public double value => denominator == 0 ? 0 : (double)numerator / denominator; }

	public static class Screen
	{
		public static int width { get; private set; } = 1920;
		public static int height { get; private set; } = 1080;
		public static bool fullScreen { get; set; }
		public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;
		public static float dpi => 96;
		public static Resolution currentResolution => new Resolution { width = width, height = height, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } };
		public static Resolution[] resolutions => new[] { currentResolution };
		public static void SetResolution(int w, int h, bool full) { width = w; height = h; fullScreen = full; }
		public static void SetResolution(int w, int h, FullScreenMode mode) { width = w; height = h; fullScreenMode = mode; fullScreen = mode != FullScreenMode.Windowed; }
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
		public TextAsset() : this("") { }
		public TextAsset(string text) { this.text = text; }
		public string text { get; }
		public byte[] bytes => System.Text.Encoding.UTF8.GetBytes(text);
	}
	public enum TextureFormat { RGBA32 = 4, ARGB32 = 5, RGB24 = 3 }
	public enum TextureWrapMode { Repeat, Clamp, Mirror }
	public enum FilterMode { Point, Bilinear, Trilinear }
	public class Texture : Object
	{
		public virtual int width { get; set; }
		public virtual int height { get; set; }
		public TextureWrapMode wrapMode { get; set; }
		public FilterMode filterMode { get; set; }
	}
	public class Texture2D : Texture
	{
		Color[] pixels;
		public Texture2D(int width, int height) { this.width = width; this.height = height; pixels = new Color[width * height]; }
		public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height) { }
		public static Texture2D whiteTexture => new Texture2D(1, 1) { pixels = new[] { Color.white } };
		public Color GetPixel(int x, int y) => pixels[y * width + x];
		public void SetPixel(int x, int y, Color c) => pixels[y * width + x] = c;
		public Color[] GetPixels() => (Color[])pixels.Clone();
		public void SetPixels(Color[] c) => pixels = (Color[])c.Clone();
		public void Apply() { }
	}
	public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
	public class RenderTexture : Texture
	{
		public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
		public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth) { }
		bool created;
		public bool Create() => created = true;
		public bool IsCreated() => created;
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
		public Bounds bounds => new Bounds(Vector3.zero, new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit));
		public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100) => new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit };
	}
	public class Shader : Object
	{
		public static Shader Find(string name) => new Shader { name = name };
		public static int PropertyToID(string name) => name.GetHashCode();
	}
	public class Material : Object
	{
		readonly Dictionary<string, object> props = new Dictionary<string, object>();
		public Material(Shader shader) { this.shader = shader; }
		public Material(Material source) { shader = source.shader; color = source.color; foreach (var p in source.props) props[p.Key] = p.Value; }
		public Shader shader { get; set; }
		public Color color { get; set; } = Color.white;
		public Texture mainTexture { get; set; }
		public Vector2 mainTextureOffset { get; set; }
		public Vector2 mainTextureScale { get; set; } = Vector2.one;
		public void SetFloat(string n, float v) => props[n] = v;
		public void SetFloat(int id, float v) => props[id.ToString()] = v;
		public float GetFloat(string n) => props.TryGetValue(n, out var v) ? (float)v : 0;
		public float GetFloat(int id) => GetFloat(id.ToString());
		public void SetColor(string n, Color v) => props[n] = v;
		public void SetColor(int id, Color v) => props[id.ToString()] = v;
		public Color GetColor(string n) => props.TryGetValue(n, out var v) ? (Color)v : Color.clear;
		public void SetInt(string n, int v) => props[n] = v;
		public void SetVector(string n, Vector4 v) => props[n] = v;
		public void SetVector(int id, Vector4 v) => props[id.ToString()] = v;
		public void SetTexture(string n, Texture v) => props[n] = v;
		public void SetTextureOffset(string n, Vector2 v) => props[n + "_ST"] = v;
		public bool HasProperty(string n) => props.ContainsKey(n);
		public void EnableKeyword(string k) => props[k] = true;
		public void DisableKeyword(string k) => props.Remove(k);
	}
	public class AudioClip : Object { public float length { get; set; } }
	public class AnimationClip : Object { public float length { get; set; } }

	public static class Resources
	{
		/// <summary>Assets the start serves under their resource paths.</summary>
		public static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();
		public static T Load<T>(string path) where T : Object => assets.TryGetValue(path, out var o) ? o as T : null;
		public static Object Load(string path) => assets.TryGetValue(path, out var o) ? o : null;
		public static T[] LoadAll<T>(string path) where T : Object
		{
			var list = new List<T>();
			foreach (var pair in assets)
				if (pair.Key.StartsWith(path) && pair.Value is T t) list.Add(t);
			return list.ToArray();
		}
		public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation { progress = 1 };
	}

	public class AsyncOperation : YieldInstruction
	{
		public float progress { get; internal set; }
		public bool isDone => progress >= 1;
		public bool allowSceneActivation { get; set; } = true;
		public int priority { get; set; }
		public event Action<AsyncOperation> completed;
		internal void Complete() { progress = 1; completed?.Invoke(this); }
	}

	// Components the game reads and sets; plain holders of their values.
	public class Renderer : Component
	{
		public bool enabled { get; set; } = true;
		public Material material { get; set; }
		public Material sharedMaterial { get => material; set => material = value; }
		public Material[] materials { get; set; } = new Material[0];
		public int sortingOrder { get; set; }
		public string sortingLayerName { get; set; }
		public Bounds bounds { get; set; }
		public bool isVisible => enabled;
	}
	public enum SpriteDrawMode { Simple, Sliced, Tiled }
	public class SpriteRenderer : Renderer
	{
		public Sprite sprite { get; set; }
		public Color color { get; set; } = Color.white;
		public bool flipX { get; set; }
		public bool flipY { get; set; }
		public Vector2 size { get; set; }
		public SpriteDrawMode drawMode { get; set; }
	}
	public class ParticleSystemRenderer : Renderer { public Vector3 pivot { get; set; } }

	public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
	public class Camera : Behaviour
	{
		public static Camera main => FindObjectOfType<Camera>();
		public bool orthographic { get; set; } = true;
		public float orthographicSize { get; set; } = 5;
		public float aspect => pixelRect.height == 0 ? 1 : pixelRect.width / pixelRect.height;
		public RenderTexture targetTexture { get; set; }
		public Color backgroundColor { get; set; }
		public CameraClearFlags clearFlags { get; set; }
		public int cullingMask { get; set; } = -1;
		public float depth { get; set; }
		public Rect pixelRect => new Rect(0, 0, targetTexture?.width ?? Screen.width, targetTexture?.height ?? Screen.height);
		public int pixelWidth => (int)pixelRect.width;
		public int pixelHeight => (int)pixelRect.height;
		float UnitsPerPixel => orthographicSize * 2 / Math.Max(1, pixelRect.height);
		public Vector3 WorldToScreenPoint(Vector3 p)
		{
			var local = p - transform.position;
			return new Vector3(local.x / UnitsPerPixel + pixelRect.width / 2, local.y / UnitsPerPixel + pixelRect.height / 2, local.z);
		}
		public Vector3 ScreenToWorldPoint(Vector3 p) => transform.position + new Vector3((p.x - pixelRect.width / 2) * UnitsPerPixel, (p.y - pixelRect.height / 2) * UnitsPerPixel, p.z);
		public Vector3 WorldToViewportPoint(Vector3 p) { var s = WorldToScreenPoint(p); return new Vector3(s.x / pixelRect.width, s.y / pixelRect.height, s.z); }
		public Vector3 ViewportToWorldPoint(Vector3 p) => ScreenToWorldPoint(new Vector3(p.x * pixelRect.width, p.y * pixelRect.height, p.z));
		public Vector3 ScreenToViewportPoint(Vector3 p) => new Vector3(p.x / pixelRect.width, p.y / pixelRect.height, p.z);
		public void Render() { }
		public void ResetAspect() { }
	}

	public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
	public class Canvas : Behaviour
	{
		public RenderMode renderMode { get; set; }
		public Camera worldCamera { get; set; }
		public float scaleFactor { get; set; } = 1;
		public int sortingOrder { get; set; }
		public bool overrideSorting { get; set; }
		public Canvas rootCanvas { get { Canvas c = this; for (var t = transform.parent; t != null; t = t.parent) { var p = t.GetComponent<Canvas>(); if (p != null) c = p; } return c; } }
		public static void ForceUpdateCanvases() { }
	}
	public class CanvasGroup : Behaviour
	{
		public float alpha { get; set; } = 1;
		public bool interactable { get; set; } = true;
		public bool blocksRaycasts { get; set; } = true;
		public bool ignoreParentGroups { get; set; }
	}
	public class CanvasRenderer : Component { public void SetAlpha(float a) { } public Color GetColor() => Color.white; }

	public struct AnimatorStateInfo
	{
		public float normalizedTime { get; internal set; }
		public float length { get; internal set; }
		internal int hash;
		public bool IsName(string name) => hash == Animator.StringToHash(name);
		public int shortNameHash => hash;
	}
	public class RuntimeAnimatorController : Object { public AnimationClip[] animationClips { get; set; } = new AnimationClip[0]; }
	public class Animator : Behaviour
	{
		readonly Dictionary<int, object> parameters = new Dictionary<int, object>();
		AnimatorStateInfo state;
		public RuntimeAnimatorController runtimeAnimatorController { get; set; }
		public float speed { get; set; } = 1;
		public bool keepAnimatorStateOnDisable { get; set; }
		public static int StringToHash(string name) => name == null ? 0 : name.GetHashCode();
		public void Play(string name, int layer = -1, float normalizedTime = 0) => state = new AnimatorStateInfo { hash = StringToHash(name), normalizedTime = normalizedTime };
		public void Play(int hash, int layer = -1, float normalizedTime = 0) => state = new AnimatorStateInfo { hash = hash, normalizedTime = normalizedTime };
		public void SetFloat(string n, float v) => parameters[StringToHash(n)] = v;
		public void SetFloat(int id, float v) => parameters[id] = v;
		public float GetFloat(string n) => parameters.TryGetValue(StringToHash(n), out var v) ? (float)v : 0;
		public void SetBool(string n, bool v) => parameters[StringToHash(n)] = v;
		public void SetBool(int id, bool v) => parameters[id] = v;
		public bool GetBool(string n) => parameters.TryGetValue(StringToHash(n), out var v) && (bool)v;
		public void SetInteger(string n, int v) => parameters[StringToHash(n)] = v;
		public void SetInteger(int id, int v) => parameters[id] = v;
		public void SetTrigger(string n) => parameters[StringToHash(n)] = true;
		public void SetTrigger(int id) => parameters[id] = true;
		public void ResetTrigger(string n) => parameters.Remove(StringToHash(n));
		public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) => state;
		public void Update(float dt) { }
		public void Rebind() { }
	}
	public class StateMachineBehaviour : ScriptableObject
	{
		public virtual void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
		public virtual void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
		public virtual void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
	}

	public class AudioSource : Behaviour
	{
		public AudioClip clip { get; set; }
		public float volume { get; set; } = 1;
		public float pitch { get; set; } = 1;
		public bool loop { get; set; }
		public bool mute { get; set; }
		public bool playOnAwake { get; set; }
		public float spatialBlend { get; set; }
		public float minDistance { get; set; } = 1;
		public float maxDistance { get; set; } = 500;
		public float time { get; set; }
		public bool isPlaying { get; private set; }
		public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
		public void Play() { isPlaying = clip != null; time = 0; }
		public void PlayDelayed(float delay) => Play();
		public void PlayOneShot(AudioClip c) { }
		public void PlayOneShot(AudioClip c, float volumeScale) { }
		public void Stop() { isPlaying = false; }
		public void Pause() { isPlaying = false; }
		public void UnPause() { isPlaying = clip != null; }
	}

	public class ParticleSystem : Component
	{
		public bool isPlaying { get; private set; }
		public bool isEmitting => isPlaying;
		public MainModule main => new MainModule(this);
		public EmissionModule emission => new EmissionModule();
		public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule();
		public struct TextureSheetAnimationModule { public void SetSprite(int index, Sprite sprite) { } }
		public void Play() => isPlaying = true;
		public void Play(bool withChildren) => isPlaying = true;
		public void Stop() => isPlaying = false;
		public void Stop(bool withChildren) => isPlaying = false;
		public void Clear() { }
		public void Emit(int count) { }
		internal Color color = Color.white;
		internal float duration = 5;
		public struct MainModule
		{
			readonly ParticleSystem ps;
			internal MainModule(ParticleSystem ps) { this.ps = ps; }
			public MinMaxGradient startColor { get => ps.color; set => ps.color = value.color; }
			public float duration { get => ps.duration; set => ps.duration = value; }
			public float simulationSpeed { get; set; }
			public MinMaxCurve startSize { get; set; }
		}
		public struct EmissionModule { public bool enabled { get; set; } }
		public struct MinMaxCurve { public float constant; public MinMaxCurve(float c) { constant = c; } public static implicit operator MinMaxCurve(float c) => new MinMaxCurve(c); }
		public struct MinMaxGradient
		{
			public Color color;
			public MinMaxGradient(Color c) { color = c; }
			public static implicit operator MinMaxGradient(Color c) => new MinMaxGradient(c);
			public static implicit operator Color(MinMaxGradient g) => g.color;
		}
	}

	public class Collider2D : Behaviour
	{
		public Bounds bounds { get; set; }
		public bool isTrigger { get; set; }
		public Vector2 offset { get; set; }
		public bool OverlapPoint(Vector2 p) => bounds.Contains(p);
	}
	public class BoxCollider2D : Collider2D { public Vector2 size { get; set; } = Vector2.one; }
	public class PolygonCollider2D : Collider2D
	{
		Vector2[] pts = new Vector2[0];
		public Vector2[] points { get => pts; set => pts = value; }
		public int pathCount { get; set; } = 1;
		public Vector2[] GetPath(int i) => pts;
		public void SetPath(int i, Vector2[] p) => pts = p;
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
	public struct Keyframe { public float time, value; public Keyframe(float time, float value) { this.time = time; this.value = value; } }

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
