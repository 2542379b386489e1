/*
 * Codex tab for trinkets, which are artifacts with a status effect of the same id. OnEnable builds
 * a name-sorted list from game data and the save slot's trinket codex, then fills the detail panel
 * for the selection. Encountered entries show the effect's name, a localized description evaluated
 * against the effect's constants and config, and the big icon with a material chosen by the
 * artifact's rarity. Viewing one sets its read flag.
 */
using System.Collections.Generic;
using Crosstales;
using static NorviVan.Expression;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NorviVan.UI
{
    public class CodexTrinketTab : MonoBehaviour
    {
        public DataItemContainer itemList;
        public TMP_Text header;
        public TMP_Text description;
        public RectTransform contentContainer;
        public Image icon;

        public ArtifactsVisualConfig visualConfig;

        public List<CodexTrinketItem.TrinketData> allEntries;

        public void OnEnable(){
            RefreshItems();
            EntrySelectionChanged();
        }

        public void EntrySelectionChanged(){
            CodexTrinketItem.TrinketData trinketStats = (CodexTrinketItem.TrinketData)itemList.SelectedData;

            // A null selection gets the same placeholder, and the icon material is left as it was.
            if(trinketStats == null || !trinketStats.state.encountered){
                header.text = "???";
                description.text = "???";
                icon.enabled = false;
            }else{
                header.text = trinketStats.effect.Name;

                // Unlike the status effect tab, this context starts without the combat builtins.
                // Only "c" (when constants exist) and "statusConfig" are set.
                EvalContext context = new EvalContext(); 
                if(trinketStats.effect.constants!=null)
                    context.SetVar("c", trinketStats.effect.constants);
                context.SetVar("statusConfig", trinketStats.effect);
                description.text = trinketStats.effect.description?.GetLocalizedString(context) ?? "";
                icon.enabled = true;
                icon.sprite = SceneSingleton<ResourceManager>.instance.GetSprite(trinketStats.effect.bigIcon);
                ArtifactVisuals visual = visualConfig.GetVisuals(trinketStats.trinket.rarity);
                icon.material = visual.UIIconMaterial;
                trinketStats.state.read = true;
            }
        }

        void RefreshItems(){
            allEntries = new List<CodexTrinketItem.TrinketData>();
            SaveSlot slot = Profile.GetSaveSlot();
            var data = SingletonTemplate<GameData>.instance.combatData;
            foreach(var artifact in data.artifacts.items){
                // Artifacts with no matching status effect are skipped entirely, and no tag can
                // bring them back.
                var status = data.StatusEffectById.GetValueOrDefault(artifact.id);
                if(status != null){
                    bool showArtifact = true;
                    // game_modifier and NoCodex both exclude, but IncludeCodexOverride is checked
                    // last and wins over either.
                    if(status.tags.Contains("game_modifier")){
                        showArtifact = false;
                    }
                    if(status.tags.Contains("NoCodex")){
                        showArtifact = false;
                    }
                    if(status.tags.Contains("IncludeCodexOverride")){
                        showArtifact = true;
                    }
                    if(showArtifact){
                        var state = slot.trinketCodex.GetState(artifact.id);
                        allEntries.Add(new CodexTrinketItem.TrinketData(){trinket=artifact, effect=status, state=state});
                    }
                }
            }
            // Sorted by effect name, with a null name treated as empty.
            allEntries.Sort((x,y)=>string.Compare(x.effect?.Name ?? "",y.effect?.Name ?? ""));
            itemList.SetData<CodexTrinketItem.TrinketData>(allEntries, -1);
        }
        
    }
}
