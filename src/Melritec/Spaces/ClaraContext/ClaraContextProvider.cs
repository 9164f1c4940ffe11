using UnityEngine;
using System.Collections.Generic;
using System.Text;
using System.Linq;

namespace Melritec.Spaces.ClaraContext
{
    /// <summary>
    /// Attach this component to any GameObject you want Clara to be able to
    /// describe.
    ///
    /// The human-readable context description is built from the component's own
    /// properties:
    ///
    ///   {DisplayName} (ID: {TargetId}): {Description}
    ///
    /// TargetId is derived from DisplayName:
    /// runs of spaces and punctuation are replaced with a single underscore, so
    /// "Light Switch — Test UI" becomes "Light_Switch_Test_UI". Providers that
    /// share a TargetId get a numeric suffix in hierarchy order.
    /// On enable/disable the provider registers with / unregisters from the
    /// scene's context aggregator.
    ///
    /// Display Name and Description are capped (MaxNameLength /
    /// MaxDescriptionLength).
    /// </summary>
    [AddComponentMenu("Clara/Context Provider")]
    public class ClaraContextProvider : MonoBehaviour
    {
        public const int MaxNameLength = 50;
        public const int MaxDescriptionLength = 2000;
        [SerializeField]
        [Tooltip("Human-readable name for this object (max 50 characters, uses GameObject.name if empty)")]
        private string displayName;
        [SerializeField]
        [TextArea(2, 6)]
        [Tooltip("Description of what this object is and does (max 1000 characters)")]
        private string description;

        /// <summary>
        /// Falls back to the GameObject name when the field is null or empty, so a provider always
        /// has a name to sanitize.
        /// </summary>
        public string DisplayName => !string.IsNullOrEmpty(displayName) ? displayName : gameObject.name;
        public string Description => description;
        public string TargetId
        {
            get
            {
                if (targetIdCacheDirty)
                    RebuildTargetIdCache();

                // A provider missing from the cache (inactive in the hierarchy when it was
                // rebuilt) still gets an ID, but without any duplicate suffix.
                if (targetIdCache.TryGetValue(this, out var cachedTargetId))
                    return cachedTargetId;

                return SanitizeTargetId(DisplayName);
            }
        }

        private void OnValidate()
        {
            // Coerce Display Name and Description back to their cap at edit time.
            if (!string.IsNullOrEmpty(displayName) && displayName.Length > MaxNameLength)
            {
                // Truncation is by UTF-16 code unit, so a surrogate pair at position 50 can be
                // split.
                displayName = displayName.Substring(0, MaxNameLength);
            }
            if (!string.IsNullOrEmpty(description) && description.Length > MaxDescriptionLength)
            {
                description = description.Substring(0, MaxDescriptionLength);
            }
        }

        private void OnEnable()
        {
            // Enabling changes which providers take part in duplicate numbering, so every suffix
            // may shift.
            InvalidateTargetIdCache();
            var aggregator = FindAggregator();
            if (aggregator != null)
                aggregator.RegisterContextProvider(this);
        }

        private void OnDisable()
        {
            // Invalidated before unregistering so the next TargetId read renumbers the remaining
            // duplicates without this one.
            InvalidateTargetIdCache();
            var aggregator = FindAggregator();
            if (aggregator != null)
                aggregator.UnregisterContextProvider(this);
        }

        public string BuildContextDescription()
        {
            if (!string.IsNullOrEmpty(description))
            {
                return $"{DisplayName} (ID: {TargetId}): {description}";
            }
            
            // Return object name and ID if no description is provided
            return $"{DisplayName} (ID: {TargetId})";
        }

        public static void InvalidateTargetIdCache()
        {
            targetIdCacheDirty = true;
        }

