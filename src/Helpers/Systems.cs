/*
 * Resource lookup interface. It returns sprites, sound clips, prefabs and text assets by string
 * id, lists text resources by prefix, and clears its cache.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Steamworks;

namespace NorviVan {
    [SerializeField]
    public interface IResourceSource {
        Sprite GetSprite(string id);
        AudioClip GetSoundClip(string id);
        GameObject GetPrefab(string id);
        TextAsset GetTextAsset(string id);

        List<string> ListTextResources(string prefix);

        void ClearCache();
    }

}
