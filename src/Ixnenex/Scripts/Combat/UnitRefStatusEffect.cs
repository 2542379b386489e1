/*
 * Defines a status effect that remembers the unit that applied it, so one target can hold separate
 * instances of the same effect for each source unit. Add looks for the instance from the same
 * user: first the old effect passed in, then a scan of the target's items by config id. A match is
 * combined; otherwise a new instance tied to call.user is created.
 */
using System;
using System.Xml.Serialization;
using NorviVan;
using static NorviVan.Expression;

namespace NorviVan
{
    public class UnitRefStatusEffect : CommonStatusEffect
    {
        /// <summary>
        /// Assigned only in the constructor, so an instance stays tied to one source unit.
        /// </summary>
        CombatUnit otherUnit;

        public CombatUnit OtherUnit => otherUnit;

        public UnitRefStatusEffect(UnitRefStatusEffectConfig config, long amount, CombatUnit other, int tickApply) : base(config, amount, tickApply) {
            this.otherUnit = other;
        }
    }

    [Serializable]
    [XmlType("RefStatusEffect")]
    public class UnitRefStatusEffectConfig : CommonStatusEffectConfig {
        public override StatusEffect Add(RegisteredCallbacks target, long t0, long amount, StatusEffect someOldEffect = null, AbilityInvocation call = null)
        {
            // Without an invocation and its user there is no source to attach, so nothing is
            // created and the caller receives null.
            if (call == null || call.user == null)
            {
                return null;
            }
            UnitRefStatusEffect refEffect = null;
            if (this.combine && someOldEffect != null)
            {
                UnitRefStatusEffect otherEffect = null;
                // Fast path for when the old effect already belongs to this user.
                if (someOldEffect is UnitRefStatusEffect refOldEffect && refOldEffect.OtherUnit == call.user)
                {
                    otherEffect = refOldEffect;
                }
                else
                {
                    // Otherwise scans the target's entries with the same config id, and the first
                    // instance from the same user wins.
                    foreach (var item in target.items)
                    {
                        var itemId = item.Item1;
                        var itemEffect = item.Item2;
                        if (itemId == id)
                        {
                            if (itemEffect is UnitRefStatusEffect itemRefEffect)
                            {
                                if (itemRefEffect.OtherUnit == call.user)
                                {
                                    otherEffect = itemRefEffect;
                                    break;
                                }
                            }
                        }
                    }
                }
                if (otherEffect != null)
                {
                    refEffect = otherEffect;
                    refEffect.Combine(amount);
                }
            }
            // Reached when combining is off or no instance from this user exists.
            if (refEffect == null)
            {
                refEffect = new UnitRefStatusEffect(this, amount, call.user, (int)t0);
            }

            return refEffect;
        }
    }
}
