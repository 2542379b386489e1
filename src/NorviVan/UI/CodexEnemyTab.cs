/*
 * Codex tab that lists non-playable units and shows details for the selected one. OnEnable
 * rebuilds the list from game data and the save slot's enemy codex, then fills the detail panel
 * for whatever the list reports as selected. Details stay "???" until the entry's state says it
 * was encountered. Showing an encountered entry sets its read flag, which the list row uses for
 * its new-marker.
 */
using System.Collections.Generic;
using Crosstales;
using static NorviVan.Expression;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Localization;


namespace NorviVan.UI
{
    public class CodexEnemyTab : MonoBehaviour
    {
        public DataItemContainer itemList;
        public TMP_Text header;
        public TMP_Text description;
        public RectTransform contentContainer;
        public StatBox statBox;
        public Image icon;

        public List<CodexEnemyItem.EnemyData> allEntries;

        /// <summary>
        /// Virtual so a derived tab can substitute its own list-building step. The list must be
        /// rebuilt before the selection is read.
        /// </summary>
        public virtual void OnEnable(){
            RefreshItems();
            EntrySelectionChanged();
        }
        public virtual void EntrySelectionChanged(){
            CodexEnemyItem.EnemyData enemy = (CodexEnemyItem.EnemyData)itemList.SelectedData;
            // A null selection, such as an empty list, gets the same placeholder as an
            // unencountered entry.
            if(enemy == null || !enemy.state.encountered){
                header.text = "???";
                description.text = "???";
                icon.enabled = false;

                statBox.gameObject.SetActive(false);

            }else{
                header.text = enemy.unit.NameWithFallback;
                var context = new EvalContext(); 
                description.text = enemy.unit.description?.GetLocalizedString(context) ?? "";
                icon.enabled = true;

                UnityEngine.Sprite sprite = enemy.unit?.visuals?.GetIdleSprite(SceneSingleton<ResourceManager>.instance);
                icon.sprite = sprite;
                if(sprite != null){
                    var rectangle = icon.rectTransform;
                    // Sizes the image to the sprite's pixel rect and shifts it by the negative
                    // pixel pivot. For example, pivot (32,8) moves it 32 left and 8 down.
                    rectangle.sizeDelta = sprite.rect.size;
                    Vector2 pivot = sprite.pivot;
                    rectangle.anchoredPosition = -pivot;
                }

                if(enemy.unit.stats != null){
                    statBox.gameObject.SetActive(true);
                    statBox.SetData(enemy.unit.stats);
                }
                enemy.state.read = true;
            }
        }

        void RefreshItems(){
            allEntries = new List<CodexEnemyItem.EnemyData>();
            SaveSlot slot = Profile.GetSaveSlot();
            foreach(var unit in SingletonTemplate<GameData>.instance.combatData.units.items)
            {
                if(!unit.playable){
                    bool showEnemy = true;
                    if(unit.tags.Contains("NoCodex")){
                        showEnemy = false;
                    }
                    // IncludeCodexOverride is checked after NoCodex, so a unit with both tags is
                    // still listed.
                    if(unit.tags.Contains("IncludeCodexOverride")){
                        showEnemy = true;
                    }
                    if(showEnemy){
                        var state = slot.enemyCodex.GetState(unit.id);
                        allEntries.Add(new CodexEnemyItem.EnemyData(){unit=unit, state=state});
                    }
                }
            }
            itemList.SetData<CodexEnemyItem.EnemyData>(allEntries, -1);
        }
        
    }
}
