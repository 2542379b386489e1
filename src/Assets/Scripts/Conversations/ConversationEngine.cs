using System;
using System.Collections.Generic;
using System.Linq;
using static NorviVan.Expression;
using NorviVan.Conversations;

namespace NorviVan
{
    // the conversation engine is stateful. it holds a list of scheduled conversations.
	public class ConversationEngine
	{
		public static Trait violentTrait = new Trait { name = "violent" };
        public static Trait peacefulTrait = new Trait { name = "peaceful" };
        public static Trait empatheticTrait = new Trait { name = "empathetic" };
        public static Trait hopefulTrait = new Trait { name = "hopeful" };
        public static Trait pragmaticTrait = new Trait { name = "pragmatic" };
		public static Trait emotionalTrait = new Trait { name = "emotional" };
        public static Trait selfishTrait = new Trait { name = "selfish" };
        public static Trait depressedTrait = new Trait { name = "depressed" };

		/// <summary>
		/// getTraitById searches only this list, so a new static trait must also be added here or
		/// lookups by its name will throw.
		/// </summary>
		private static List<Trait> allTraits = new List<Trait> { violentTrait, peacefulTrait, empatheticTrait, hopefulTrait, pragmaticTrait, emotionalTrait, selfishTrait, depressedTrait };

		public class Trait
        {
			public string name;
        }

		/// <summary>
		/// exact, case-sensitive match on name. an unknown or null id throws InvalidDataException
		/// rather than returning null.
		/// </summary>
		public static Trait getTraitById( string traitId )
		{
			foreach ( var trait in allTraits )
			{
				if ( trait.name.Equals( traitId ) )
					return trait;
			}

			throw new System.IO.InvalidDataException( "Could not find trait by id '" + traitId + "'" );
		}

		public static ICharacter PrepareFirstTestCharacter()
        {
			TestCharacter testCharacter = new TestCharacter { testName = "test_char_1_delete_me" };
			testCharacter.traits.Add( violentTrait );
			return testCharacter;
		}

		public static ICharacter PrepareSecondTestCharacter()
		{
			TestCharacter testCharacter = new TestCharacter { testName = "test_char_2_delete_me" };
			testCharacter.traits.Add( peacefulTrait );
			testCharacter.traits.Add( empatheticTrait );
			return testCharacter;
		}

		public class TestCharacter : ICharacter
		{
			public string testName = "";
            public string name
            {
                get
                {
					return testName;
                }
            }
			public CharacterEmotionGroup emotions = new CharacterEmotionGroup();

			public List<ConversationEngine.Trait> traits = new List<ConversationEngine.Trait>();

			public List<ConversationEngine.Trait> getTraits()
			{
				return traits;
			}
			public EmotionChangeRecord FeelEmotion( Emotion emotion )
			{
				return emotions.AdjustEmotion(emotion, 1);
            }

			public Dictionary<Emotion, int> getCurrentEmotions()
			{
				return emotions.getActiveEmotions();
			}
		}

		public class EmotionChangeEvent
		{
			public ICharacter character;
			public EmotionChangeRecord changeRecord;
		}

		public interface ICharacter
		{
            #region traits
			public string name { get; }

			public List<ConversationEngine.Trait> getTraits();
            #endregion

            #region emotions
			public EmotionChangeRecord FeelEmotion(Emotion emotion);
            public Dictionary<Emotion, int> getCurrentEmotions();
			#endregion emotions
        }

		/// <summary>
		/// a null requirement list always passes. checking stops at the first failing requirement.
		/// with a null current, no CURRENT_PC is set here.
		/// </summary>
		public bool CheckRequirements( List<ConversationRequirement> requirements, GameSession session, PlayerCharacter current, EvalContext context )
		{
			if ( requirements == null )
				return true;

			if ( current != null )
				context.Add( "CURRENT_PC", current );

			foreach ( var req in requirements )
			{
				if ( !( req.Check( session, current, context ) ) )
					return false;
			}

			return true;
		}

		public class TriggeredConversationEvent
		{
			public List<PlayerCharacter> participants;
			public ConversationEvent eventData;
		}

