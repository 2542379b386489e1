/*
 * A registration handle that can unregister itself from a given ObserverEngine.
 */
namespace NorviVan {
    public interface EventRegistration {
        void Unregister(ObserverEngine events);
    }
}
