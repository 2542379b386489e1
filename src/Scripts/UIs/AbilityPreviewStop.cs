/*
 * Empty event type that is sent to end an ability preview.
 */
namespace NorviVan.UI{
    public class AbilityPreviewStop
    {
        
    }
}
