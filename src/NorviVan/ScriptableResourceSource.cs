/*
 * Abstract ScriptableObject base for resource sources, letting them be assigned as assets such as
 * ResourceManager's fixedSources; subclasses supply every lookup and the cache clearing.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace NorviVan
{
	public abstract class ScriptableResourceSource : ScriptableObject, IResourceSource
	{
		abstract public AudioClip GetSoundClip(string id);
		abstract public Sprite GetSprite(string id);
		abstract public GameObject GetPrefab(string id);
		abstract public TextAsset GetTextAsset(string id);
		abstract public void ClearCache();
		abstract public List<string> ListTextResources(string prefix);
	}
}
