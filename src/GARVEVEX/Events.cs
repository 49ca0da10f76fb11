/*
 * Keeps a static registry from event names to callback lists. on appends a callback and returns
 * its position in the list. fire calls each callback in registration order on the caller's thread,
 * and a thrown exception skips the rest.
 */
using System.Collections.Generic;

using Newtonsoft.Json;

namespace GARVEVEX {
    public class Events {
        public static Dictionary<string, List<EventCallback>> callbacks = new Dictionary<string, List<EventCallback>>();
        public delegate void EventCallback (object data);

        public static int on(string key, EventCallback callback) {
            if (!callbacks.ContainsKey(key)) {
                callbacks.Add(key, new List<EventCallback>());
            }

            List<EventCallback> callbackList;
            callbacks.TryGetValue(key, out callbackList);
            int index = callbackList.Count;
            callbackList.Add(callback);

            return index;
        }

        public static void fire(string key, object data) {
            List<EventCallback> callbackList;
            callbacks.TryGetValue(key, out callbackList);

            if (callbackList != null && callbackList.Count > 0) {
                foreach (var callback in callbackList) {
                    callback(data);
                }
            }
        }
    }
}
