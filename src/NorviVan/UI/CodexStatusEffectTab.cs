/*
 * Codex tab for status effects. OnEnable builds a name-sorted list of the effects that pass the
 * visibility rules, pairs each with its state from the save slot's status effect codex, then fills
 * the detail panel for the current selection. The description is localized through an expression
 * context that exposes the effect's constants and config. Viewing an encountered entry sets its
 * read flag.
 */
using System.Collections.Generic;
using Crosstales;
using static NorviVan.Expression;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NorviVan.UI
{
    public class CodexStatusEffectTab : MonoBehaviour
    {
        public DataItemContainer itemList;
        public TMP_Text header;
        public TMP_Text description;
        public RectTransform contentContainer;
        public Image icon;

        public ArtifactsVisualConfig visualConfig;

        public List<CodexStatusEffectItem.EffectData> allEntries;

        public void OnEnable(){
            RefreshItems();
            EntrySelectionChanged();
        }

        public void EntrySelectionChanged(){
            CodexStatusEffectItem.EffectData statusStats = (CodexStatusEffectItem.EffectData)itemList.SelectedData;

            // A null selection shows the same placeholder as an unencountered one.
            if(statusStats == null || !statusStats.state.encountered){
                header.text = "???";
                description.text = "???";
                icon.enabled = false;
            }else{
                header.text = statusStats.effect.Name;

                // The context starts from the combat builtins and adds "c" (only when constants
                // exist) and "statusConfig", so description strings can refer to these names.
                EvalContext context = new EvalContext(ExpressionRootVars.COMBAT_BUILTINS); 
                if(statusStats.effect.constants!=null)
                    context.SetVar("c", statusStats.effect.constants);
                context.SetVar("statusConfig", statusStats.effect);
                description.text = statusStats.effect.description?.GetLocalizedString(context) ?? "";
                icon.enabled = true;

                Sprite sprite = icon.sprite = SceneSingleton<ResourceManager>.instance.GetSprite(statusStats.effect.icon);
                if(sprite != null){
                    icon.rectTransform.sizeDelta = sprite.rect.size;
                }
                statusStats.state.read = true;
            }
        }

        void RefreshItems(){
            allEntries = new List<CodexStatusEffectItem.EffectData>();
            SaveSlot slot = Profile.GetSaveSlot();
            var data = SingletonTemplate<GameData>.instance.combatData;
            foreach(var effect in data.statusEffects)
            {
                bool showStatus = true;

                // Effects flagged hidden or lacking an icon start out excluded.
                // IncludeCodexOverride is checked last and still lists them, even without an icon.
                if(effect.hidden || effect.icon == null) // if this checkbox is checked or there is no icon assigned
                    showStatus = false;
                if(effect.tags.Contains("NoCodex")){
                    showStatus = false;
                }
                if(effect.tags.Contains("IncludeCodexOverride")){
                    showStatus = true;
                }
                if(showStatus){
                    var state = slot.statusEffectCodex.GetState(effect.id);
                    allEntries.Add(new CodexStatusEffectItem.EffectData(){effect=effect, state=state});
                }
            }
            // Sorts by display name, treating null as empty, using string.Compare's culture-aware
            // ordering.
            allEntries.Sort((x,y)=>string.Compare(x.effect?.Name ?? "",y.effect?.Name ?? ""));
            itemList.SetData<CodexStatusEffectItem.EffectData>(allEntries, -1);
        }
        
    }
}
