/*
 * Shows tooltips for links embedded in TextMeshPro text, both when the mouse enters a link and
 * when the extra navigation system selects one. Hover and Select both store the link's info and
 * call StartShow, and the base class then calls ShowHint. ShowHint turns the link ID into a
 * tooltip according to its prefix: a localized message, raw text, an amount breakdown from an
 * AbilityDescriptionPreviewEvent, a status effect description, or else the ID itself. While
 * enabled, the component answers ExtraNavigationStartEvent by registering one screen-space target
 * per line segment of every link.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Localization;
using UnityEngine.Localization.Components;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;
using static NorviVan.UI.ExtraNavigationSystem;

namespace NorviVan.UI
{
    [RequireComponent(typeof(TMPLinkMouseEvents))]
    public class GameTextHint : UIHintBase, ITMPLinkEventHandler, IExtraSelectables
    {
        public string tooltipName;
        public string tooltipDesc;
        
        public GameTextHintConfig config;

        /// <summary>
        /// Link that the next ShowHint call describes; OnLinkEnter or Select sets it before calling
        /// StartShow.
        /// </summary>
        TMP_LinkInfo linkInfo;

        /// <summary>
        /// When false, this text adds no targets to extra navigation, but mouse hover still shows
        /// tooltips.
        /// </summary>
        public bool enableExtraNavigation = true;
        public ExtraNavigationSystem.CommonOptions extraNavigation;
        /// <summary>
        /// Source of the breakdown for "amount/" links. When it is null, such links fall through to
        /// showing the whole link ID.
        /// </summary>
        public AbilityDescriptionPreviewEvent amountChanges;

        public void OnLinkEnter(TMPLinkEvent ev)
        {
            linkInfo = ev.link;
            StartShow();
        }

        public void OnLinkExit(TMPLinkEvent ev)
        {
            EndShow();
        }

        protected virtual void OnEnable()
        {
            ObserverEngineScene.Events.AddListener<ExtraNavigationStartEvent>(OnExtraNavigationStart);
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            // Null-conditional, so disabling when no event hub is present does not throw.
            ObserverEngineScene.EventsDontCreate?.RemoveListener<ExtraNavigationStartEvent>(OnExtraNavigationStart);
        }

        /// <summary>
        /// Returns the box of the link's first visible line segment, in the text's local
        /// coordinates. When paging is on, characters off the displayed page are skipped;
        /// pageNumber counts from zero while pageToDisplay counts from one, hence the +1. The width
        /// runs from the first character's bottom-left to the bottom-right of the last character on
        /// the same line. If no character is visible, an empty Rect comes back.
        /// </summary>
        Rect GetFirstLinkRect(TMP_LinkInfo linkInfo, TMP_Text text)
        {
            bool found = false;
            float x0 = 0, x1 = 0;
            float descender = 0, ascender = 0;
            for (int i = 0; i < linkInfo.linkTextLength; ++i)
            {
                int charIndex = linkInfo.linkTextfirstCharacterIndex + i;
                var charInfo = text.textInfo.characterInfo[charIndex];
                var lineIndex = charInfo.lineNumber;
                if (text.overflowMode == TextOverflowModes.Page && charInfo.pageNumber + 1 != text.pageToDisplay)
                {
                    continue;
                }
                if (!found)
                {
                    found = true;
                    x0 = charInfo.bottomLeft.x;
                    descender = charInfo.descender;
                    ascender = charInfo.ascender;
                    x1 = x0;
                }

                descender = Mathf.Min(descender, charInfo.descender);
                ascender = Mathf.Min(ascender, charInfo.ascender);

                x1 = charInfo.bottomRight.x;

                // Keeps extending while the next link character sits on the same line. Example: a
                // link "fire bolt" wrapped after "fire " returns only the box around "fire ".
                if (i + 1 != linkInfo.linkTextLength && lineIndex == text.textInfo.characterInfo[charIndex + 1].lineNumber)
                {
                    continue;
                }

                return new Rect(x0, descender, x1 - x0, ascender - descender);
            }
            return new Rect();
        }

        public override GameObject ShowHint()
        {
            // Link IDs are read as prefix and rest, split only at the first slash, so the rest may
            // contain further slashes. An ID with no slash is shown as it is.
            var link = linkInfo.GetLinkID();
            var rect = GetFirstLinkRect(linkInfo, GetComponent<TMPro.TMP_Text>());
            
            var split = link.Split("/", 2);
            if (split.Length == 2)
            {
                if (split[0] == "plainLoc")
                {
                    // The rest is a localization key, resolved through LocalizedMessage.
                    link = LocalizedMessage.GetMessage(split[1]);
                    return hint = TooltipEngine.current.ShowTextHint("", link, this, transform as RectTransform, true, config.normalTextHint, rect);
                }
                if (split[0] == "raw")
                {
                    // The rest is shown verbatim, using the compact hint prefab.
                    return hint = TooltipEngine.current.ShowTextHint("", split[1], this, transform as RectTransform, true, config.compactTextHint, rect);
                }
                
                // Builds two parallel columns with one line per entry: tooltip holds the labels
                // and values holds the numbers. Example: formula "2*STR" with a +25 percent change
                // gives labels "(2*STR) Base" and the effect name, and values of the initial
                // amount's display string and "+25%". The header shows the text after the slash.
                if (split[0] == "amount" && amountChanges != null)
                {
                    var tooltip = "";
                    var values = "";
                    if (amountChanges.amountFormula != null)
                    {
                        tooltip += "(";
                        tooltip += amountChanges.amountFormula;
                        tooltip += ") ";
                    }
                    tooltip += "Base";
                    values += amountChanges.initialAmount.DisplayString();
                    
                    foreach (var change in amountChanges.changes)
                    {
                        tooltip += "\n";
                        values += "\n";
                        // A change without a status effect still adds its line break, so its label
                        // line is blank and the columns stay aligned.
                        if (change.statusEffect != null)
                        {
                            tooltip += change.statusEffect.config.Name;
                        }
                        switch (change.type)
                        {
                            case AbilityDescriptionPreviewEvent.ChangeReason.ModificationType.Add:
                                values += $"{change.modification}";
                                break;
                            case AbilityDescriptionPreviewEvent.ChangeReason.ModificationType.Multiplier:
                                values += $"x{change.modification}";
                                break;
                            case AbilityDescriptionPreviewEvent.ChangeReason.ModificationType.Percent:
                                values += $"{change.modification:+#;-#}%";
                                break;
                            case AbilityDescriptionPreviewEvent.ChangeReason.ModificationType.Custom:
                                values += change.modificationString;
                                break;
                        }
                    }

                    // The tooltip object comes from the pool manager and is filled in before
                    // TooltipEngine shows it.
                    var dnt = IxnenexPoolManager.Create<DamageNumberTooltip>(config.damageNumberPrefab);
                    dnt.header.text = split[1];
                    dnt.leftText.text = values;
                    dnt.rightText.text = tooltip;

                    return hint = TooltipEngine.current.ShowHint(dnt.gameObject, this, transform as RectTransform, true, rect);
                }

                // The rest is a status effect ID. Unknown IDs, or effects missing a name or
                // description, show nothing and leave hint null.
                if (split[0] == "statusEffect")
                {
                    var effectId = split[1];
                    var effect = GameData.instance.combatData.StatusEffectById.GetValueOrDefault(effectId);
                    if (effect == null)
                    {
                        return hint = null;
                    }
                    // Expressions in the description are evaluated with the combat builtins, the
                    // effect's constants under "c" and the effect itself as "statusConfig".
                    var evalContext = new Expression.EvalContext(ExpressionRootVars.COMBAT_BUILTINS);
                    evalContext.Add("c", effect.constants);
                    evalContext.SetVar("statusConfig", effect);
                    var effectName = effect.Name;
                    var description = effect.description;
                    if (effectName != null && description != null)
                    {
                        return hint = TooltipEngine.current.ShowTextHint(effectName, description.GetLocalizedString(evalContext), this, transform as RectTransform, true, config.normalTextHint, rect);
                    }
                    return hint = null;
                }
            }
            
            // Fallback for unknown prefixes and slash-free IDs; it is also reached by "amount/"
            // links when amountChanges is unset.
            return hint = TooltipEngine.current.ShowTextHint("", link, this, transform as RectTransform, true, config.normalTextHint, rect);
        }

        /// <summary>
        /// Converts the local link rect to screen space through TooltipEngine. The link info is
        /// stored as the item's data so that Select can read it back.
        /// </summary>
        void AddWordLink(ExtraNavigationStartEvent ev, TMP_LinkInfo link, Rect rect)
        {
            var item = new NavReceiverItem();
            item.obj = this.transform as RectTransform;
            item.group = extraNavigation.group;
            item.selectable = this;
            item.rect = TooltipEngine.RectTransformToScreen(item.obj, rect);
            item.data = link;
            ev.interactables.Add(item);
        }

        /// <summary>
        /// Adds a navigation target for each line segment of each link, so a link wrapped over two
        /// lines gives two targets that show the same tooltip. Segment boxes follow the same
        /// geometry as GetFirstLinkRect, but the scan goes on past the first segment.
        /// </summary>
        void OnExtraNavigationStart(System.Object o, ExtraNavigationStartEvent ev)
        {
            if (!enableExtraNavigation)
            {
                return;
            }
            if (!extraNavigation.ShouldUse(ev))
            {
                return;
            }
            var tmp = GetComponent<TMPro.TMP_Text>();
            for (int li = 0; li < tmp.textInfo.linkCount; ++li)
            {
                var linkInfo = tmp.textInfo.linkInfo[li];
                bool found = false;
                float x0 = 0, x1 = 0;
                float descender = 0, ascender = 0;
                for (int i = 0; i < linkInfo.linkTextLength; ++i)
                {
                    int charIndex = linkInfo.linkTextfirstCharacterIndex + i;
                    var charInfo = tmp.textInfo.characterInfo[charIndex];
                    var lineIndex = charInfo.lineNumber;
                    if (tmp.overflowMode == TextOverflowModes.Page && charInfo.pageNumber + 1 != tmp.pageToDisplay)
                    {
                        continue;
                    }
                    if (!found)
                    {
                        found = true;
                        x0 = charInfo.bottomLeft.x;
                        descender = charInfo.descender;
                        ascender = charInfo.ascender;
                        x1 = x0;
                    }

                    descender = Mathf.Min(descender, charInfo.descender);
                    ascender = Mathf.Min(ascender, charInfo.ascender);

                    x1 = charInfo.bottomRight.x;

                    if (i + 1 != linkInfo.linkTextLength && lineIndex == tmp.textInfo.characterInfo[charIndex + 1].lineNumber)
                    {
                        continue;
                    }

                    var rect = new Rect(x0, descender, x1 - x0, ascender - descender);
                    AddWordLink(ev, linkInfo, rect);
                    // Reset so that the next line of the same link starts a new box at its first
                    // character.
                    found = false;
                }
            }
        }
        
        public void Deselect()
        {
            EndShow();
        }

        /// <summary>
        /// The cast relies on AddWordLink having stored a TMP_LinkInfo as the item's data.
        /// </summary>
        public void Select(NavReceiverItem target, ExtraNavigationSystem navSystem)
        {
            linkInfo = (TMP_LinkInfo)target.data;
            StartShow(true);
        }
    }

    /// <summary>
    /// Prefabs used by GameTextHint: normalTextHint for localized, status effect and fallback
    /// links, compactTextHint for raw links, and damageNumberPrefab for amount breakdowns.
    /// </summary>
    [CreateAssetMenu(fileName = "GameTextHintConfig", menuName = "NorviVan/GameTextTooltipConfig")]
    public class GameTextHintConfig : ScriptableObject
    {
        public GameObject normalTextHint;
        public GameObject compactTextHint;
        public DamageNumberTooltip damageNumberPrefab;
    }
}
