using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Melritec.Spaces.ClaraContext
{
    /// <summary>
    /// LRU store for per-request Clara response contexts. Each call to
    /// <see cref="Store"/> keeps a context under a fresh <c>ss_&lt;8-hex&gt;</c>
    /// key; reading an entry refreshes its recency, and once more than
    /// <see cref="LruCapacity"/> entries are held the least-recently-used one is
    /// evicted. All entries are dropped when a scene unloads.
    /// </summary>
    public static class ClaraResponseContextCache
    {
        public const int LruCapacity = 50;

        private sealed class Entry
        {
            public string Context;
            public string Label;
            public LinkedListNode<string> Node;
        }

        private static readonly LinkedList<string> order = new();
        private static readonly Dictionary<string, Entry> entries = new();
        private static bool sceneHookInstalled;

        /// <summary>
        /// Stores <paramref name="context"/> under a fresh key of the form
        /// <c>ss_&lt;8-hex&gt;</c> and returns it. The optional
        /// <paramref name="label"/> is kept alongside and reported by <see cref="List"/>.
        /// </summary>
        public static string Store(string context, string label)
        {
            EnsureSceneHook();
            // Eight hex digits of a GUID give about four billion keys; a collision would overwrite
            // the earlier entry in the dictionary while leaving its node in the order list.
            var key = "ss_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var node = order.AddLast(key);
            entries[key] = new Entry { Context = context, Label = label, Node = node };
            // The newest entry is at the end of the list, so eviction removes from the front until
            // the count is back to LruCapacity.
            while (entries.Count > LruCapacity)
            {
                var oldest = order.First;
                if (oldest == null) break;
                order.RemoveFirst();
                entries.Remove(oldest.Value);
            }
            return key;
        }

        /// <summary>
        /// Returns the stored context for <paramref name="key"/> and refreshes its
        /// recency; false (and <paramref name="context"/> null) when absent.
        /// </summary>
        public static bool TryGet(string key, out string context)
        {
            if (key != null && entries.TryGetValue(key, out var entry))
            {
                // Moving the node to the end marks the entry as most recently used.
                order.Remove(entry.Node);
                entry.Node = order.AddLast(key);
                context = entry.Context;
                return true;
            }
            context = null;
            return false;
        }

        /// <summary>
        /// Cached keys, least recently used first, with their optional labels.
        /// </summary>
        public static IReadOnlyList<(string Key, string Label)> List()
        {
            var result = new List<(string, string)>(entries.Count);
            // Relies on order and entries always holding the same keys.
            foreach (var key in order) result.Add((key, entries[key].Label));
            return result;
        }

        public static int Count => entries.Count;

        /// <summary>Drops all entries. Also called when a scene unloads.</summary>
        public static void ClearAll()
        {
            order.Clear();
            entries.Clear();
        }

        private static void EnsureSceneHook()
        {
            if (sceneHookInstalled) return;
            // The handler is added only once for the whole process; any scene unload, including
            // additive ones, clears every entry.
            SceneManager.sceneUnloaded += _ => ClearAll();
            sceneHookInstalled = true;
        }
    }
}
