/*
 * Caches entities by ID through weak references, so the cache keeps no entity alive. Reads return
 * null for unknown or collected entries and drop collected ones; All returns only the live
 * entities.
 */
using System;
using System.Collections.Generic;
namespace ODX.Core
{
    internal class WeakEntityStorage
    {    
        Dictionary<string,WeakReference> entities = new Dictionary<string, WeakReference>();

        internal Entity this[string ID]
        {
            get
            {
                // An entry whose target has been collected is removed when read, so later lookups
                // simply miss.
                if (!entities.TryGetValue(ID,out WeakReference weakRef))
                    return null;
                if (weakRef == null)
                    return null;
                if (weakRef.Target != null)
                    return weakRef.Target as Entity;
                entities.Remove(ID);
                return null;
            }
            set
            {
                if (value == null)
                    return;
                // Keyed by the entity's own ID, replacing any earlier entry; the weak reference
                // does not track resurrection.
                entities[value.ID] = new WeakReference(value,false);
            }
        }
        internal Entity[] All
        {
            get
            {
                List<Entity> lst = new List<Entity>();
                List<string> deadKeys = new List<string>();
                foreach (KeyValuePair<string,WeakReference> kvp in entities)
                {
                    // The target is read once, so a collection between two reads adds no null.
                    Entity e = kvp.Value.Target as Entity;
                    if (e != null)
                        lst.Add(e);
                    else
                        deadKeys.Add(kvp.Key);
                }
                // Dead keys are removed after the loop because a Dictionary can't be changed while
                // it is being enumerated.
                foreach (string  s in deadKeys)
                {
                    entities.Remove(s);
                }
                return lst.ToArray();
            }
        }


    }
}
