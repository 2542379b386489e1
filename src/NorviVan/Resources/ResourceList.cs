/*
 * ScriptableObject catalogue that serves sounds, text, sprites and prefabs by path-like keys. Each
 * key joins the global prefix, a per-folder prefix and the asset's name. Each map is built on
 * first access and then kept, because ClearCache leaves it intact. Sounds, text and prefabs share
 * MakeAssetDictionary. Sprites build their keys inline from the entry prefix alone, with no
 * absolute-path handling.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NorviVan
{
	[CreateAssetMenu(fileName = "ResourceList", menuName = "NorviVan/ResourceList", order = 0)]
	public class ResourceList : ScriptableResourceSource
	{
		public string prefix = "";

		[Serializable]
		public struct AssetFolderSprite
		{
			public string prefix;
			public Sprite[] data;
		}

		[Serializable]
		public struct AssetFolder<T>
		{
			public string folder;			
			public string prefixOverride;
			public T[] data;
		}

		#region Sounds

		[ContextMenuItem("Reload sounds from folders", "ReloadSoundsFromFolders")]
		public AssetFolder<AudioClip>[] audioClips;

		Dictionary<string, AudioClip> audioMap;

		/// <summary>
		/// Built lazily on first lookup and reused after that.
		/// </summary>
		Dictionary<string, AudioClip> AudioMap
		{
			get
			{
				if (audioMap == null)
				{
					MakeAssetDictionary(audioClips, ref audioMap);
				}

				return audioMap;
			}
		}

		#endregion

		#region Text

		[ContextMenuItem("Reload text from folders", "ReloadTextFromFolders")]
		public AssetFolder<TextAsset>[] textAssets;

		Dictionary<string, TextAsset> textAssetMap;

		Dictionary<string, TextAsset> TextAssetMap
		{
			get
			{
				if (textAssetMap == null)
				{
					MakeAssetDictionary(textAssets, ref textAssetMap);
				}

				return textAssetMap;
			}
		}

		public override TextAsset GetTextAsset(string id)
		{
			return TextAssetMap.GetValueOrDefault(id);
		}

		/// <summary>
		/// Appends a slash so that prefix "a" matches keys under "a/" but not "ab/"; the full keys
		/// are returned, prefix included.
		/// </summary>
		public override List<string> ListTextResources(string prefix)
		{
			if (!prefix.EndsWith("/"))
				prefix += "/";

			var result = new List<string>();

			foreach (var asset in TextAssetMap)
			{
				if (asset.Key.StartsWith(prefix))
				{
					result.Add(asset.Key);
				}
			}

			return result;
		}
		#endregion

		#region Sprites

		[ContextMenuItem("Reload sprites from folders", "ReloadSpritesFromFolders")]	
		public AssetFolderSprite[] sprites;

		Dictionary<string, Sprite> spriteMap;

		Dictionary<string, Sprite> SpriteMap
		{
			get
			{
				if (spriteMap == null)
				{
					spriteMap = new Dictionary<string, Sprite>();

					foreach (var entry in sprites)
					{
						// Joining with a slash and then collapsing doubled or tripled slashes lets
						// either part be empty or carry its own slash. For example, prefix "ui/"
						// and entry "icons" give "ui//icons", which becomes "ui/icons" and then
						// "ui/icons/".
						var entryPrefix = (prefix + "/" + entry.prefix).Replace("///","/").Replace("//", "/");

						if (!entryPrefix.EndsWith("/"))
							entryPrefix += "/";

						foreach (var data in entry.data)
						{
							var spriteName = entryPrefix + data.name;
							// Add throws if two sprites resolve to the same key, so names must be
							// unique within a prefix.
							spriteMap.Add(spriteName, data);

						}
					}
				}

				return spriteMap;		
			}
		}
		#endregion

		public override AudioClip GetSoundClip(string id)
		{
			return AudioMap.GetValueOrDefault(id);
		}

		public override Sprite GetSprite(string id)
		{
			return SpriteMap.GetValueOrDefault(id);
		}

		#region Prefabs

		[ContextMenuItem("Reload prefabs from folders", "ReloadPrefabsFromFolders")]
		public AssetFolder<GameObject>[] prefabs;

		Dictionary<string, GameObject> _prefabMap;
		Dictionary<string, GameObject> PrefabMap
		{
			get
			{
				if (_prefabMap == null)
				{
					MakeAssetDictionary(prefabs, ref _prefabMap);
				}

				return _prefabMap;
			}
		}
		#endregion

		public override GameObject GetPrefab(string id)
		{
			return PrefabMap.GetValueOrDefault(id);
		}

		public override void ClearCache()
		{
		}

		/// <summary>
		/// Builds a fresh map for one asset kind. A folder's prefix is prefixOverride, or folder
		/// when the override is empty. It is taken whole if it already starts with the global
		/// prefix, and otherwise appended under it. With global prefix "Assets", folder "Sounds"
		/// gives "Assets/Sounds/", while "Assets/Music" stays "Assets/Music/". An empty global
		/// prefix makes every override count as whole.
		/// </summary>
		void MakeAssetDictionary<T>(AssetFolder<T>[] inputList, ref Dictionary<string, T> result) where T : UnityEngine.Object
		{
			result = new Dictionary<string, T>();

			foreach (var set in inputList)
			{
				var finalPrefix = prefix?? "";

				var prefixOverride = set.prefixOverride;

				if (string.IsNullOrEmpty(prefixOverride) && !string.IsNullOrEmpty(set.folder))
					prefixOverride = set.folder;

				//Indicates an absolute path
				if (prefixOverride.StartsWith(finalPrefix))
					finalPrefix = prefixOverride;
				else
					finalPrefix += "/" + prefixOverride;

				finalPrefix = finalPrefix.Replace("///", "/").Replace("//", "/");

				if (!finalPrefix.EndsWith("/"))
					finalPrefix += "/";

				foreach (var data in set.data)
				{
					var soundName = finalPrefix + data.name;
					// Duplicate keys make Add throw, so asset names must be unique within each
					// resolved folder.
					result.Add(soundName, data);
				}
			}
		}
	}
}
