/*
 * Draws pooled arrows from each unit that used an ability to each of its other targets, based on
 * the combat timeline. Each call to show first returns the previous arrows to the pool, so only
 * one set is visible at a time.
 */
using NorviVan.UI;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NorviVan
{
public class AttackArrows : MonoBehaviour
{
    public GameObject attackArrow;
    private List<IArrow> displayedArrows = new List<IArrow>();

    public void ShowAll(UiCombatRun combat)
    {
        List<(CombatUnit, CombatUnit)> arrows = new List<(CombatUnit, CombatUnit)>();
        foreach (var (_, moment) in combat.Timeline)
        {
            // Only coroutine moments with a call whose user is not its main target count, and the
            // user is skipped inside the target list. Repeated pairs give repeated arrows.
            if (moment.type == TimelineEvent.Type.Coroutine &&
                moment.call != null && moment.call.user != moment.call.MainTarget)
            {
                foreach (var target in moment.call.targets)
                {
                    if (target != moment.call.user)
                    {
                        arrows.Add((moment.call.user, target));
                    }
                }
            }
        }
        ShowArrows(arrows, combat);
    }

    private void ShowArrows(List<(CombatUnit, CombatUnit)> arrows, UiCombatRun combat)
    {
        HideAll();
        foreach (var (source, target) in arrows)
        {
            if (source.ui == null || target.ui == null)
            {
                continue;
            }

            var arrow = IxnenexPoolManager.Create(attackArrow, Vector3.zero, Quaternion.identity, null);
            var ia = arrow.GetComponent<IArrow>();
            var srcPos = source.ui.transform.position;
            var trgPos = target.ui.transform.position;
            // Ends closer than about 0.03 units (a squared distance of 0.001) are skipped, so no
            // arrow is set up or tracked for that pair.
            if ((trgPos - srcPos).sqrMagnitude < 0.001f) // min threshold
            {
                continue;
            }

            ia.SetEnds(srcPos, trgPos);
            arrow.gameObject.SetActive(true);
            displayedArrows.Add(ia);
        }
    }

    public void HideAll()
    {
        foreach (IArrow arrow in displayedArrows)
        {
            IxnenexPoolManager.Return(arrow.gameObject);
        }
        displayedArrows.Clear();
    }
}
}
