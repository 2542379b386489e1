/*
 * A branch that leads straight to its configured action. Preparing it yields a one-item list
 * holding the branch itself, so the choice is offered exactly once.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using UnityEngine;

namespace NorviVan
{
    [Serializable]
    public class MapEventChoice : MapEventBranch
    {
        
        [SerializeReference]
        public MapEventData action;

        public override MapEventData GetResultingAction(GameSession session)
        {
            return action;
        }

        public override List<MapEventBranch> Prepare(GameSession session)
        {
            List<MapEventBranch> choiceList = new List<MapEventBranch>();
            choiceList.Add(this);
            return choiceList;
        }

    }
}
