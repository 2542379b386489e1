/*
 * Ways to pick a target among candidates, such as by health or by score.
 */
namespace NorviVan {
    public enum TargetPreference {
        Default,
        Random,
        MinHealth,
        MaxHealth,
        MinHealthP,
        MinScore,
        MaxScore,
        Enemy,
    }


}
