/*
 * Degrees of override: none, full replacement or modification.
 */
namespace NorviVan {
    public enum OverrideAmount {
        None,
        Replace,
        Modify
    }
}
