/*
 * Scene-wide resource lookup that asks each registered source in turn and returns the first
 * non-null hit. Serialized fixed sources come first, then dynamic ones in the order they were
 * added, so a fixed source wins when both hold an id. The combined list is cached and rebuilt
 * after AddDynamicSource, and ClearCache is passed on to every source.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NorviVan
{
    /// <summary>
    /// Public API for getting resources
    /// from serialized fixed asset sources and additional dynamic ones
    /// </summary>
    public class ResourceManager : SceneSingleton<ResourceManager>, IResourceSource
	{
		enum ResourceType
		{
			Sprite,
			Sound,
			Prefab,
			Text
		}

		List<IResourceSource> dynamicSources = new List<IResourceSource>();
		[SerializeField]
		public ScriptableResourceSource[] fixedSources;

		/// <summary>
		/// Maps the enum to the matching source getter so that every resource kind shares the one
		/// search loop in GetResource&lt;T&gt;.
		/// </summary>
		static object GetResource(IResourceSource source, ResourceType type, string id)
		{
			switch (type)
			{
				case ResourceType.Sprite:
					return source.GetSprite(id);
				case ResourceType.Sound:
					return source.GetSoundClip(id);
				case ResourceType.Prefab:
					return source.GetPrefab(id);
				case ResourceType.Text:
					return source.GetTextAsset(id);

				default:
					return null;
			}
		}

		List<IResourceSource> sourceCache;

		List<IResourceSource> SourceList
		{
			get
			{
				if (sourceCache == null)
				{
					sourceCache = new List<IResourceSource>();

					if (fixedSources != null)
						sourceCache.AddRange(fixedSources);

					if (dynamicSources != null)
						sourceCache.AddRange(dynamicSources);
				}

				return sourceCache;
			}
		}

		void ClearSourceCache()
		{
			sourceCache = null;
		}

		public void AddDynamicSource(IResourceSource source)
		{
			dynamicSources.Add(source);
			// Dropping the cached list makes SourceList include the new source on its next access;
			// without this, the source would never be searched.
			ClearSourceCache();
		}

		public void ClearCache()
		{
			foreach (var source in SourceList)
			{
				source.ClearCache();
			}
		}
		
		T GetResource<T>(ResourceType type, string id)
		{
			// Null or empty ids return default without querying any source.
			if (string.IsNullOrEmpty(id))
				return default(T);

			foreach (var source in SourceList)
			{
				// Every caller here passes a reference type for T, so a null result casts without
				// error and the loop moves on.
				var result = (T)GetResource(source, type, id);

				if (result != null)
					return result;
			}
			return default(T);
		}

		public Sprite GetSprite(string id)
		{
			return GetResource<Sprite>(ResourceType.Sprite, id);
		}

		public Sprite GetSprite(AssetReference<Sprite> id, string defaultPathPrefix = null)
		{
			return GetSprite(id?.path, defaultPathPrefix);
		}

		public Sprite GetSprite(string id, string defaultPathPrefix)
		{
			var result = GetResource<Sprite>(ResourceType.Sprite, id);

			if (result == null && defaultPathPrefix != null)
			{
				// Retries with the prefix and a slash joined in front, so id "sword" with prefix
				// "Items" also tries "Items/sword".
				result = GetResource<Sprite>(ResourceType.Sprite, defaultPathPrefix + "/" + id);
			}

			return result;
		}

		public AudioClip GetSoundClip(string id)
		{
			return GetResource<AudioClip>(ResourceType.Sound, id);
		}

		public GameObject GetPrefab(string id)
		{
			return GetResource<GameObject>(ResourceType.Prefab, id);
		}

		/// <summary>
		/// Returns the T component on the prefab asset itself, not on an instance, or null; the
		/// warning is logged only when warn is set.
		/// </summary>
		public T GetPrefabt<T>(string id, bool warn = false) where T : MonoBehaviour
		{
			var asset = GetPrefab(id);
			if (asset != null)
				return asset.GetComponent<T>();
			else
			{
				if(warn)
					Debug.LogWarning("Prefab '" + id + "' not found");
				return null;
			}
		}

		public TextAsset GetTextAsset(string id)
		{
			return GetResource<TextAsset>(ResourceType.Text, id);
		}

		/// <summary>
		/// Concatenates the matches from every source, so a key present in several sources appears
		/// once for each of them.
		/// </summary>
		public List<string> ListTextResources(string prefix)
		{
			var result = new List<string>();

			foreach (var source in SourceList)
			{
				var localResult = source.ListTextResources(prefix);
				result.AddRange(localResult);
			}

			return result;
		}
	}
}
