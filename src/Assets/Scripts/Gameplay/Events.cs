/*
 * Declares the payloads for map-level character events (team member added or removed, individual
 * stat check, heal), each carrying the affected PlayerCharacter as target. It also declares one
 * MapEventCallbacksBase subclass per event, plus one for MapRenderer's node-visit event.
 */
using static NorviVan.Expression;
using UnityEngine;

namespace NorviVan
{
    public class MapCharacterEvent
    {
        public PlayerCharacter target;
    }

    public class TeamMemberAddedEvent : MapCharacterEvent
    {
    }

    public class OnCharacterAdd : MapEventCallbacksBase<TeamMemberAddedEvent>
    {
    }

    public class TeamMemberRemovedEvent : MapCharacterEvent
    {
        public bool killed;
    }

    public class OnTeamMemberRemoved : MapEventCallbacksBase<TeamMemberRemovedEvent>
    {
    }

    public class IndividualStatCheckEvent : MapCharacterEvent
    {
        public bool success;
    }

    public class OnIndividualStatCheck : MapEventCallbacksBase<IndividualStatCheckEvent>
    {
    }

    public class OnVisitNode : MapEventCallbacksBase<MapRenderer.VisitMapNodeEvent>
    {
    }

    public class MapHealEvent : MapCharacterEvent
    {
        public int amount;
        /// <summary>
        /// Heal handlers can change amount, and PlayerCharacter.ChangeHealth reads it back after
        /// dispatch to apply the adjusted heal.
        /// </summary>
        public void SetAmount(int amount) => this.amount = amount;
    }

    public class OnMapHeal : MapEventCallbacksBase<MapHealEvent>
    {
    }
}
