/*
 * Fixed-capacity cache that evicts the least recently used entry. A dictionary maps each key to
 * its node in a linked list ordered from least recently used at the front to most recently used at
 * the back. Get and Put move a touched node to the back, and Put evicts from the front once the
 * count reaches capacity. Both structures are changed together, so each map entry has exactly one
 * list node.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Core {
    public class LruCache<TKey, TValue>
    {
        private int capacity;
        /// <summary>
        /// Holds the same node objects as order, so a hit finds its list position without searching
        /// the list.
        /// </summary>
        private Dictionary<TKey, LinkedListNode<LruEntry<TKey, TValue>>> map;
        private LinkedList<LruEntry<TKey, TValue>> order;
            
        public LruCache(int capacity) {
            map = new Dictionary<TKey, LinkedListNode<LruEntry<TKey, TValue>>>();
            order = new LinkedList<LruEntry<TKey, TValue>>();
            this.capacity=capacity;
        }
        
        /// <summary>
        /// Get and Put lock on the instance. Clear and Remove also lock on the instance, so they
        /// are serialised against Get and Put.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public TValue Get(TKey key) {
            LinkedListNode<LruEntry<TKey, TValue>> node;
            if (map.TryGetValue(key, out node)) {
                TValue value=node.Value.Value;
                // Removing and re-adding the same node moves it to the back, marking it most
                // recently used.
                order.Remove(node);
                order.AddLast(node);
                return value;
            }
            // A miss returns default(TValue), indistinguishable from a stored default value.
            return default(TValue);
        }
        
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Put(TKey key, TValue value) {
            LinkedListNode<LruEntry<TKey, TValue>> node;
            if (map.TryGetValue(key, out node)) {
                // An existing key is updated in place and refreshed, with no eviction, so the
                // count does not change.
                node.Value.Value=value;
                order.Remove(node);
                order.AddLast(node);
                return;
            }
            // Eviction happens before insertion: with capacity 3 and three entries, adding a
            // fourth key first drops the front entry, and the count stays at 3.
            if (map.Count >= capacity) {
                RemoveOldest();
            }
            LinkedListNode<LruEntry<TKey, TValue>> added = new LinkedListNode<LruEntry<TKey, TValue>>(new LruEntry<TKey, TValue>(key, value));
            order.AddLast(added);
            map.Add(key, added);
        }
        
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Clear() {
            order.Clear();
            map.Clear();
        }
        
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Remove(TKey key) {
            LinkedListNode<LruEntry<TKey, TValue>> node;
            if (map.TryGetValue(key, out node)) {
                order.Remove(node);
                map.Remove(key);
            }
        }
        
        /// <summary>
        /// Called only from Put, which already holds the instance lock.
        /// </summary>
        private void RemoveOldest() {
            LinkedListNode<LruEntry<TKey, TValue>> oldest=order.First;
            order.RemoveFirst();
            map.Remove(oldest.Value.Key);
        }
    }
    
    /// <summary>
    /// Keeps the key with the value so eviction can remove the map entry starting from the list
    /// node alone; Value stays writable for Put's in-place update.
    /// </summary>
    class LruEntry<TKey, TValue> {
        public readonly TKey Key;
        public TValue Value;
        public LruEntry(TKey key, TValue value) {
            this.Key=key;
            this.Value=value;
        }
    }
}
