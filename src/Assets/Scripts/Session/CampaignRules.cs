/*
 * Campaign or scenario setup read through XmlSerializer attributes. The fields are nullable or
 * list-typed so that Merge can tell a value that was never set apart from one that was.
 * PrepareScenario follows baseCampaign ids from a scenario back to its root. It then merges that
 * chain root-first onto a copy of DEFAULT_RULES, so the most derived rules win. LevelNodes give
 * each campaign step its candidate maps and its successors. Only combatDifficultyModifier and
 * customMode go through the binary Write and Read pair.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Xml.Serialization;
using UnityEngine;

namespace NorviVan
{
	public class CampaignRules : PluginObjectDefault, IMergablePluginObject, IIxnenexSerializable
	{
		public string baseCampaign;

		public LocalizedMessage name;
		public LocalizedMessage description;

		public int? initialTeamSize;
		public int? fixedSelection;

		[XmlArrayItem( "teamMember" )]
		public List<CharacterSetup> initialCharacters;
		[XmlArrayItem( "artifact" )]
		public List<ArtifactSetup> initialArtifacts;

		[DefaultValue( false )]
		public bool resetTutorial;

		public int? initialFood;
		public int? initialFuel;

		public string firstMapNode;
		public List<LevelNode> levelNodes;

		public int? combatDifficultyModifier;

		public bool customMode;

		/// <summary>
		/// Falls back to the plugin id when no localized name was given.
		/// </summary>
		public string ResolveName { get { return name == null ? id : name.GetLocalizedString(); } } 

		public LevelNode GetLevelNode( string id )
		{
			if ( levelNodes == null )
				return null;

			return levelNodes.Find( x => x.id == id );
		}

		public string ChooseCampaignNodeLevel( string nodeId, IRandomGenerator random )
		{
			var node = GetLevelNode( nodeId );
			if ( node == null )
				return null;

			return random.RandomElement( node.map );
		}
		public string NextCampaignNode( string current, int choice = -1, IRandomGenerator random = null )
		{
			var currentNode = GetLevelNode( current );
			if ( currentNode == null )
				return null;

			// With explicit successors, a negative choice is replaced by a random pick when a
			// generator is given, then clamped to 0 and wrapped: choice 5 with 3 successors gives
			// index 2, and -1 with no generator gives index 0.
			if ( currentNode.next != null && currentNode.next.Count > 0 )
			{
				if ( choice < 0 && random != null )
					choice = random.Range( 0, currentNode.next.Count - 1 );

				choice = Math.Max( 0, choice );
				choice %= currentNode.next.Count;
				return currentNode.next[choice];
			}
			else
			{
				// Without successors (next starts as an empty list, so nodes lacking <next>
				// elements land here), the node after this one in levelNodes order is used; the
				// last node yields null.
				int currentIndex = levelNodes.IndexOf( currentNode );
				if ( currentIndex + 1 < levelNodes.Count )
					return levelNodes[currentIndex + 1].id;
			}

			return null;
		}

		public CampaignRules Copy()
		{
			// MemberwiseClone is shallow, so the two setup lists are rebuilt through
			// Util.CloneListConent, while levelNodes, name and description still refer to the same
			// objects as the source.
			var rules = (CampaignRules)MemberwiseClone();
			rules.initialCharacters = Util.CloneListConent( initialCharacters );
			rules.initialArtifacts = Util.CloneListConent( initialArtifacts );
			return rules;
		}

		public static readonly float[] TRINKET_SCORES = { 0, 2, 4 };
		/// <summary>
		/// Starting point that PrepareScenario and TestRules copy before changing anything; fields
		/// not set here stay null until a merge fills them.
		/// </summary>
		public static readonly CampaignRules DEFAULT_RULES = new CampaignRules()
		{
			initialTeamSize = 2
			, fixedSelection = 1
			, initialFood = 4
			, combatDifficultyModifier = 0
		};

		public const string MAIN_CAMPAIGN = "cw.main";
		public const string TUTORIAL_CAMPAIGN = "cw.tutorial";
		

		public static CampaignRules TestRules( bool skipTutorial )
		{
			var rules = DEFAULT_RULES.Copy();

			rules.initialCharacters = new List<CharacterSetup> {
				 new CharacterSetup() { id = "cw.char_bat" }
			};

			return rules;
		}

		public void Merge( object other )
		{
			var otherRules = (CampaignRules)other;

			// Nullable fields and string fields take the other value only when it is non-null. The
			// character and level lists are replaced only by non-empty lists, whereas
			// initialArtifacts is replaced even by an empty list. resetTutorial and customMode are
			// ORed, so once true they stay true.
			id = otherRules.id ?? id;

			resetTutorial |= otherRules.resetTutorial;

			initialCharacters = otherRules.initialCharacters == null || otherRules.initialCharacters.Count == 0 ? initialCharacters : otherRules.initialCharacters;
			initialArtifacts = otherRules.initialArtifacts ?? initialArtifacts;

			initialTeamSize = otherRules.initialTeamSize ?? initialTeamSize;
			fixedSelection = otherRules.fixedSelection ?? fixedSelection;

			firstMapNode = otherRules.firstMapNode ?? firstMapNode;
			levelNodes = otherRules.levelNodes == null || otherRules.levelNodes.Count == 0 ? levelNodes : otherRules.levelNodes;

			initialFood = otherRules.initialFood ?? initialFood;
			initialFuel = otherRules.initialFuel ?? initialFuel;

			combatDifficultyModifier = otherRules.combatDifficultyModifier ?? combatDifficultyModifier;
			
			customMode |= otherRules.customMode;
		}

		public void Write( BinaryWriter writer )
		{
			// Read must consume fields in this same order: the optional int, then the bool.
			writer.WriteOptionalInt( combatDifficultyModifier );

			writer.Write( customMode );
		}

		public void Read( BinaryReader reader, int saveVer )
		{
			combatDifficultyModifier = reader.ReadOptionalInt();

			// customMode is read from the stream only when saveVer is 41 or higher; otherwise
			// ReadBooleanCond is given false as the value to use.
			customMode = reader.ReadBooleanCond( false, saveVer >= 41 );
		}

		public static CampaignRules PrepareScenario( CampaignRules baseRules, CombatData combatData )
		{
			if ( baseRules == null )
				return null;

			var rules = DEFAULT_RULES.Copy();

			int maxDepth = 10;
			var chain = new List<CampaignRules> { baseRules };
			var current = baseRules;
			// maxDepth is decremented before the check, so at most 9 ancestors are added. That cap
			// also stops an id cycle such as A to B to A, and a missing base id ends the walk
			// early with the chain found so far.
			while ( current.baseCampaign != null )
			{
				current = combatData.scenarios.ItemById( current.baseCampaign );
				--maxDepth;
				if ( current == null || maxDepth <= 0 )
				{
					Debug.LogError( "Bad campaign rule chain" );
					break;
				}

				chain.Add( current );
			}

			// Reversing puts the root first, so each later, more derived entry overrides what its
			// bases set.
			chain.Reverse();
			foreach ( var chained in chain )
				rules.Merge( chained );

			return rules;
		}

		//player characters
		public class CharacterSetup : System.ICloneable
		{
			/// <summary>
			/// The id is the element's text, for example &lt;teamMember
			/// inspiration="1"&gt;cw.char_bat&lt;/teamMember&gt;.
			/// </summary>
			[XmlText]
			public string id;

			[XmlAttribute]
			public int inspiration;

			public object Clone() => MemberwiseClone();
		}

		public class ArtifactSetup : System.ICloneable
		{
			[XmlText]
			public string id;
			
			[XmlIgnore]
			public int? amount;

			[XmlAttribute( "amount" )]
			public int amountSet
			{
				// When the amount attribute is absent, amount stays null and reads back as 1;
				// writing also emits 1 for a null amount.
				get => amount ?? 1;
				set => amount = value;
			}

			public object Clone() => MemberwiseClone();
		}

		public class LevelNode
		{
			[XmlAttribute]
			public string id;

			[XmlElement( "map" )]
			public string[] map;

			[XmlElement( "next" )]
			public List<string> next = new List<string>();

			[DefaultValue( false )]
			public bool disableConversation;
		}

		//fixed rules
		public const int IDLE_HEAL = 8;
		public const int IDLE_HEAL_NODES = 3;
		public const int DEFAULT_TRINKET_CHOICE = 2;
		public const float TRINKET_STD_DEV = 1.4f;
		public const float TRINKET_COMMON_SCORE_OFFSET = 0f;
		public const int PLAYER_CALL_TEAMMATE_DELAY = 15;

		public const int MAIN_CAMPAIGN_BOSS_COUNT = 3;

		public const int MAX_ASCENSION = 20;

		public const int COMBAT_STAT_QUEUE_SIZE = 50;

		public const int STARTING_CHAR_COMBAT_HIST = 60;
		
		public const int MAX_STARTING_BONUS_CHARS = 3;
		public const float MAX_STARTING_BONUS_FRACTION = 0.51f;

		public const int START_BONUS_INSPIRATION = 1;
		
		public const float BONUS_WEIGHT_MIN = 2;
		public const float BONUS_WEIGHT_MAX = 10;
		public const float BONUS_WEIGHT_EXP = 2;

		public const int TRAINING_LOSS = 2;
		
		public const int MAX_TRAINING_PER_DAY = 1;

		public const int ANYONE_INSPIRATION_PERCENT = 50;

		//rumination percentages
		public const int IMPORTANT_EVENT_CHANCE = 45;
		public const int FORCED_RUMINATION_INTERVAL = 5;
		public const int DEATH_RUMINATION_CHANCE = 100;
		public const int COMBAT_RUMINATION_CHANCE = 50;

		public const int SAFEHOUSE_HEAL = 50;
		public const int SAFEHOUSE_STARVE_DAMAGE = 40;
	}
}
