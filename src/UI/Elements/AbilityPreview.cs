/*
 * Event payload holding the ability invocation to preview.
 */
namespace NorviVan.UI {
    public struct AbilityPreview {
        public AbilityInvocation previewCall;
    }
}