		/// <summary>
		/// depth-first walk over the participant slots. every complete ordered assignment that
		/// meets each slot's requirements is copied into output. with two slots and members A and B
		/// both passing, both (A,B) and (B,A) are emitted.
		/// </summary>
		void CheckPlayerRequirements( ConversationEvent conversation, GameSession session, List<PlayerCharacter> participants, int participantIndex, List<TriggeredConversationEvent> output, EvalContext context, PlayerCharacter p1Override = null, PlayerCharacter p2Override = null )
		{
			if ( participantIndex >= conversation.particpants.Length )
            {
				//output
				output.Add( new TriggeredConversationEvent() { participants = new List<PlayerCharacter>( participants ), eventData = conversation } );
				return;
            }			
            
			PlayerCharacter forcedSelection = null;
			// overrides can only force slot 0 (p1) and slot 1 (p2). later slots are always filled
			// from the team.
			if ( participants.Count == 0 && p1Override != null )
				forcedSelection = p1Override;

			if ( participants.Count == 1 && p2Override != null )
				forcedSelection = p2Override;

			// a forced character that is already used or fails the slot's requirements ends this
			// branch. the slot never falls back to other team members.
			if( forcedSelection != null  )
            {
				var pc = forcedSelection;
				bool duplicate = false;
				// a character may fill only one slot per conversation.
				for( int i = 0; i < participantIndex; ++i )
                {
					if ( participants[i] == pc )
                    {
						duplicate = true;
						break;
                    }
                }

				if ( duplicate )
					return;

				if( !CheckRequirements( conversation.particpants[participantIndex].requirements, session, pc, context ) )
					return;
				
				participants.Add( pc );

				CheckPlayerRequirements( conversation, session, participants, participantIndex + 1, output, context, p1Override, p2Override );

				// pop so the caller sees participants exactly as it passed them in.
				participants.RemoveAt( participants.Count - 1 );

				return;
            }

			foreach (var pc in session.teamMembers)
            {
				bool duplicate = false;
				for (int i = 0; i < participantIndex; ++i)
				{
					if (participants[i] == pc)
					{
						duplicate = true;
						break;
					}
				}

				if (duplicate)
					continue;

				if ( !CheckRequirements( conversation.particpants[participantIndex].requirements, session, pc, context ) )
					continue;

				participants.Add( pc );

				CheckPlayerRequirements( conversation, session, participants, participantIndex + 1, output, context, p1Override, p2Override );

				participants.RemoveAt( participants.Count - 1 );
			}
		}

		public List<TriggeredConversationEvent> scheduledConversationEvents = new List<TriggeredConversationEvent>();

		// go through all conversationEvents and see if it's a match for the trigger event's triggers.
		// If a match is found, test all the possible combinations of PCs (if only one character is required, each valid
		// one would constitute its own possibility), and return one of those that fit at random.

		// Alternatively, this function can take participants from a PlayerCharacter parameter, which forces that character to be one the participants in the conversation
		// if they meet all requirements.
		public TriggeredConversationEvent TriggerEvent( string trigger, ObjectList<ConversationEvent> possibleEvents, GameSession session, HashSet<string> excludedEvents, PlayerCharacter p1Override = null, PlayerCharacter p2Override = null )
		{
			List<TriggeredConversationEvent> output = new List<TriggeredConversationEvent>(); 
			List<PlayerCharacter> participants = new List<PlayerCharacter>();

			// this one context is reused for every candidate event in this call, so values added
			// while checking one event stay visible to the next.
			EvalContext context = SessionRuntime.instance.ExpressionContext.Copy();

			// iterate through all the different, non-excluded conversations.
			foreach (var e in possibleEvents.items)
			{
				// if it's excluded, or if the appropriate trigger doesn't match, don't even bother considering it
				if (excludedEvents.Contains(e.ID) || !(e.triggers.Contains(trigger)) )
					continue;

				// event-level requirements are checked with no current character.
				if ( !CheckRequirements( e.requirements, session, null, context ) )
					continue;

				// participants is shared across events and must start empty for each one.
				participants.Clear();
				// now, try out all possibilities of team members fulfilling the particpant requirements. If they all match, add it to the output
				// will try all possible combinations of players in the team (if there's more than one participant for a convo) and maintain order. 
				// It will pass "requirement checks" if any combination or permutation that does so matches requirements.
				CheckPlayerRequirements( e, session, participants, 0, output, context, p1Override, p2Override );
			}
			
			// we have a list of possible features to select from, so let's get one randomly
			return output.RandomElement();
		}
	}
}
