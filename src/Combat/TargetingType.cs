/*
 * Targeting modes as bit flags. Bit 5 marks modes relative to a target, so TargetAndBehind is 32|1
 * = 33 and Target4Sides is 32|1|2|4|8 = 47. Multiple is 0, so no flag test can detect it.
 */
using System;

namespace NorviVan {
    public enum TargetingType {
        Multiple = 0,
        All = 1 << 0,
        Random = 1 << 1,

        TargetRelBase = 1 << 5,
        TargetAndBehind = TargetRelBase | 1 << 0,
        TargetUp = TargetRelBase | 1 << 1,
        TargetFront = TargetRelBase | 1 << 2,
        TargetDown = TargetRelBase | 1 << 3,
        TargetVertical = TargetUp | TargetDown,
        TargetHorizontal = TargetAndBehind | TargetFront,
        Target4Sides = TargetVertical | TargetHorizontal,
        Self = 1 << 6,
        Auto = 1 << 7
    }


}
