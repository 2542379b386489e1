/*
 * Lays out a unit's visible status effects as a grid of icons. Icon instances are pooled and
 * reused, and a final "more" icon is added when the effects exceed currentLimit. FillForUnit
 * collects the non-hidden effects and shows up to currentLimit of them, or currentLimit - 1 plus
 * the more icon. It then disables the unused icons and positions the rest in rows going downward,
 * centered horizontally.
 */
using System;
using System.Collections.Generic;
using NorviVan;
using UnityEngine;
using static NorviVan.Expression;

namespace NorviVan
{
    /// <summary>
    /// MonoBehaviour that handles showing an array of status effects in a grid
    /// </summary>
    public class UnitStatusEffectDisplay : MonoBehaviour
    {
        public Vector2Int size;
        public Vector2Int spacing;
        public StatusEffectIcon effectPrefab;

        public StatusEffectIcon moreEffects;

        public int defaultLimit = 5;
        public int currentLimit = 5;

        public Vector2Int maxCount;

        /// <summary>
        /// The pool only grows; icons beyond the current count are disabled rather than destroyed.
        /// </summary>
        List<StatusEffectIcon> effectIcons = new();

        /// <summary>
        /// Cleared and refilled on each call, and handed to the more icon by reference.
        /// </summary>
        List<StatusEffect> displayStatusEffects = new();

        public void FillForUnit(CombatUnit unit)
        {
            displayStatusEffects.Clear();

            //Collect valid status effects
            foreach (var (statusId, statusEffect) in unit.statusEffect.items)
            {
                if (statusEffect.config.hidden)
                {
                    continue;
                }
                displayStatusEffects.Add(statusEffect);
            }

            //prepare count
            int count = currentLimit;
            bool showMore = false;
            // For example, with a limit of 5 and 7 effects, 4 icons are drawn plus the more icon,
            // which reports 7 - 4 = 3.
            if (displayStatusEffects.Count > currentLimit)
            {
                count = currentLimit - 1;
                showMore = true; //have more effects, show extra icon
            }

            //Update/create icons
            int countEffects = 0;
            for (int i = 0; i < displayStatusEffects.Count && i < count; i++)
            {
                StatusEffectIcon icon = null;
                if (i >= effectIcons.Count)
                {
                    icon = Instantiate(effectPrefab, Vector3.zero, Quaternion.identity, transform);
                    effectIcons.Add(icon);
                }
                else
                {
                    icon = effectIcons[i];
                }
                icon.gameObject.SetActive(true);
                icon.Show(displayStatusEffects[i]);
                countEffects++;
            }

            //Disable unused icons
            for (int i = countEffects; i < effectIcons.Count; i++)
            {
                effectIcons[i].gameObject.SetActive(false);
            }

            if (showMore)
            {
                countEffects += 1; //+1 for the more effect
            }

            //Draw in grid
            int xCount = countEffects < maxCount.x ? countEffects : maxCount.x; //count per line
            // The rows needed are ceil(countEffects / xCount). If they exceed maxCount.y, the grid
            // switches to two rows' worth per line. For example, 5 icons with maxCount (2, 2) need
            // 3 rows, so xCount becomes 3. With no icons, xCount is 0 and nothing is placed.
            if (xCount > 0 && (countEffects + xCount - 1) / xCount > maxCount.y) //If more than available space, count has to be higher
            {
                xCount = (countEffects + 1) / 2;
            }

            int totalWidth = xCount * size.x + (xCount - 1) * spacing.x;

            for (int i = 0; i < countEffects; i++)
            {
                // Indices below count use pooled icons; the only index that reaches count is the
                // more icon.
                StatusEffectIcon icon = (i < count) ? effectIcons[i] : moreEffects; //the last (more) Icon will always be last
                int y = i / xCount;
                int x = i % xCount;

                // On side 0, rows after the first are mirrored against maxCount.x rather than
                // xCount. For example, with maxCount.x 4, x 0 becomes 3.
                if (y > 0 && unit.side == 0) //mirror icons if we are ally unit
                {
                    x = maxCount.x - 1 - x;
                }

                // Centers each row using integer math. For example, with size 16, spacing 2 and
                // xCount 3, totalWidth is 52, so the first icon sits at 0 - 26 + 8 = -18.
                icon.transform.localPosition = new Vector3(x * (size.x + spacing.x) - totalWidth / 2 + size.x / 2, -y * (size.y + spacing.y) - size.y / 2 - 1, 0);
            }

            if (showMore)
            {
                moreEffects.gameObject.SetActive(true);
                // Skips currentLimit - 1 entries, which equals count, the number of effects
                // already drawn as separate icons.
                moreEffects.ShowMore(displayStatusEffects, currentLimit-1);
            }
            else
            {
                moreEffects.gameObject.SetActive(false);
            }
        }
    }
}
