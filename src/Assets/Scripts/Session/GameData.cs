/*
 * Persistent singleton holding the game's combat data and default map asset. On first read of
 * combatData, every text resource in the default folder is parsed and merged into one CombatData.
 * That data is finalized and then fully validated, and it is cached until the setter replaces it.
 */
using System.IO;
using UnityEngine;

namespace NorviVan
{
    public class GameData : PersistentSingleton<GameData>
    {
        public static readonly string DEFAULT_COMBAT_DATA = "Assets/GameData/CombatCommon";

        public TextAsset defaultMapData;

        string defaultCombatFolder = DEFAULT_COMBAT_DATA;

        CombatData _combatData;
        public LoadedMapData mapData;

        public CombatData LoadCombatDataFromFolder( IResourceSource gameResources, string path )
        {
            CombatData cd = new CombatData();

            // File names come from the ResourceManager singleton, but file contents come from the
            // gameResources argument, so both must cover the same path.
            foreach ( var file in SceneSingleton<ResourceManager>.instance.ListTextResources( path ) )
            {
                TextAsset data = gameResources.GetTextAsset(file);

                PluginObjectDefault po = new PluginObjectDefault();
                po.id = path;
                var source1 = new PluginObjSourceItem() { type = PluginObjSourceItem.SourceType.Builtin, path = path + "/" + file };
                // Both source fields share one object, so changing the type to Test just below
                // also shows through source2.
                po.source1 = po.source2 = source1;
                if(file.Contains("A0_TestAbilities"))
                {
                    source1.type = PluginObjSourceItem.SourceType.Test;
                }
                // Each file gets only partial validation here; full validation runs once, after
                // FinalizeLoad has seen every merged file.
                var txt = CombatDataReader.LoadData( new StringReader( data.text ), ContentValidator.ValidationAmount.Partial, false, po );
                cd.Merge( txt );
            }

            cd.FinalizeLoad();

            CombatDataReader.Validate( cd, ContentValidator.ValidationAmount.Full, null );

			return cd;
        }

		public CombatData combatData
		{
			get
			{
				// Setting combatData to null makes the next read load the folder again.
				if ( _combatData == null )
                {
					_combatData = LoadCombatDataFromFolder( SceneSingleton<ResourceManager>.instance, defaultCombatFolder );
				}

				return _combatData;
			}
			set
			{
				_combatData = value;
			}
		}

		public string defaultMapName
		{
			get
			{
				return defaultMapData.name;
			}
		}
	}
}
