/*
 * Prepares the map scene on start. It decides which map the session should be on, loads that map's
 * data, resets the session for the map when it is not the last one initialized, then hands session
 * and map to the MapRenderer on the same object. The map comes from the campaign node's level
 * list, else the session's existing map, else the default asset. Initialization runs only when the
 * map name changes, so returning to the scene on the same map keeps its state.
 */
using UnityEngine;
using System.Linq;
using NorviVan;
using System;

namespace NorviVan
{
    public class MapSetup : MonoBehaviour
    {
        public TextAsset defaultMap;

        public struct Config
        {
            public bool notEmpty;
            public MapCombatEvent combatEvent;
            public CombatRunner.CombatResult combatResult;
        };

        /// <summary>
        /// Static, so it outlives scene loads; Start resets it to default once it has been marked
        /// notEmpty.
        /// </summary>
        public static Config InitConfig;

        void InitSessionFromNewMap(GameSession session, LoadedMapData mapData)
        {
            // Keeps the current day and sets the clock to the map's starting hour and minute.
            session.time = new MapTime(session.time.day, mapData.baseMapData.startingHour, mapData.baseMapData.startingMinute);
            session.currentMapPosition = "";
            session.lastMapPosition = "";

            string currentMapPosition = "";
            if(mapData.baseMapData.points.Count > 0)
            {
                currentMapPosition = mapData.baseMapData.points[0].id;
            }
           
            // The first point is the fallback, and any point flagged starting replaces it, with
            // the last flagged point winning.
            foreach(XmlMapPointDesc desc in mapData.baseMapData.points)
            {
                if(desc.starting)
                {
                    currentMapPosition = desc.id;
                }
            }

            session.currentMapPosition = currentMapPosition;
            session.lastMapPosition = currentMapPosition;

            if(mapData.baseMapData.startingDifficultyOverride >= 0)
            {
                // DIFFICULTY OVERRIDE
                session.currentDifficulty = mapData.baseMapData.startingDifficultyOverride
                    + (session.GameRules.combatDifficultyModifier ?? 0);
            }
            


            session.nodesVisitedCurrentMap = 0;

            var mapGenerator = new MapGenerator();
            session.mapState = mapGenerator.Generate(mapData.baseMapData, mapData.content, session);
            // Generated maps we don't want to feed events into them in all likelyhood


            session.eventContext.eventStack.Clear();


            // Let PC trainings naturally change w/o change between maps
            foreach(PlayerCharacter pc in session.teamMembers)
            {
                // TRAINING_LIMIT is set back to 0 for each team member on every new map.
                pc.stats.SetStatValue("TRAINING_LIMIT", 0, false);
            }
        }

        private void Start()
        {
            MusicHandler.currentHandler?.Connect(Profile.GetSettings());
            GameSession session = Profile.GetSession();
            UnityRandomGenerator random = new UnityRandomGenerator();
            if(!string.IsNullOrEmpty(session.campaignNode))
            {
                // Clear out loaded maps if we're not on the right node
                if(session.loadedMapName != null && !session.mapOverrde)
                {
                    var node = session.GameRules.GetLevelNode(session.campaignNode);
                    // A loaded map that is not in the node's map list is dropped so that a level
                    // of the node is chosen below; mapOverrde keeps the map.
                    if(node != null && !(node.map?.Contains(session.loadedMapName) ?? false))
                    {
                        session.loadedMapName = null;
                        session.lastInitializedMap = null;
                    }
                }
                
                if(string.IsNullOrEmpty(session.loadedMapName))
                {
                    session.loadedMapName = session.GameRules.ChooseCampaignNodeLevel(session.campaignNode, random);
                    session.lastInitializedMap = null;
                }
            }

            if(string.IsNullOrEmpty(session.loadedMapName))
            {
                string assetName;
                if(defaultMap != null)
                    assetName = defaultMap.name;
                else
                    assetName = SingletonTemplate<GameData>.instance.defaultMapName;

                // Only the last path segment is kept, so "Maps/Forest" becomes "Forest".
                var mapSplit = assetName.Split("/", System.StringSplitOptions.RemoveEmptyEntries);
                if(mapSplit.Length == 0) Debug.LogError("Bad map name " + assetName);
                assetName = mapSplit[mapSplit.Length-1];
                
                session.loadedMapName = assetName;
            }

            // Because names are compared, re-entering the scene on a map that is already
            // initialized skips InitSessionFromNewMap.
            bool initSession = session.lastInitializedMap != session.loadedMapName;
            LoadedMapData loadedMapData = null;

            MapData mapData = SceneSingleton<GameplayResources>.instance.GetLevelMapData(session.loadedMapName);
            loadedMapData = new LoadedMapData(mapData, mapData.content);
            SingletonTemplate<GameData>.instance.mapData = loadedMapData;

            if(initSession)
            {    
                // Setup our new session
                InitSessionFromNewMap(session, loadedMapData);
                session.lastInitializedMap = session.loadedMapName;
            }


            GetComponent<MapRenderer>().InitFromSession(Profile.GetSession(), loadedMapData);

            if(InitConfig.notEmpty)
            {
                InitConfig = default;
            }


            GameSessionActions.RefreshPlayerStats(session);
        }
    }
}
