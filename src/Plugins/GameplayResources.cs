using System.IO;
using System.Linq;
using UnityEngine;

namespace NorviVan{
    /// <summary>
    /// Resolves map data through the ResourceManager on the same GameObject.
    /// </summary>
    public class GameplayResources : SceneSingleton<GameplayResources>{
        // SceneSingleton gives us Singleton based stuff, allowing us to use GameplayResources.instance.
        // It also allows us to use references of the object currently in the scene, if we look for it
        // The Inspector will have resource manager, so it must have SceneSingleton
        private ResourceManager resources;

        public const string MAP_CONTENT_PATH = "Assets/GameData/MapContent/";
        /// <summary>
        /// Each file under MAP_CONTENT_PATH is checked only partially on its own. The full check
        /// runs once, after all files are merged and ids refreshed.
        /// </summary>
        public MapContent GetMapContent(){
            MapContent mapContent = new MapContent();
            foreach (var path in gameResources.ListTextResources(MAP_CONTENT_PATH))
            {
                MapContent mc = MapDataReader.LoadMapContent(new StringReader(gameResources.GetTextAsset(path).text), ContentValidator.ValidationAmount.Partial);
                mapContent.Merge(mc, false);
            }
            mapContent.RefreshIds();
            // now do a integrity check
            MapDataReader.Validate(mapContent, ContentValidator.ValidationAmount.Full, null);
            return mapContent;
        }
        /// <summary>
        /// level may be a full resource path or a name relative to MAP_FOLDER. The full path is
        /// tried first.
        /// </summary>
        public MapData GetLevelMapData(string level){
            //See if we can find in our game resources
            var textAsset = gameResources.GetTextAsset(level);
            // if failed, retry with the GameData folder
            if (textAsset == null)
                textAsset = gameResources.GetTextAsset(MAP_FOLDER + level);
            // load map
            MapData mapData = MapDataReader.LoadData(textAsset.text);
            // Add all the map content
            mapData.content.Merge(GetMapContent(), true);
            // Validate the important items
            MapDataReader.Validate(mapData, ContentValidator.ValidationAmount.Full);
            return mapData;
        }

        /// <summary>
        /// The component is looked up once and cached.
        /// </summary>
        private ResourceManager gameResources
        {
            get
            {
                if (resources == null)
                {
                    resources = GetComponent<ResourceManager>();
                }
                return resources;
            }
        }

        private const string MAP_FOLDER = "Assets/GameData/Maps/";
        /// <summary>
        /// name is relative to MAP_FOLDER and must match the listed resource path exactly.
        /// </summary>
        public bool HasMap(string name){
            return gameResources.ListTextResources(MAP_FOLDER).Contains(MAP_FOLDER + name);
        }
    }
}
