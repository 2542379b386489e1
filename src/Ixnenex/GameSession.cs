/*
 * Holds the state of one run and converts it to and from a binary stream. Write emits the fields
 * in a fixed order, and Read consumes them in the same order, using the save version to skip
 * fields that older saves lack and to leave or assign defaults in their place. After reading, Read
 * assigns team roles for saves older than version 18 and then passes the session and its version
 * to GameContentUpgrade. Rules are kept as a private modification set plus a cached resolved set
 * that GameRules rebuilds on demand. The party accessors rebuild their results from teamMembers on
 * every call and first make sure at least one member is in the party.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System;
using System.Xml.Serialization;

namespace NorviVan
{
    public class GameSession : IIxnenexSerializable
    {
        public const int RECENT_ENCOUNTER_LIMIT = 5;
        public const int RECENT_EVENT_AVOID_REPEAT = 100; // At this point, it won't repeat anymore.
        /// <summary>
        /// Write keeps only the newest this-many entries of recentEvents, so a queue holding 1500
        /// names is saved as its last 1024.
        /// </summary>
        public const int RECENT_EVENT_LIMIT = 1024; // To make sure the queue won't grow too large.

        /// <summary>
        /// One artifact record: its id plus a counter, written as a string followed by an Int64.
        /// </summary>
        public class ArtifactState : IIxnenexSerializable
        {
            public string id;
            /// <summary>
            /// Starts at 1, so a newly constructed state already counts once.
            /// </summary>
            public long counter = 1;

            public ArtifactState() { }
            public ArtifactState(string id)
            {
                this.id = id;
            }

            public void Read(BinaryReader reader, int saveVer)
            {
                id = reader.ReadString();
                // Version 12 is the first layout that stores the counter. Older records end after
                // the id, so reading an Int64 there would consume the start of the next record.
                if (saveVer >= 12)
                    counter = reader.ReadInt64();
                else
                    // Old version, just set it to 1 for everything set.
                    counter = 1;
            }

            /// <summary>
            /// Always writes the counter, so the output always has the version 12 layout that Read
            /// expects.
            /// </summary>
            public void Write(BinaryWriter writer)
            {
                writer.Write(id);
                writer.Write(counter);
            }
        }

        public MapState mapState = new MapState();

        public HashSet<string> visitedEvents = new HashSet<string>();
        /// <summary>
        /// Ordered oldest first. Only the tail survives a save, and Read only restores it for
        /// version 49 and later.
        /// </summary>
        public Queue<string> recentEvents = new Queue<string>();

        public TimeSpan totalPlaytime = TimeSpan.Zero;
        public DateTime lastModification = DateTime.MinValue;
        public float progress = 0;
        public GameResourceManager resources = new GameResourceManager();

        public bool mapOverrde = false;

        public string loadedMapName = "";
        public string currentMapPosition = "";
        public string lastMapPosition = "";
        public string lastInitializedMap = "";

        /// <summary>
        /// Stored only from save version 26 onward, so older saves leave it at 0.
        /// </summary>
        public int nodesVisitedCurrentMap = 0;

        public MapTime time = new MapTime();

        public bool justStarted = false;

        /// <summary>
        /// Maps a flag name to a numeric value. Saves before version 30 stored only names, and Read
        /// gives each of those the value 1.
        /// </summary>
        public Dictionary<string, long> storyFlags = new Dictionary<string, long>();
        public List<PlayerCharacter> teamMembers = new List<PlayerCharacter>();
        public List<PlayerCharacter> inactiveTeamMembers = new List<PlayerCharacter>();

        public float trinketPoints = 0.0f;

        public HashSet<string> triggeredConversations = new HashSet<string>();
        public int nodesWithoutConversation = 0;

        public Queue<string> recentEncounters = new Queue<string>();

        /// <summary>
        /// This default of 10 stays in place when the save predates version 26.
        /// </summary>
        public int currentDifficulty = 10;

        public List<Reward> extraRewards = new List<Reward>();
        public List<ArtifactState> artifacts = new List<ArtifactState>();
        public CombatStats lastCombatInfo = null;
        public EventContext eventContext = new EventContext();
        public StoryJournal storyJournal = new StoryJournal();
        public int abilityUpgradePriorityCounter = 0;
        /// <summary>
        /// Campaign-specific overrides. Callers never see them directly; they are merged on top of
        /// a base set whenever GameRules builds or receives rules.
        /// </summary>
        private CampaignRules ruleModifications = new CampaignRules();
        public string campaignId = null;
        public string campaignNode = null;
        /// <summary>
        /// Cached result of base rules merged with ruleModifications. Null means the next GameRules
        /// read rebuilds it from DEFAULT_RULES.
        /// </summary>
        private CampaignRules resolvedRules = null;

        /// <summary>
        /// Linear scan over the active team only; inactive members are not searched. The first
        /// match wins, and null comes back when no combatID matches.
        /// </summary>
        public PlayerCharacter GetCharacterByCombatId(string id)
        {
            foreach (var char1 in teamMembers)
            {
                if (char1.combatID == id)
                    return char1;
            }
            return null;
        }

        /// <summary>
        /// Stores value.Copy() rather than the object passed in. It does not clear resolvedRules,
        /// so a set that is already resolved keeps the earlier modifications until GameRules or
        /// ResolvedRules is assigned.
        /// </summary>
        public CampaignRules RuleModifications
        {
            set
            {
                ruleModifications = value.Copy();
            }
        }

        /// <summary>
        /// Unlike the GameRules setter, this stores the copy as it is, without merging
        /// ruleModifications.
        /// </summary>
        public CampaignRules ResolvedRules
        {
            set
            {
                resolvedRules = value.Copy();
            }
        }

        /// <summary>
        /// Both paths put ruleModifications on top of a base: the getter uses a copy of
        /// DEFAULT_RULES the first time it runs, and the setter uses a copy of the given value.
        /// </summary>
        public CampaignRules GameRules
        {
            get
            {
                if (resolvedRules == null)
                {
                    resolvedRules = CampaignRules.DEFAULT_RULES.Copy();
                    resolvedRules.Merge(ruleModifications);
                }

                return resolvedRules;
            }
            set
            {
                resolvedRules = value.Copy();
                resolvedRules.Merge(ruleModifications);
            }
        }

        /// <summary>
        /// The order here must mirror Read exactly. A new field has to be appended at the same
        /// position in both methods and guarded by a version check in Read.
        /// </summary>
        public void Write(BinaryWriter writer)
        {
            // Playtime is stored as fractional milliseconds. Read multiplies by 10000 to get
            // ticks, so 1500.0 becomes 15,000,000 ticks, which is 1.5 seconds.
            writer.Write(totalPlaytime.TotalMilliseconds);
            // ToBinary keeps the DateTimeKind, and Read restores it with FromBinary.
            writer.Write(lastModification.ToBinary());
            writer.Write(progress);
            writer.Write(resources);
            writer.WriteStringNullAsEmpty(campaignId);

            writer.WriteStringNullAsEmpty(campaignNode);
            writer.Write(ruleModifications);

            writer.Write(loadedMapName);
            writer.Write(lastInitializedMap);
            writer.Write(nodesVisitedCurrentMap);
            writer.WriteDict(storyFlags);
            writer.Write(mapState);
            writer.WriteSimpleArray(visitedEvents.ToArray(), false);
            writer.WriteSimpleArray(recentEvents.TakeLast(RECENT_EVENT_LIMIT).ToArray(), false, RECENT_EVENT_LIMIT);

            writer.Write(currentMapPosition);
            writer.Write(lastMapPosition);

            writer.Write(time);

            writer.WriteSerializableArray(teamMembers.ToArray(), false);
            writer.WriteSerializableArray(inactiveTeamMembers.ToArray(), false);

            writer.WriteSerializableArray(artifacts.ToArray(), false);

            writer.Write(eventContext);
            writer.Write(storyJournal);

            writer.Write(abilityUpgradePriorityCounter);
            writer.WriteSimpleArray(triggeredConversations.ToArray(), false);
            writer.Write(currentDifficulty);
            writer.Write(trinketPoints);
            writer.WriteSerializableArray(extraRewards.ToArray(), false);
        }


        /// <summary>
        /// Read consumes fields in Write's order, gated by version. Fields that an older version
        /// lacks either keep their current in-memory value or are reset explicitly, as done below
        /// for rules, visited events and conversations.
        /// </summary>
        public void Read(BinaryReader reader, int version)
        {
            double d = reader.ReadDouble();
            // Reverses Write's millisecond encoding: milliseconds × 10000 = ticks.
            totalPlaytime = new TimeSpan((long)(d * 10000));

            lastModification = DateTime.FromBinary(reader.ReadInt64());

            progress = reader.ReadSingle();

            resources.Read(reader, version);

            // Replaced before the version check, so saves older than 39 end up with an empty
            // modification set instead of whatever was in memory.
            ruleModifications = new CampaignRules();

            if (version >= 39)
            {
                campaignId = reader.ReadString();
                if (version >= 43)
                    campaignNode = reader.ReadString();
                ruleModifications.Read(reader, version);
            }
            else
            {
                campaignId = "cw.main";
            }

            loadedMapName = reader.ReadString();
            lastInitializedMap = reader.ReadString();
            if (version >= 26)
                nodesVisitedCurrentMap = reader.ReadInt32();

            // Before version 30, flags were a plain list of names. Each becomes a key with value
            // 1; a repeated name makes Dictionary.Add throw and ends the read.
            if (version < 30)
            {
                var arr = reader.ReadSimpleArray<string>(version);
                storyFlags.Clear();
                if (arr != null)
                    foreach (var flag in arr)
                        storyFlags.Add(flag, 1);
            }
            else
            {
                storyFlags = reader.ReadDict<string, long>();
            }

            mapState = new MapState();
            mapState.Read(reader, version);
            

            if (version >= 13)
            {
                var arr = reader.ReadSimpleArray<string>(version);
                // A null array yields an empty set rather than a null field.
                visitedEvents = arr != null ? new HashSet<string>(arr) : new HashSet<string>();
            }
            else
            {
                // If no events are known to be visited, then unclear status is better than the false assurance that we know the well defined state.
                visitedEvents.Clear();
            }

            if (version >= 49)
            {
                var arr = reader.ReadSimpleArray<string>(version);
                recentEvents = new Queue<string>(arr);
            }
            else
            {
                // We only know that an event is not repeat for a limited time. If it was visited too long ago then there is no need to worry about that.
                // Obviously as time passes more of these events will accumulate. In practice a reasonable number of events is only visited few levels of depth past the start, so the effect is small.
                recentEvents.Clear();
            }

            currentMapPosition = reader.ReadString();
            lastMapPosition = reader.ReadString();

            time.Read(reader, version);

            // Replaces the team wholesale. Inactive members are only read from version 22; older
            // saves keep the existing inactiveTeamMembers list.
            teamMembers = reader.ReadSerializableArray<PlayerCharacter>(version, 128).ToList();
            if (version >= 22)
                inactiveTeamMembers = reader.ReadSerializableArray<PlayerCharacter>(version, 4096).ToList();

            // Must run after the team is read. For saves before version 18 it puts the first four
            // members in the party at positions 0–3 and marks the rest idle.
            FixRoles(version < 18);

            if (version >= 11)
                artifacts = reader.ReadSerializableArray<ArtifactState>(version, 2048).ToList();

            if (version >= 8)
                eventContext.Read(reader, version);

            storyJournal = new StoryJournal();
            storyJournal.Read(reader, version);

            // Versions 3 through 23 stored an onboarding state at this point. It is read into a
            // discarded local only to move the stream past it.
            if (version >= 3 && version < 24)
            {
                OnboardingSystem.State state = new OnboardingSystem.State();
                state.Read(reader, version);
            }

            if (version >= 9)
                abilityUpgradePriorityCounter = reader.ReadInt32();

            if (version >= 21)
            {
                var tconversations = reader.ReadSimpleArray<string>(version);
                // A null array yields an empty set, as for visitedEvents.
                triggeredConversations = tconversations != null ? new HashSet<string>(tconversations) : new HashSet<string>();
            }
            else
                // If no conversations are known to be visited, then unclear status is better than the false assurance that we know the well defined state.
                triggeredConversations.Clear();
            
            if (version >= 26)
                currentDifficulty = reader.ReadInt32();

            trinketPoints = reader.ReadSingleCond(0.0f, version >= 36);
            if (version >= 35)
                extraRewards = reader.ReadSerializableArray<Reward>(version).ToList();

            // Runs last so the upgrade sees a fully populated session along with the version it
            // was read from.
            GameContentUpgrade.UpgradeContent(this, version);
        }

        /// <summary>
        /// Only playtime and last modification come from the session; progress is fixed at 0.1,
        /// money at -1, and fresh at true.
        /// </summary>
        public SaveDescription MakeSaveDescription()
        {
            var ret = new SaveDescription();
            ret.progress = 0.1f; // Game session doesn't have any notion about such progrss;
            ret.playTime = totalPlaytime;
            ret.lastModification = lastModification;
            ret.money = -1;
            ret.fresh = true;
            return ret;
        }

        /// <summary>
        /// Only acts when initialize is true. With six members, indexes 0–3 become Party at
        /// rolePosition 0–3, and indexes 4 and 5 become Idle.
        /// </summary>
        private void FixRoles(bool initialize)
        {
            if (initialize)
            {
                for (var i = 0; i < teamMembers.Count; ++i)
                {
                    var ch = teamMembers[i];
                    ch.teamRole = PlayerCharacter.TeamRole.Idle;
                    if (i < 4)
                    {
                        ch.teamRole = PlayerCharacter.TeamRole.Party;
                        ch.rolePosition = i;
                    }
                }
            }
        }

        /// <summary>
        /// Counts Party members whatever their rolePosition, so a member at position 7 counts here
        /// but is left out of CombatLayout and ActivePartyMembers.
        /// </summary>
        public int ActivePartyMemberCount()
        {
            var ret = 0;
            foreach (var m in teamMembers)
            {
                if (m.teamRole == PlayerCharacter.TeamRole.Party)
                    ret++;
            }
            return ret;
        }

        /// <summary>
        /// When the team is non-empty and nobody is in the party, the first member is placed in the
        /// party at position 0. An empty team is left untouched.
        /// </summary>
        public void FixupActiveParty()
        {
            if (ActivePartyMemberCount() == 0 && teamMembers.Count > 0)
            {
                teamMembers[0].teamRole = PlayerCharacter.TeamRole.Party;
                teamMembers[0].rolePosition = 0;
            }
        }

        private PlayerCharacter[] activeMembersWithPositions;
        /// <summary>
        /// Returns the same four-slot array every time, cleared and refilled on each read, so a
        /// reference kept from an earlier read changes too. Positions outside 0–3 are skipped, and
        /// when two members share a position, the one later in teamMembers wins.
        /// </summary>
        public PlayerCharacter[] CombatLayout
        {
            get
            {
                if (activeMembersWithPositions == null)
                    activeMembersWithPositions = new PlayerCharacter[4];

                FixupActiveParty();

                for (var i = 0; i < activeMembersWithPositions.Length; ++i)
                    activeMembersWithPositions[i] = null;

                foreach (var m in teamMembers)
                {
                    if (m.teamRole == PlayerCharacter.TeamRole.Party && m.rolePosition >= 0 && m.rolePosition < 4)
                        activeMembersWithPositions[m.rolePosition] = m;
                }

                return activeMembersWithPositions;
            }
        }

        List<PlayerCharacter> activeMembers = new List<PlayerCharacter>();
        /// <summary>
        /// Also reuses a single list across calls. Its order follows teamMembers, not rolePosition.
        /// </summary>
        public List<PlayerCharacter> ActivePartyMembers
        {
            get
            {
                activeMembers.Clear();
                FixupActiveParty();
                foreach (var m in teamMembers)
                {
                    if (m.teamRole == PlayerCharacter.TeamRole.Party && m.rolePosition >= 0 && m.rolePosition < 4)
                        activeMembers.Add(m);
                }
                return activeMembers;
            }
        }

        /// <summary>
        /// Custom mode returns false even for the main ids. Otherwise only the ids "cw.main" and
        /// "cw.tutorial" return true.
        /// </summary>
        public bool UnlocksActive()
        {
            var rules = GameRules;
            if (rules.customMode) return false;
            if (rules.id == "cw.main" || rules.id == "cw.tutorial") return true;
            return false;
        }

        // Six particular achievements and the associated bonus material
        public bool MainAchievementsActive()
        {
            // True only when customMode is off and the rules id is "cw.main" or "cw.tutorial".
            return SomeAchievmentsActive() && IsMainCampaign();
        }

        // Any achievements and the associated bonus material
        public bool SomeAchievmentsActive() {
            return UnlocksActive();
        }

        /// <summary>
        /// Unlike UnlocksActive, this ignores customMode.
        /// </summary>
        public bool IsMainCampaign()
        {
            var rules = GameRules;
            return rules.id == "cw.main" || rules.id == "cw.tutorial";
        }
    }
}
