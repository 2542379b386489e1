/*
 * Dispatches typed events to listeners grouped by the type argument T, calling priority levels in
 * ascending order, then forwards each event to chained engines. A depth counter, bounded by the
 * optional recursion limit, stops nested sends, including sends that loop back through forward
 * targets.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace NorviVan{
    public class ObserverEngine{
        private class EventContainer<T>{
            public void SendEvent(object sender, T data){
                // Dispatch iterates a copy of the level list, so a handler adding a new priority
                // level mid-send does not break enumeration; that level only takes effect for
                // later sends.
                foreach (var elm in handlerList.ToList()){
                    elm.SendEvent(sender, data);
                }
            }

            /// <summary>
            /// Unsubscribes from every level; levels left empty stay in the list.
            /// </summary>
            public void RemoveListener(EventHandler<T> handler){
                foreach (var elm in handlerList){
                    elm.handler -= handler;
                }
            }

            /// <summary>
            /// Levels stay sorted ascending by priority. Example: with levels 50 and 100, priority
            /// 75 stops at index 1 and inserts a new level there, while priority 100 joins the
            /// existing level.
            /// </summary>
            public void AddListener(EventHandler<T> handler, int priority){
                // Look for an existing slot
                int idx = 0;
                for(;idx < handlerList.Count; idx++){
                    if(handlerList[idx].priority >= priority){
                        break;
                    }
                }
                if(idx < handlerList.Count && handlerList[idx].priority == priority){
                    handlerList[idx].handler += handler;
                    return;
                }

                // we couldn't find an existing priority. Make a new priority level
                var newL = new HandlerLevel();
                newL.priority = priority;
                handlerList.Insert(idx, newL);

                newL.handler += handler;

            }

            private class HandlerLevel{
                public int priority;
                public event EventHandler<T> handler;
                public void SendEvent(object sender, T data){
                    handler?.Invoke(sender, data);
                }
            }
            private List<HandlerLevel> handlerList = new List<HandlerLevel>();
        }

        public const int DEFAULT_PRIORITY = 100;

        private int depth = 0;
    
        /// <summary>
        /// Zero or negative, as with the default -1, disables the depth check.
        /// </summary>
        private int MAX_DEPTH;
        public ObserverEngine(int recursion_limit = -1){
            MAX_DEPTH = recursion_limit;
        }

        private Dictionary<Type, object> listeners = new Dictionary<Type, object>();
        private List<ObserverEngine> chainedOutputs =  new List<ObserverEngine>();
        
        /// <summary>
        /// The handler is returned so a caller passing a lambda can keep it for RemoveListener.
        /// </summary>
        public EventHandler<T> AddListener<T>(EventHandler<T> handler, int? priority = null){
            //If null value, set to default
            var actual = (priority.HasValue)?priority.Value:DEFAULT_PRIORITY;

            object value;
            if(!listeners.TryGetValue(typeof(T), out value)){
                // if not exists, create new mapping.
                value = new EventContainer<T>();
                listeners.Add(typeof(T), value);
            }
            ((EventContainer<T>)value).AddListener(handler, actual);
            return handler;
        }

        public void RemoveListener<T>(EventHandler<T> handler){
            object value;
            if(!listeners.TryGetValue(typeof(T), out value)){
                // if not exists, abort.
                return;
            }
            ((EventContainer<T>)value).RemoveListener(handler);
        }

        // Special Condition: Things sent to this class will also be sent to forwarded events
        public void SendEvent<T>(object sender = null, T data = default){
            // Past the limit the event is dropped silently. Listeners are looked up by T as
            // written at the call, not by the runtime type of data.
            if(MAX_DEPTH > 0 && depth >= MAX_DEPTH)
                return;
            try{
                depth++;
                if(listeners.TryGetValue(typeof(T), out var container)){
                    ((EventContainer<T>)container).SendEvent(sender, data);
                }
                // Forward targets receive the event after local listeners and apply their own
                // depth limits.
                foreach(var elm in chainedOutputs){
                    elm.SendEvent(sender, data);
                }
            }
            finally{
                depth--;
            }
        }
        public void AddForwardTarget(ObserverEngine target){
            if(target == null)
                return;
            chainedOutputs.Add(target);
        }
        public void RemoveForwardTarget(ObserverEngine target){
            chainedOutputs.Remove(target);
        }
    }
}
