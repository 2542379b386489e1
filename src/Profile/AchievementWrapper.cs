/*
 * Tracks achievement progress against configured maximums and reports it through the platform
 * interface held by Profile.getInstance(). The progress dictionary given to the constructor is
 * kept by reference, so entries added or changed here show up in the caller's dictionary. Update
 * advances a counter, reports the stat, and calls Complete at the maximum; Complete unlocks each
 * type once per instance.
 */
using System.Collections.Generic;
using Cinemachine;
using UnityEngine;
using System;
using System.Linq;

namespace NorviVan.Achievements
{
    public class AchievementWrapper

    {
        private Dictionary<string, AchievementProgress> progress;
        private AchievementsSet config;
        
        public AchievementConfig GetAchievementConfig(AchieveType type)
        {
            return config.GetAchievement(type);
        }
        public (AchievementConfig,AchievementProgress) GetAchievmentProgress(AchieveType type)
        {
            var conf = GetAchievementConfig(type);
            
            AchievementProgress val = null;
            // Entries are keyed by config id; a missing one is created and stored so later calls
            // share it.
            if (!progress.TryGetValue(conf.id, out val))
            {
                val = new AchievementProgress();
                progress.Add(conf.id, val);
            }

            return (conf, val);
        }
        private HashSet<AchieveType> sessionAchievements = new HashSet<AchieveType>();
        private HashSet<AchieveType> sessionStats = new HashSet<AchieveType>();


        public AchievementWrapper(Dictionary<string, AchievementProgress> progress, AchievementsSet config)
        {
            this.progress = progress;
            this.config = config;
        }
        public void Update(AchieveType type, long count= 0)
        {
            (var conf, var prog) = GetAchievmentProgress(type);
            // A positive max means a counted achievement; zero or less means a one-shot unlock.
            if (conf.max>0)
            {
                var before = prog.count;
                if (conf.change == ChangeType.Add)
                {
                    // Add mode accumulates: with max 10, a stored 8 plus 5 clamps to 10 and
                    // completes.
                    prog.count = Math.Clamp(prog.count +count, 0, conf.max);
                }
                else
                {
                    // Otherwise the highest value wins: a stored 7 with count 4 stays 7.
                    prog.count = Math.Clamp(Math.Max(count, prog.count), 0, conf.max);
                }
                // The stat is sent when progress rose, or on the first update of this type in this
                // instance even if nothing changed.
                if (prog.count>before || ! sessionStats.Contains(type))
                {
                    sessionStats.Add(type);
                    Profile.getInstance().platformInterface.UpdateAchievmentStat(conf,  (int) Math.Max(prog.count,Math.Clamp(before, 0, conf.max)),  false);
                }
                
                if (prog.count >= conf.max)
                {
                    Complete(type);
                }
            }
            else
            {
                prog.count = 1;
                Complete(type);
            }
        }

        public void Complete(AchieveType aType)
        {
            if (sessionAchievements.Contains(aType))
                return;

            // The type is recorded only after the unlock call returns, so a failed unlock is
            // logged and tried again on the next call.
            try
            {
                var conf = GetAchievementConfig(aType);
                Profile.getInstance().platformInterface.UnlockAchievement(conf);
                sessionAchievements.Add(aType);
            }
            catch (Exception e)
            {
                Debug.Log("Could not complete achievement " + aType.ToString() +
                          "due to error:"+e.Message);
            }
        }
    }
}