        private static void RebuildTargetIdCache()
        {
            // Rebuilt from scratch: entries for destroyed or disabled providers must not survive.
            targetIdCache.Clear();

            // Only providers active in the hierarchy get numbered; grouping is on the sanitized
            // name, so "Light Switch" and "Light-Switch!" are not merged but "Light Switch" and
            // "Light  Switch" are.
            var groupedProviders = FindObjectsOfType<ClaraContextProvider>()
                .Where(p => p != null && p.gameObject.activeInHierarchy)
                .GroupBy(p => SanitizeTargetId(p.DisplayName))
                .ToList();
            var takenIds = new HashSet<string>(groupedProviders.Select(g => g.Key));

            foreach (var group in groupedProviders)
            {
                var providers = group.ToList();
                if (providers.Count == 1)
                {
                    targetIdCache[providers[0]] = group.Key;
                    continue;
                }

                // Sorting by hierarchy path makes suffixes stable across rebuilds instead of
                // depending on FindObjectsOfType order.
                var orderedProviders = providers
                    .OrderBy(p => GetHierarchyPath(p.transform))
                    .ToList();

                var suffix = 0;
                for (var i = 0; i < orderedProviders.Count; i++)
                {
                    // Suffixes start at 1 and are appended with no separator: two "Lamp" providers
                    // become "Lamp1" and "Lamp2"; the single one stays "Lamp". A suffixed ID that
                    // another provider already has is skipped.
                    string targetId;
                    do
                    {
                        targetId = $"{group.Key}{++suffix}";
                    } while (!takenIds.Add(targetId));
                    targetIdCache[orderedProviders[i]] = targetId;
                }
            }

            targetIdCacheDirty = false;
        }

        private static string GetHierarchyPath(Transform transform)
        {
            var segments = new List<string>();
            var current = transform;

            while (current != null)
            {
                // The sibling index keeps same-named siblings distinct; the sort is
                // ordinal-by-string, so index 10 sorts before index 2.
                segments.Add($"{current.name}_{current.GetSiblingIndex()}");
                current = current.parent;
            }

            segments.Reverse();
            return string.Join("/", segments);
        }

        private static string SanitizeTargetId(string name)
        {
            if (string.IsNullOrEmpty(name))
                return "Unknown";

            var sb = new StringBuilder();
            var pendingSeparator = false;

            foreach (var c in name)
            {
                // Letters, digits, underscore and hyphen are kept as is; every other character
                // only marks a pending separator.
                if (char.IsLetterOrDigit(c) || c == '_' || c == '-')
                {
                    // Leading separators are dropped because nothing has been appended yet;
                    // trailing ones are dropped because no later kept character flushes them.
                    // " A, b!" gives "A_b".
                    if (pendingSeparator && sb.Length > 0)
                    {
                        sb.Append('_');
                    }

                    pendingSeparator = false;
                    sb.Append(c);
                    continue;
                }

                if (sb.Length > 0)
                {
                    pendingSeparator = true;
                }
            }

            var sanitized = sb.ToString();
            // A name made only of separators yields "Unknown", the same as an empty name, so such
            // providers share one duplicate group.
            return string.IsNullOrEmpty(sanitized) ? "Unknown" : sanitized;
        }

        // Cached aggregator reference to avoid repeated FindObjectsOfType calls
        private static IClaraContextAggregator cachedAggregator;
        private static bool aggregatorSearched;
        private static Dictionary<ClaraContextProvider, string> targetIdCache = new();
        private static bool targetIdCacheDirty = true;

        private static IClaraContextAggregator FindAggregator()
        {
            if (cachedAggregator != null)
                return cachedAggregator;

            // A failed search is remembered, so an aggregator created later is not found until
            // ClearCachedAggregator runs.
            if (aggregatorSearched)
                return null;

            aggregatorSearched = true;

            // The first MonoBehaviour implementing the interface wins; with several aggregators
            // the choice follows FindObjectsOfType order.
            foreach (var mb in FindObjectsOfType<MonoBehaviour>())
            {
                if (mb is IClaraContextAggregator aggregator)
                {
                    cachedAggregator = aggregator;
                    return aggregator;
                }
            }

            return null;
        }

        /// <summary>
        /// Clears the cached aggregator and the TargetId address map so both are
        /// looked up again on next use.
        /// </summary>
        public static void ClearCachedAggregator()
        {
            cachedAggregator = null;
            aggregatorSearched = false;
            targetIdCache.Clear();
            targetIdCacheDirty = true;
        }
    }
}
