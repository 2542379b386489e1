using UnityEngine;

namespace NorviVan{
    // a global event handler, which will forward events to the active events handler.
    // this is useful to Scenes, by allowing the ObserverEngineS to
    // be loaded into the scene (from the Inspector),
    // and still be the primary receiver and sender of scene related events
    
    // It also allows us to send global to current scene, and vice/versa
    
    // NOTE: Make sure that the Gameplay Scene contains an object called "GameSceneMarker"
    public class ObserverEngineScene : SceneSingletonCreate<ObserverEngineScene>{
        /// <summary>
        /// Only one forward target is set. In a gameplay scene (marked by GameSceneMarker) it is
        /// SessionRuntime's events, otherwise the global engine. Events sent before Start are not
        /// forwarded.
        /// </summary>
        public void Start(){
            // forward to current handled object
            if(GameObject.Find("GameSceneMarker") != null){
                var ss = SessionRuntime.instance;
                events.AddForwardTarget(ss.events);
            }else if(ObserverEngineG.Events != null){
                events.AddForwardTarget(ObserverEngineG.Events);

            }
        }

        
        public ObserverEngine events = new ObserverEngine();
        
        public static ObserverEngine Events {
            get {
                var inst = ObserverEngineScene.instance;
                if(inst != null)
                    return inst.events;
                return null;
            }
        }
        public static ObserverEngine EventsDontCreate {
            get {
                var inst = ObserverEngineScene.instanceDontCreate;
                if(inst != null)
                    return inst.events;
                return null;
            }
        }

        /// <summary>
        /// Goes through instance, not instanceDontCreate. Does nothing when that gives no object.
        /// </summary>
        public static void SendEvent<T>(object sender = null, T data = default){
            Events?.SendEvent(sender, data);
        }
    }
}
