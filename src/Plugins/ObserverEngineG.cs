/*
 * Holds one process-wide ObserverEngine on a persistent singleton and exposes it statically;
 * EventsDontCreate reads currentInstance instead of instance, and both return null when there is
 * none, which makes SendEvent a no-op.
 */
namespace NorviVan{
    public class ObserverEngineG : PersistentSingleton<ObserverEngineG>{
        public static ObserverEngine Events {
            get {
                var inst = ObserverEngineG.instance;
                if(inst != null)
                    return inst.events;
                return null;
            }
        }
        public static ObserverEngine EventsDontCreate {
            get {
                var inst = ObserverEngineG.currentInstance;
                if(inst != null)
                    return inst.events;
                return null;
            }
        }

        public ObserverEngine events = new ObserverEngine();

        public static void SendEvent<T>(object sender, T data){
            Events?.SendEvent(sender, data);
        }
    }
}
