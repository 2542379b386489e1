/*
 * Static combat helpers, each marked with ScriptRootFunction, that scripts call to read and change
 * a running CombatRunner: status counters, the turn timeline, pending ability targets, damage,
 * stats and session data. Parameters marked ImplicitArg are filled from the calling script's
 * environment, and the rest come from the script. The timeline helpers share one pipeline: collect
 * TimelineShiftEntry objects, compute each entry's tick delta, announce the deltas through
 * SendTimelineShiftEvents so handlers can cancel or change them, then apply them with
 * ShiftListOfTimelineEvents. The redirect helpers walk every pending Coroutine event, rewrite call
 * targets through RedirectSingleCall, and ask the runner to recalculate ability targets once at
 * the end if anything changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static NorviVan.Expression;
using UnityEngine;

namespace NorviVan
{
    public static class CombatScriptExtra
    {
        [ScriptRootFunction]
        public static void BlinkStatusEffect([ImplicitArg] CombatRunner combat,
            [ImplicitArg] StatusEffect statusEffect)
        {
            // The message carries only the effect; null is passed as the first SendEvent argument
            // instead of a unit.
            var msg = new StatusEffectBlinkMessage();
            msg.effect = statusEffect;
            combat.events.SendEvent(null, msg);
        }

        [ScriptRootFunction]
        public static void SetCurrentArtifactCounter([ImplicitArg] CombatRunner combat,
            [ImplicitArg] StatusEffect statusEffect, [ImplicitArg] EvalContext context, int amount)
        {
            // Falls back to the global systems owner with a null unit when the context holds no
            // CombatUnit under "effectTarget", including when the variable is missing or holds
            // another type.
            RegisteredCallbacks status = combat.globalSystems;
            CombatUnit focused = context.variables.GetValueOrDefault("effectTarget") as CombatUnit;
            if (focused != null)
            {
                status = focused.statusEffect;
            }

            // The counter is keyed by the calling effect's own config ID, so a script can only set
            // the counter of the effect that runs it.
            combat.SetObjStatusAmount(status, focused, statusEffect.config.ID, amount, true);
        }

        [ScriptRootFunction]
        public static void SetGlobalArtifactAmount([ImplicitArg] CombatRunner combat, [ImplicitArg] EvalContext context,
            string id,
            int amount)
        {
            // Always writes to the global systems owner with a null unit, whatever the calling
            // context holds.
            combat.SetObjStatusAmount(combat.globalSystems, null, id, amount, true);
        }

        [ScriptRootFunction]
        public static void AddCurrentArtifactCounter([ImplicitArg] CombatRunner combat,
            [ImplicitArg] StatusEffect statusEffect, [ImplicitArg] EvalContext context, int amount = 1)
        {
            // Picks the owner the same way as SetCurrentArtifactCounter: the "effectTarget" unit
            // if present, else the global systems.
            RegisteredCallbacks status = combat.globalSystems;
            CombatUnit focused = context.variables.GetValueOrDefault("effectTarget") as CombatUnit;
            if (focused != null)
            {
                status = focused.statusEffect;
            }
            // Zero goes down the add path. A negative amount is flipped and reduces the effect
            // instead, e.g. -3 calls ReduceObjEffect with 3.
            if (amount >= 0)
            {
                combat.AddObjStatusEffect(status, focused, statusEffect.config.ID, null, amount);
            }
            else
            {
                combat.ReduceObjEffect(status, focused, statusEffect, -amount);
            }
        }

        [ScriptRootFunction]
        public static void Maneuvering([ImplicitArg] CombatRunner runner, AbilityInvocation call)
        {
            // Every UnitTurn and Coroutine event on the timeline is collected, whatever its unit
            // or side.
            List<TimelineShiftEntry> itemsToModify = new List<TimelineShiftEntry>();
            foreach (var entry in runner.Timeline)
            {
                if (entry.Value.type == TimelineEvent.Type.UnitTurn || entry.Value.type == TimelineEvent.Type.Coroutine)
                {
                    itemsToModify.Add(new()
                    {
                        moment = entry.Key,
                        ev = entry.Value,
                        amount = 0
                    });
                }
            }

            // lastTick ends as the largest tick among the collected entries, or stays -1 when
            // nothing was collected.
            long lastTick = -1;
            foreach (var shift in itemsToModify)
            {
                if (lastTick < shift.moment.tick)
                {
                    lastTick = shift.moment.tick;
                }
            }

            // Returns without changes when the timeline has no turns or coroutines, or when the
            // latest one is not after tick 0.
            if (lastTick <= 0)
            {
                return;
            }

            foreach (var shift in itemsToModify)
            {
                // The delta is CurrentTick + lastTick - 2 * tick, so each event moves to
                // CurrentTick + lastTick - tick and the order inside [CurrentTick, lastTick] is
                // mirrored. With CurrentTick 10 and lastTick 30, an event at 14 gets +12 and moves
                // to 26, and the event at 30 gets -20 and moves to 10.
                long tick = runner.CurrentTick - shift.moment.tick + lastTick - shift.moment.tick;
                shift.amount = tick;
            }

            // Listeners may cancel or change deltas here, and cancelled units' entries are dropped
            // before any shift is applied.
            SendTimelineShiftEvents(runner, itemsToModify);

            // One shift group is shared by every shift of this call and by the wait-time change
            // below, so they travel together through the runner.
            var shiftGroup = new CombatRunner.TimelineShiftGroup();
            CombatUnit shifter = call?.user;
            ShiftListOfTimelineEvents(runner, itemsToModify, shifter, shiftGroup);
            // If the shifter's turn is in progress, its wait is set to the distance to the old
            // last tick, putting it at the end of the mirrored window.
            if (runner.CurrentTurnEvent?.unit == shifter)
            {
                runner.SetCurrentTurnWaitTime((int)lastTick - runner.CurrentTick, shifter, shiftGroup);
            }
        }

        /// <summary>
        /// Fires one TimeLineShiftEvent per entry at the entry's unit. Handlers may set canceled or
        /// rewrite amount, and the rewritten amount is stored back into the entry.
        /// </summary>
        internal static void SendTimelineShiftEvents(CombatRunner runner, List<TimelineShiftEntry> itemsToModify)
        {
            // A single event object is reused for every entry, so every field is reset before each
            // send.
            var timeLineShiftEvent = new TimeLineShiftEvent();

            // Per unit, records whether a handler cancelled. A key present with false means the
            // unit was already announced once.
            Dictionary<CombatUnit, bool> cancelled = new();
            foreach (var shift in itemsToModify)
            {
                // After a unit is cancelled, its later entries are skipped without sending.
                if (cancelled.GetValueOrDefault(shift.ev.unit)
                   ) continue;
                {
                    timeLineShiftEvent.unit = shift.ev.unit;
                    timeLineShiftEvent.call = shift.ev.call;
                    // first is true only for the unit's first announced entry in this batch,
                    // because any entry sent before adds the unit as a key.
                    timeLineShiftEvent.first = !cancelled.ContainsKey(timeLineShiftEvent.unit);
                    timeLineShiftEvent.canceled = false;
                    timeLineShiftEvent.amount = shift.amount;
                    runner.events.SendEvent(timeLineShiftEvent.unit, timeLineShiftEvent);
                    cancelled[timeLineShiftEvent.unit] = timeLineShiftEvent.canceled;
                    shift.amount = timeLineShiftEvent.amount;
                }
            }

            // Cancelling removes all of that unit's entries, including ones announced before the
            // cancel.
            itemsToModify.RemoveAll(item => cancelled.GetValueOrDefault(item.ev.unit));
        }

        /// <summary>
        /// Applies each remaining entry's delta in list order. The long amount is cast to int for
        /// the runner.
        /// </summary>
        internal static void ShiftListOfTimelineEvents(CombatRunner runner, List<TimelineShiftEntry> itemsToModify,
            CombatUnit shifter, CombatRunner.TimelineShiftGroup shiftGroup)
        {
            foreach (var shift in itemsToModify)
            {
                runner.ShiftTimelineEvent(shift.moment, shift.ev, (int)shift.amount, shifter, shiftGroup);
            }
        }

        [ScriptRootFunction]
        public static void RandomizeTimeline([ImplicitArg] CombatRunner runner, AbilityInvocation call)
        {
            List<TimelineShiftEntry> itemsToModify = new List<TimelineShiftEntry>();
            foreach (var entry in runner.Timeline)
            {
                if (entry.Value.type == TimelineEvent.Type.UnitTurn || entry.Value.type == TimelineEvent.Type.Coroutine)
                {
                    // Unlike Maneuvering, only events whose unit is among the call's targets are
                    // collected.
                    if (call.targets.Contains(entry.Value.unit))
                    {
                        itemsToModify.Add(new()
                        {
                            moment = entry.Key,
                            ev = entry.Value,
                            amount = 0
                        });
                    }
                }
            }

            long lastTick = -1;
            foreach (var shift in itemsToModify)
            {
                if (lastTick < shift.moment.tick)
                {
                    lastTick = shift.moment.tick;
                }
            }

            // Returns when no targeted turn or coroutine exists, or when the latest is not after
            // tick 0.
            if (lastTick <= 0)
            {
                return;
            }

            foreach (var shift in itemsToModify)
            {
                // Each event gets a fresh random destination of CurrentTick plus a random offset
                // from runner.random between 0 and lastTick - CurrentTick, and the delta is that
                // destination minus its current tick. Entries for the same unit draw
                // independently.
                long tick = runner.CurrentTick + runner.random.Range(0, (int)lastTick - runner.CurrentTick) - shift.moment.tick;
                shift.amount = tick;
            }

            // Announcement and cancellation work as in Maneuvering, but no wait-time change is
            // made for the shifter's current turn.
            SendTimelineShiftEvents(runner, itemsToModify);

            var shiftGroup = new CombatRunner.TimelineShiftGroup();
            CombatUnit shifter = call?.user;
            ShiftListOfTimelineEvents(runner, itemsToModify, shifter, shiftGroup);
        }

        [ScriptRootFunction]
        public static bool PreparingAbility([ImplicitArg] CombatRunner runner, CombatUnit unit)
        {
            // Returns true as soon as any Coroutine event belongs to the unit. UnitTurn events are
            // ignored.
            foreach (var entry in runner.Timeline)
            {
                if (entry.Value.type == TimelineEvent.Type.Coroutine)
                {
                    if (entry.Value.unit == unit)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        [ScriptRootFunction]
        public static int FriendlyCount([ImplicitArg] CombatRunner combat, CombatUnit target, bool includAll = false)
        {
            // A null target counts as 0 units instead of reaching UnitsAtSide.
            if (target == null)
                return 0;

            // Counts units on the target's side, which can include the target itself. includAll is
            // passed through to UnitsAtSide as given.
            return combat.UnitsAtSide(target.side, includAll);
        }

        [ScriptRootFunction]
        public static void SetAbilityDelay(CombatUnit unit, int deltaTime)
        {
            if (unit == null)
            {
                return;
            }

            // Overwrites tickWait with the value given rather than adding to it.
            unit.tickWait = deltaTime;
        }

        [ScriptRootFunction]
        public static void UseAbilityWithTarget([ImplicitArg] CombatRunner runner, CombatUnit unit, string abilityId, long? amount,
            CombatUnit target)
        {
            // Nothing happens if either unit is null. A single target is wrapped in a one-item
            // list and handled like the multi-target form.
            if (unit == null || target == null)
                return;
            List<CombatUnit> targets = new();
            targets.Add(target);

            UseAbilityWithTargets(runner, unit, abilityId, amount, targets);
        }

        [ScriptRootFunction]
        public static void ScheduleAbilityWithTarget([ImplicitArg] CombatRunner runner, CombatUnit unit, string abilityId, long? amount, CombatUnit target,
            long? delay)
        {
            if (unit == null || target == null)
                return;
            List<CombatUnit> targets = new();
            targets.Add(target);

            // A null amount leaves the expression null, so DoMove receives no amount override.
            Expression amountExpr = null;
            if (amount != null)
            {
                amountExpr = new Expression(amount.Value);
            }
            // A null delay becomes -1, the same value UseAbilityWithTargets always passes, so a
            // call without a delay matches the immediate form.
            runner.DoMove(unit, abilityId, false, true, (int)delay.GetValueOrDefault(-1), amountExpr, targets);
        }

        [ScriptRootFunction]
        public static void UseAbilityWithTargets([ImplicitArg] CombatRunner runner, CombatUnit unit, string abilityId, long? amount, List<CombatUnit> targets)
        {
            // Null or empty target lists are ignored, so DoMove always gets at least one target.
            if (unit == null || targets == null || targets.Count == 0)
                return;

            Expression amountExpr = null;
            if (amount != null)
            {
                amountExpr = new Expression(amount.Value);
            }
            runner.DoMove(unit, abilityId, false, true, -1, amountExpr, targets);
        }

        [ScriptRootFunction]
        public static void DistributeDamage([ImplicitArg] CombatRunner runner, List<CombatUnit> targets, long amount)
        {
            // Does nothing for null or empty targets or a non-positive amount, so the division
            // below never divides by zero.
            if (targets == null || targets.Count == 0 || amount <= 0)
                return;

            // Integer division splits the amount evenly and the remainder goes to one target. For
            // 10 over 3 targets, each gets 3 and one randomly chosen target gets 4.
            int amountPerTarget = (int)amount / targets.Count;
            int remainderDamage = (int)amount % targets.Count;
            
            // The remainder target comes from UnityEngine.Random, not from runner.random as
            // RandomizeTimeline uses.
            int remainderTarget = UnityEngine.Random.Range(0, targets.Count);

            for (int i = 0; i < targets.Count; i++)
            {
                int targetDamage = amountPerTarget;

                if (i == remainderTarget)
                {
                    targetDamage += remainderDamage;
                }

                // Each target is damaged in list order. When amount is smaller than the count,
                // every target except the remainder one gets 0.
                runner.DamageUnit(targets[i], targetDamage);
            }
        }
        
        [ScriptRootFunction]
        public static void DistributeDamageToRow([ImplicitArg] CombatRunner runner, int side, int row, long amount)
        {
            // Only sides 0 and 1 and rows 0 and 1 are accepted. Anything else does nothing.
            if (side < 0 || side > 1 || row < 0 || row > 1 || amount <= 0)
                return;

            List<CombatUnit> targets = runner.field.GetUnitsInRow(side, row);

            DistributeDamage(runner, targets, amount);
        }
        
        [ScriptRootFunction]
        public static void DistributeDamageToColumn([ImplicitArg] CombatRunner runner, int side, int column, long amount)
        {
            // Same bounds as the row form: sides and columns 0 or 1 only.
            if (side < 0 || side > 1 || column < 0 || column > 1 || amount <= 0)
                return;

            List<CombatUnit> targets = runner.field.GetUnitsInColumn(side, column);

            DistributeDamage(runner, targets, amount);
        }
        
        [ScriptRootFunction]
        public static void DistributeDamageToOtherRow([ImplicitArg] CombatRunner runner, CombatUnit unit, long amount)
        {
            if (unit == null || amount <= 0)
                return;
            
            // The x component of the unit's grid position is used as its row here.
            Vector2Int position = runner.field.GetUnitsGridPosition(unit).Position;
            
            // (x + 1) % 2 flips row 0 to 1 and row 1 to 0. The damage lands on the unit's own
            // side.
            int oppositeRow = (position.x + 1) % 2;
            
            List<CombatUnit> targets = runner.field.GetUnitsInRow(unit.side, oppositeRow);

            DistributeDamage(runner, targets, amount);
        }
        
        [ScriptRootFunction]
        public static void DistributeDamageToOtherColumn([ImplicitArg] CombatRunner runner, CombatUnit unit, long amount)
        {
            if (unit == null || amount <= 0)
                return;
            
            // The y component of the unit's grid position is used as its column.
            Vector2Int position = runner.field.GetUnitsGridPosition(unit).Position;
            
            // Flips column 0 and column 1 the same way the row form flips rows.
            int oppositeColumn = (position.y + 1) % 2;
            
            List<CombatUnit> targets = runner.field.GetUnitsInColumn(unit.side, oppositeColumn);

            DistributeDamage(runner, targets, amount);
        }
        
        
        [ScriptRootFunction]
        public static void DistributeDamageToTeam([ImplicitArg] CombatRunner runner, int side, long amount)
        {
            // Only sides 0 and 1 are accepted, and the amount is split across every unit
            // GetUnitsInTeam returns for that side.
            if (side < 0 || side > 1 || amount <= 0)
                return;

            List<CombatUnit> targets = runner.field.GetUnitsInTeam(side);

            DistributeDamage(runner, targets, amount);
        }

        [ScriptRootFunction]
        public static bool UnitsHaveStatusEffect([ImplicitArg] CombatRunner runner, List<CombatUnit> units,
            string statusEffect)
        {
            // True only if every unit has a nonzero amount of the effect. An empty list returns
            // true.
            foreach (var unit in units)
            {
                if (unit.StatusAmount(statusEffect) == 0)
                {
                    return false;
                }
            }

            return true;
        }

        [ScriptRootFunction]
        public static bool UnitsHaveStatusEffects([ImplicitArg] CombatRunner runner, List<CombatUnit> units,
            string filter)
        {
            // Every unit must hold every effect in the filter. An empty list returns true.
            foreach (var unit in units)
            {
                if (!UnitHaveStatusEffects(runner, unit, filter))
                {
                    return false;
                }
            }

            return true;
        }

        [ScriptRootFunction]
        public static bool UnitHaveStatusEffects([ImplicitArg] CombatRunner runner, CombatUnit unit,
            string filter)
        {
            // The filter is split on commas and each piece is used exactly as split, with no
            // trimming. For "a,b" both "a" and "b" must be nonzero.
            var arr = filter.Split(",");

            for (int i = 0; i < arr.Length; i++)
            {
                if (unit.StatusAmount(arr[i]) == 0)
                {
                    return false;
                }
            }

            return true;
        }
        
        [ScriptRootFunction]
        public static bool AnyUnitHaveStatusEffect([ImplicitArg] CombatRunner runner, List<CombatUnit> units,
            string statusEffect)
        {
            // True if at least one unit has a positive amount. An empty list returns false.
            foreach (var unit in units)
            {
                if (unit.StatusAmount(statusEffect) > 0)
                {
                    return true;
                }
            }

            return false;
        }

        [ScriptRootFunction]
        public static long UnitCountWithStatusEffect([ImplicitArg] CombatRunner runner, List<CombatUnit> units,
            string statusEffect, int minAmount = 1)
        {
            long result = 0;
            foreach (var unit in units)
            {
                // A unit counts when its amount is at least minAmount. With the default of 1, any
                // unit holding the effect counts.
                if (unit.StatusAmount(statusEffect) >= minAmount)
                {
                    result++;
                }
            }

            return result;
        }
        
        [ScriptRootFunction]
        public static long UnitCountWithTag([ImplicitArg] CombatRunner runner, int side,
            string tag)
        {
            long result = 0;
            foreach (var unit in runner.units)
            {
                if (unit.SideMatches(side))
                {
                    // Units with no config or no tags never count.
                    if (unit.config?.tags?.Contains(tag) == true)
                    {
                        result++;
                    }
                }
            }

            return result;
        }
        
        /// <summary>
        /// Returns how many units on the side have a config id in names, not a yes or no. A unit
        /// with no config passes a null id to the Contains check.
        /// </summary>
        [ScriptRootFunction]
        public static long HaveAnyOfUnits([ImplicitArg] CombatRunner runner, int side,
            string[] names)
        {
            long result = 0;
            foreach (var unit in runner.units)
            {
                if (unit.SideMatches(side))
                {
                    if (names.Contains(unit.config?.id))
                    {
                        result++;
                    }
                }
            }

            return result;
        }

        [ScriptRootFunction]
        public static long TotalStatusAmount([ImplicitArg] CombatRunner runner, string statusEffect,
            int team = -1)
        {
            // Sums the effect's amount over every unit whose side matches team. The default team
            // of -1 is passed to SideMatches like any other value.
            long count = 0;
            foreach (var unit in runner.units)
            {
                if (unit.SideMatches(team))
                {
                    count += unit.StatusAmount(statusEffect);
                }
            }

            return count;
        }

        [ScriptRootFunction]
        public static long FocusCandidates([ImplicitArg] CombatRunner runner, int focusNeed, int team,
            int ticksUntilTurn)
        {
            long count = 0;
            foreach (var unit in runner.units)
            {
                if (unit.SideMatches(team))
                {
                    // A unit counts when 4 minus its unspent focus is below focusNeed and its next
                    // turn is more than ticksUntilTurn away. With 1 unspent focus and focusNeed 4,
                    // 3 < 4 holds.
                    if (4 - UnspentFocus(runner, unit) < focusNeed && runner.NextTurnTickRelative(unit) > ticksUntilTurn)
                    {
                        count++;
                    }
                }
            }

            return count;
        }

        [ScriptRootFunction]
        public static long UnitsWithLowHealth([ImplicitArg] CombatRunner runner, int team,
            int maxhealth)
        {
            long count = 0;
            foreach (var unit in runner.units)
            {
                if (unit.SideMatches(team))
                {
                    // The "cw.protection" status amount is added to health before the comparison,
                    // so a unit with 5 health and 3 of it passes maxhealth 8.
                    if (unit.health + unit.StatusAmount("cw.protection") <= maxhealth)
                    {
                        count++;
                    }
                }
            }

            return count;
        }

        [ScriptRootFunction]
        public static long AbilityCountPreparing([ImplicitArg] CombatRunner runner, int team, string abilityId)
        {
            long count = 0;
            // Counts pending Coroutine events that have an ability. Other event types are skipped.
            foreach (var (moment, ev) in runner.Timeline)
            {
                if (ev.type != TimelineEvent.Type.Coroutine)
                {
                    continue;
                }

                var abilityCall =ev.call;
                if (abilityCall?.ability == null)
                {
                    continue;
                }

                var unit = abilityCall.user;
                // A null user makes the check null rather than false, so calls with no user are
                // counted for any team.
                if (unit?.SideMatches(team) == false)
                {
                    continue;
                }

                var ability = abilityCall.ability;

                // A given abilityId must match exactly. With a null abilityId every ability counts
                // except those tagged "Helper".
                if (abilityId != null)
                {
                    if (ability.id != abilityId)
                    {
                        continue;
                    }
                } 
                else if (ability.tags.Contains("Helper")) {
                    continue;
                }
                
                count++;
            }

            return count;
        }
        
        [ScriptRootFunction]
        public static long AnyActionInTicks([ImplicitArg] CombatRunner runner, int team, int tickMin, int tickMax)
        {
            long count = 0;
            foreach (var (moment, ev) in runner.Timeline)
            {
                // Both bounds are inclusive and relative to the current tick. With tickMin 0 and
                // tickMax 5, events at CurrentTick through CurrentTick + 5 count.
                var delta = moment.tick - runner.CurrentTick;
                if (delta < tickMin || delta > tickMax)
                {
                    continue;
                }
                
                var unit = ev.unit;
                // Events with no unit pass the side check, because a null result is not false.
                if (unit?.SideMatches(team) == false)
                {
                    continue;
                }

                // Whether an event counts as an action is left entirely to the runner's IsAction.
                if (!runner.IsAction(ev))
                {
                    continue;
                }

                count++;
            }

            return count;
        }        
        
        [ScriptRootFunction]
        public static long AnyTurnInTicks([ImplicitArg] CombatRunner runner, int team, int tickMin, int tickMax)
        {
            long count = 0;
            foreach (var (moment, ev) in runner.Timeline)
            {
                var delta = moment.tick - runner.CurrentTick;
                if (delta < tickMin || delta > tickMax)
                {
                    continue;
                }
                
                var unit = ev.unit;
                if (unit?.SideMatches(team) == false)
                {
                    continue;
                }

                // Same window and side rules as AnyActionInTicks, but only UnitTurn events count.
                if (ev.type != TimelineEvent.Type.UnitTurn)
                {
                    continue;
                }

                count++;
            }

            return count;
        }

        [ScriptRootFunction]
        public static bool NamedEffectsContains([ImplicitArg] CombatRunner runner, string id)
        {
            return runner.data.NamedEffectsContains(id);
        }
        [ScriptRootFunction]
        public static NamedEffect GetNamedEffect([ImplicitArg] CombatRunner runner, string id)
        {
            return runner.data.GetNamedEffect(id);
        }
        [ScriptRootFunction]
        public static List<NamedEffect> NewNamedEffectList([ImplicitArg] CombatRunner runner, string ids)
        {
            List<NamedEffect> list = new List<NamedEffect>();
            // Ids are parsed by ExpressionFunctions.ExtractList. Any id that GetNamedEffect
            // resolves to null is dropped, so the list can be shorter than the input.
            foreach (var id in ExpressionFunctions.ExtractList(ids))
            {
                var named = GetNamedEffect(runner, id);
                if (named != null)
                {
                    list.Add(named);
                }
            }
            return list;
        }

        [ScriptRootFunction]
        public static string AmountDamageFormat([ImplicitArg] EvalContext context)
        {
            // Evaluates the context's AMOUNT expression as an int range with 0..0 as the fallback
            // range, and wraps the display text in a rich-text link and keyword style. Only the
            // link target differs from AmountFormat.
            return "<link=\"amount/Damage\"><style=kw>" +
                   new Expression("AMOUNT").EvalIntRange(context, new IntRange(0, 0), false).DisplayString() +
                   "</style></link>";
        }
        
        [ScriptRootFunction]
        public static string AmountFormat([ImplicitArg] EvalContext context)
        {
            return "<link=\"amount/Effect amount\"><style=kw>" +
                   new Expression("AMOUNT").EvalIntRange(context, new IntRange(0, 0), false).DisplayString() +
                   "</style></link>";
        }

        [ScriptRootFunction]
        public static CombatFiltersBuilder NewFiltersBuilder()
        {
            return new CombatFiltersBuilder();
        }

        [ScriptRootFunction]
        public static void RedirectTargetsVersusTargetToSelf([ImplicitArg] CombatRunner runner,
            CombatUnit newTarget, CombatUnit oldTarget, CombatFilters filters = null)
        {
            // Without an old target there is nothing to match, so it returns early.
            if (oldTarget == null)
                return;
            bool changed = false;
            foreach (var timelineEvent in runner.AllTimeLineEvents())
            {
                if (timelineEvent.type != TimelineEvent.Type.Coroutine || timelineEvent.call == null)
                {
                    continue;
                }

                var call = timelineEvent.call;
                // Only calls by units on the opposite side from oldTarget with at least one target
                // are considered.
                if (call.ability == null || call.user.side == oldTarget.side ||
                    call.targets.Count <= 0)
                {
                    continue;
                }

                // The check maps only oldTarget to newTarget and returns null for everything else,
                // which leaves other targets untouched.
                changed |= RedirectSingleCall(runner, call, newTarget, filters, t => t != oldTarget ? null : newTarget);
            }
            // Targets are recalculated once after all calls are rewritten, not after each call.
            if (changed)
                runner.RecalculateAllAbilityTargets();
        }

        /// <summary>
        /// Rewrites one call's targets in place and reports whether any changed. When check is
        /// given it decides the replacement per target, and a null result means keep the target.
        /// Without a check every eligible slot becomes newTarget.
        /// </summary>
        private static bool RedirectSingleCall(CombatRunner runner, AbilityInvocation call, CombatUnit newTarget, CombatFilters filters = null, 
            Func<CombatUnit, CombatUnit> check = null)
        {
            // Needs an ability and at least a replacement target or a check function.
            if (call?.ability == null || (newTarget == null && check == null))
                return false;

            bool changed = false;
            var ability = call.ability;

            // A filter whose tag check fails rejects the call. With no filter, the
            // null-conditional makes the comparison false, so nothing is rejected.
            if (filters?.TagCheck(ability.tags) == false)
            {
                return false;
            }
                
            // Abilities targeting relative to a base only have their first target rewritten, and
            // that slot alone decides the result.
            if (ability.targetingType.HasFlag(TargetingType.TargetRelBase))
            {
                if (check != null)
                {
                    // newTarget is overwritten by the check's answer, so the passed-in value is
                    // ignored whenever a check exists.
                    newTarget = check(call.targets[0]);
                }

                if (newTarget == null)
                    return false;

                call.targets[0] = newTarget;
                changed = true;
            } else if (ability.targetingType != TargetingType.All)
            {
                for (int i = 0; i < call.targets.Count; i++)
                {
                    if (check != null)
                    {
                        newTarget = check(call.targets[i]);
                    }

                    if (newTarget == null)
                    {
                        continue;
                    }

                    call.targets[i] = newTarget;
                    changed = true;
                }
            }

            return changed;
        }

        //always target self
        [ScriptRootFunction]
        public static void RedirectTargetsToSelf([ImplicitArg] CombatRunner runner,
            CombatUnit newTarget, CombatUnit attacker, CombatFilters filters = null)
        {
            // Both the attacker and the replacement are required, because RedirectSingleCall is
            // given no check here.
            if (attacker == null || newTarget == null)
                return;
            
            bool changed = false;
            foreach (var timelineEvent in runner.AllTimeLineEvents())
            {
                if (timelineEvent.type != TimelineEvent.Type.Coroutine || timelineEvent.call == null)
                {
                    continue;
                }

                var call =timelineEvent.call;
                // Only pending calls made by this attacker are touched, and each of their eligible
                // targets becomes newTarget.
                if (call.ability == null || call.user != attacker || call.targets.Count <= 0)
                {
                    continue;
                }

                changed |= RedirectSingleCall(runner, call, newTarget, filters);
            }

            if (changed)
                runner.RecalculateAllAbilityTargets();
        }

        [ScriptRootFunction]
        public static void RedirectToRow([ImplicitArg] CombatRunner runner, int side, int row)
        {
            // Holds the units in the two cells of the chosen row on the given side, indexed by
            // column. A cell is null when empty.
            CombatUnit[] potentialTargets = new CombatUnit[2];
            CombatUnit anyTarget = null;
            for (int j = 0; j < 2; j++)
            {
                potentialTargets[j] = runner.field.GetUnitInGridPosition(side, new Vector2Int(row, j));
                if (potentialTargets[j] != null)
                {
                    // anyTarget ends as the last occupied cell, column 1 if filled, and serves as
                    // the fallback when a column's cell is empty.
                    anyTarget = potentialTargets[j];
                }
            }

            // An empty row leaves nothing to redirect to.
            if (anyTarget == null)
                return;
            bool changed = false;
            foreach (var timelineEvent in runner.AllTimeLineEvents())
            {
                if (timelineEvent.type != TimelineEvent.Type.Coroutine || timelineEvent.call == null)
                {
                    continue;
                }

                var call =timelineEvent.call;
                // Only calls by units not on the protected side are rewritten.
                if (call.ability == null || call.user.side == side ||
                    call.targets.Count <= 0)
                {
                    continue;
                }

                if (RedirectSingleCall(runner, call, null, null, t =>
                    {
                        // Targets on other sides and targets already in the row are kept.
                        if (t.side != side)
                        {
                            return null;
                        }
                        
                        int tRow = runner.GetRow(t.position);
                        if (tRow == row)
                        {
                            return null;
                        }

                        // A target outside the row moves to the row unit in its own column, or to
                        // anyTarget if that cell is empty. A row-1 target in column 1 with that
                        // row's column 1 empty goes to the column-0 unit.
                        int col = runner.PositionToColRow(t.position).y;
                        var target = potentialTargets[col] ?? anyTarget;
                        return target;
                    }))
                {
                    changed = true;
                }
            }

            if (changed)
                runner.RecalculateAllAbilityTargets();
        }

        [ScriptRootFunction]
        public static void RedirectSwapColumns([ImplicitArg] CombatRunner runner, CombatFilters filters, int side)
        {
            bool changed = false;
            foreach (var timelineEvent in runner.AllTimeLineEvents())
            {
                if (timelineEvent.type != TimelineEvent.Type.Coroutine || timelineEvent.call == null)
                {
                    continue;
                }

                var call = timelineEvent.call;
                // Skips calls by the given side itself and calls with no ability or targets.
                if (call.ability == null ||  call.targets.Count <= 0 || call.user.side == side)
                {
                    continue;
                }

                if (RedirectSingleCall(runner, call, null, filters, t =>
                    {
                        // Only targets on the given side are swapped. Others are kept by returning
                        // null.
                        if (!t.SideMatches(side)) return null;
                        int col = runner.PositionToColRow(t.position).y;
                        // The column index flips 0 and 1, and is used only if the target has no
                        // partner in its row.
                        col = (col + 1) % 2;
                        // The unit sharing the target's row is preferred. Otherwise the first unit
                        // on the same side in the other column is taken, scanning runner.units in
                        // order.
                        var other = runner.field.GetOtherUnitInRow(t);
                        if (other == null)
                        {
                            foreach (var unit in runner.units)
                            {
                                if (unit.side == t.side && runner.PositionToColRow(unit.position).y == col)
                                {
                                    return unit;
                                }
                            }
                        }
                        // Returns null when the target is alone in both senses, which keeps the
                        // original target.
                        return other;
                    }))
                {
                    changed = true;
                }
            }
            if (changed)
                runner.RecalculateAllAbilityTargets();
        }



        [ScriptRootFunction]
        public static void SilhouetteMachinery([ImplicitArg] CombatRunner runner, CombatUnit user, string ability1, string ability2, string ability3)
        {
            // The three abilities are started with DoMove in argument order, all for the same
            // user.
            string[] abilities = new[] { ability1, ability2, ability3 };
            foreach (var ability in abilities)
            {
                runner.DoMove(user, ability);
            }
        }
            


        [ScriptRootFunction]
        public static void UpdateMachineryState([ImplicitArg] CombatRunner runner, CombatUnit user, int state)
        {
            foreach (var (moment, ev) in runner.Timeline)
            {
                var call = ev.call;
                // Only this user's pending calls of the "cw.machinery" ability are changed.
                if (call?.ability == null || call.user != user || call.ability.ID != "cw.machinery")
                    continue;

                CombatAbility.Type type = CombatAbility.Type.Attack;
                // State 0 gives Attack, 1 Other and 2 Debuff. Any other value keeps the Attack
                // default.
                switch (state)
                {
                    case 0: type = CombatAbility.Type.Attack; break;
                    case 1: type = CombatAbility.Type.Other; break;
                    case 2: type = CombatAbility.Type.Debuff; break;
                }

                // The type is written through ModifyAbility on each matching call, so the change
                // applies per call.
                call.ModifyAbility.type = type;
            }
        }
        
        [ScriptRootFunction]
        public static void ChangeRandomStats([ImplicitArg] CombatRunner runner, CombatUnit user, int statAmount,
            int byAmount, bool permanent  = false)
        {
            // Zero returns early. A negative count also changes nothing because the loop never
            // runs.
            if (statAmount == 0)
            {
                return;
            }

            Dictionary<string, int> changedStats = new Dictionary<string, int>();
            // Stats are drawn with repetition and repeats stack. With statAmount 3 and byAmount 2,
            // drawing A, B, A gives A +4 and B +2.
            for (int i = 0; i < statAmount; i++)
            {
                var stat = BaseStats.MAIN_STATS.GetRandom();

                if (changedStats.ContainsKey(stat))
                {
                    changedStats[stat] += byAmount;
                }
                else
                {
                    changedStats.Add(stat, byAmount);
                }
            }

            foreach (var changedStat in changedStats)
            {
                // Each picked stat receives one combined change. permanent is passed straight to
                // AddChange.
                user.stats.GetStat(changedStat.Key).AddChange(changedStat.Value, permanent);
            }
        }

        [ScriptRootFunction]
        public static string GetStatAbbreviation([ImplicitArg] CombatRunner runner, string name)
        {
            // TryGetValue leaves result null when the name has no short display name, so unknown
            // names return null.
            BaseStats.NAMES.SHORT_DISPLAY_NAMES.TryGetValue(name, out var result);
            return result;
        }

        [ScriptRootFunction]
        public static bool HasMostEffect([ImplicitArg] CombatRunner runner, CombatUnit target, string effect, bool bothSides = false, bool allowMultiple = true)
        {
            // Starting at -1 lets the first unit set most, since status amounts compared here are
            // at least 0 in any case the loop ends with a value.
            long most = -1;
            int count = 0;
            foreach (var unit in runner.units)
            {
                // Without bothSides only units on the target's side are compared.
                if (!bothSides)
                {
                    if (unit.side != target.side)
                        continue;
                }
                long amount = unit.StatusAmount(effect);
                // count tracks how many units share the current highest amount and is reset to 1
                // whenever a new highest is found.
                if (amount > most)
                {
                    most = amount;
                    count = 1;
                }
                else if (amount == most)
                {
                    count++;
                }
            }

            // With amounts 3, 3 and 1, most is 3 and count is 2. A target with 3 passes only when
            // allowMultiple is true.
            return target.StatusAmount(effect) == most && (allowMultiple || count <= 1);
        }

        [ScriptRootFunction]
        public static int PartyRoleCount([ImplicitArg] CombatRunner runner, Archetype role, int team)
        {
            int count = 0;
            foreach (var unit in runner.units)
            {
                if (unit.SideMatches(team))
                {
                    // Units with no config never match the role.
                    if (unit.config?.role == role)
                        count++;
                }
            }

            return count;
        }

        [ScriptRootFunction]
        public static void SetStatusEffectToAll([ImplicitArg] CombatRunner runner, string id, int team, int amount)
        {
            foreach (var unit in runner.units)
            {
                if (unit.SideMatches(team))
                {
                    // Sets, not adds, the amount on each unit whose side matches team.
                    runner.SetStatusAmount(unit, id, amount, true);
                }
            }
        }

        [ScriptRootFunction]
        public static int GetResourceValue(string key)
        {
            // Reads from the current profile session, not from combat state, so it needs no
            // runner.
            return Profile.GetSession().resources.GetResourceValue(key);
        }
        
        [ScriptRootFunction]
        public static void InterruptTagged([ImplicitArg] CombatRunner runner, string tag,
            bool speedupTurn, CombatUnit target, object reason=null)
        {
            // Matches are gathered first so the timeline is not changed while it is being
            // enumerated.
            List<(TimelineMoment, TimelineEvent)> toRemove = new();
            foreach (var (moment, ev) in runner.Timeline)
            {
                CombatAbility ability = ev.call?.ability;
                // Only events of the given target whose ability carries the tag are interrupted,
                // whatever the event type.
                if (ev.unit == target && ability != null && ability.tags.Contains(tag))
                {
                    toRemove.Add((moment, ev));
                }
            }

            foreach (var (moment, ev) in toRemove)
            {
                // Each event is removed from its moment, marked Interrupted with the reason, and
                // put back at the front of the timeline.
                runner.Timeline.Remove(moment);
                ev.call.state = AbilityInvocation.State.Interrupted;
                ev.call.failReason = reason;
                runner.AddTimelineEventFront(ev);
            }

            // Speeding up happens only when something was interrupted. The next turn is then
            // pulled back by its full relative distance, so it lands on the current tick.
            if (toRemove.Count > 0 & speedupTurn)
            {
                int tick = runner.NextTurnTickRelative(target);
                if (tick >= 0)
                {
                    runner.ShiftNextTurn(target, -tick);
                }
            }
        }
        
        [ScriptRootFunction]
        public static int GreenBlood([ImplicitArg] CombatRunner runner, CombatUnit target)
        {
            var tags = target?.config?.tags;
            // The "zombie" tag is checked first and wins over "inanimate". A null target, config
            // or tag list gives 0.
            if (tags?.Contains("zombie") == true)
            {
                return 1;
            }
            if (tags?.Contains("inanimate") == true)
            {
                return -1;
            }

            return 0;
        }
        
        [ScriptRootFunction]
        public static long UnspentFocus([ImplicitArg] CombatRunner runner, CombatUnit target)
        {
            if (target == null)
                return 0;
            // Activated focus beyond the total is clamped to 0. With 3 total and 5 activated, the
            // result is 0 instead of -2.
            return System.Math.Max(0, target.StatusAmount("cw.focus_total") -
                                      target.StatusAmount("cw.focus_activated"));
        }
        
        
		
        [ScriptRootFunction]
        public static bool IsPreview([ImplicitArg] CombatRunner combat, [ImplicitArg] EvalContext context)
        {
            // True only when the context defines a PREVIEW variable. Its value is never read, and
            // a null context or variable map gives false.
            return context?.variables?.ContainsKey("PREVIEW") == true;
        }
		
        [ScriptRootFunction]
        public static void SetStoryFlag(string id, long value)
        {
            // Sets the flag outright, adding it if absent and overwriting any earlier value.
            Profile.GetSession().storyFlags[id] = value;
        }
        
        /// <summary>
        /// One pending shift: the event, the moment it sits at, and its tick delta. As a class,
        /// writes to amount inside foreach loops change the entry held in the list.
        /// </summary>
        public class TimelineShiftEntry
        {
            internal TimelineMoment moment;
            internal TimelineEvent ev;
            internal long amount;
        }
    }
}
