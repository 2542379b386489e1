/*
 * Codex tab for playable characters that reuses the enemy tab's fields and entry type. It lists
 * playable units using the save slot's survivor codex. Its detail view adds unlock progress and an
 * ability list to the enemy tab's name, description, sprite and stats. Abilities come from the
 * unit's base and unlockable skills, each followed by its upgrade chain. Each ability stays hidden
 * unless the ability codex records it as encountered.
 */
using System.Collections.Generic;
using System.Linq;
using Crosstales;
using static NorviVan.Expression;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Localization;


namespace NorviVan.UI
{
    public class CodexSurvivorTab :  CodexEnemyTab
    {
        public GameObject extraInfoContainer;
        public TMP_Text unlock_info;
        public DataItemContainer abilties;
        public DataItemContainer focusBuffs;
        public ScrollRect contentScroll;

        public LocalizedString unlockMessage;

        /// <summary>
        /// Overridden because the base OnEnable calls the base's private RefreshItems, which lists
        /// non-playable units. This version calls the RefreshItems declared below instead.
        /// </summary>
        public override void OnEnable(){
            RefreshItems();
            EntrySelectionChanged();
        }
        public override void EntrySelectionChanged(){
            CodexEnemyItem.EnemyData enemy = (CodexEnemyItem.EnemyData)itemList.SelectedData;
            // Progress and ability records come from the session's save slot, while list states
            // come from Profile.GetSaveSlot().
            var saveData = SessionRuntime.instance.SaveSlot;
            var combatData = SingletonTemplate<GameData>.instance.combatData;
            if(enemy == null || !enemy.state.encountered){
                header.text = "???";
                description.text = "???";
                icon.enabled = false;

                statBox.gameObject.SetActive(false);

                extraInfoContainer.SetActive(false);

            }else{
                // Scrolls the detail view back to its top for each newly shown entry.
                contentScroll.normalizedPosition = Vector2.up;
                header.text = enemy.unit.NameWithFallback;
                var context = new EvalContext(); 
                description.text = enemy.unit.description?.GetLocalizedString(context) ?? "";
                extraInfoContainer.SetActive(true);
                icon.enabled = true;

                UnityEngine.Sprite sprite = enemy.unit?.visuals?.GetIdleSprite(SceneSingleton<ResourceManager>.instance);
                icon.sprite = sprite;
                if(sprite != null){
                    var rectangle = icon.rectTransform;
                    rectangle.sizeDelta = sprite.rect.size;
                    Vector2 pivot = sprite.pivot;
                    rectangle.anchoredPosition = -pivot;
                }

                if(enemy.unit.stats != null){
                    statBox.gameObject.SetActive(true);
                    statBox.SetData(enemy.unit.stats);
                }
                
                var unlocks = enemy.unit?.lore?.persistentUnlocks;
                // Unlock text appears only when the unit defines at least one progress level. A
                // null anywhere in the chain makes the comparison false.
                if(unlocks?.progressLevels?.Length > 0){

                    unlock_info.enabled = true;
                    // A unit with no stored progress is measured from a fresh record.
                    var unlockProgress = saveData.characterMetaProgress.GetValueOrDefault(enemy.unit.id) ?? new ();
                    var progress = unlocks.GetProgress(unlockProgress);
                    // The arguments are the current level, the level count, the points gained
                    // within the level, and the points the level spans. For example, totalPoints
                    // 150 in a level running from 100 to 200 gives 50 and 100.
                    unlock_info.text = unlockMessage.GetLocalizedString(progress.currentLevel, unlocks.progressLevels.Length, 
                    unlockProgress.totalPoints-progress.levelMinXp, progress.levelMaxXp-progress.levelMinXp);
                    
                }else{
                    unlock_info.enabled= false;
                }


                //skills
                CombatRunner combat = new ();

                // Adds the ability, then its upgrades depth first, so each upgrade follows its
                // parent. The duplicate check runs before recursion, so an ability reached twice,
                // or one in an upgrade cycle, is added once. Ids missing from AbilityById are
                // skipped along with their upgrades.
                void ProcessAbility(string id, List<AbilityDescriptionUIData> output){
                    if(output.Find(y=> y.ability.id == id) != null)
                        return;

                    AbilityDescriptionUIData data = new()
                    {
                        ability = combatData.AbilityById.GetValueOrDefault(id)
                    };
                    if(data.ability == null)
                        return;
                    
                    bool hidden = true;//default to hidden
                    if(saveData.abilityCodex.state.GetValueOrDefault(id) is {encountered: true})//if a record exists and encountered = true this ability is no longer hidden
                        hidden = false;
                    data.hidden = hidden; 
                    data.unitConfig = enemy.unit;
                    data.combat = combat;
                    output.Add(data);

                    if(data.ability.upgrades is {} upgrades)
                        foreach(var upgrade in upgrades)
                            ProcessAbility(upgrade, output);
                }

                combat.data = combatData;
                var abilityUIData = new List<AbilityDescriptionUIData>();
                foreach(var skill in enemy.unit.baseSkills){
                    ProcessAbility(skill, abilityUIData);
                }
                foreach(var skill in enemy.unit.unlockableBaseSkills??Enumerable.Empty<string>()){
                    ProcessAbility(skill, abilityUIData);
                }
                abilties.SetData(abilityUIData);

                enemy.state.read = true;
            }
        }

        void RefreshItems(){
            allEntries = new List<CodexEnemyItem.EnemyData>();
            SaveSlot slot = Profile.GetSaveSlot();
            foreach(var unit in SingletonTemplate<GameData>.instance.combatData.units.items)
            {
                // Same tag rules as the enemy tab, but only playable units pass.
                if(unit.playable){
                    bool showChar = true;
                    if(unit.tags.Contains("NoCodex")){
                        showChar = false;
                    }
                    if(unit.tags.Contains("IncludeCodexOverride")){
                        showChar = true;
                    }
                    if(showChar){
                        var state = slot.survivorCodex.GetState(unit.id);
                        allEntries.Add(new CodexEnemyItem.EnemyData(){unit=unit, state=state});
                    }
                }
            }
            itemList.SetData<CodexEnemyItem.EnemyData>(allEntries, -1);
        }
        
    }
}
