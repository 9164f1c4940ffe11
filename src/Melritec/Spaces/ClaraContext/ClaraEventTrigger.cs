using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Serialization;

namespace Melritec.Spaces.ClaraContext
{
    /// <summary>Unity event raised with an integer value.</summary>
    [Serializable]
    public class ClaraIntEvent : UnityEvent<int> { }

    /// <summary>Unity event raised with a float value.</summary>
    [Serializable]
    public class ClaraFloatEvent : UnityEvent<float> { }

    /// <summary>Unity event raised with a string value.</summary>
    [Serializable]
    public class ClaraStringEvent : UnityEvent<string> { }

    /// <summary>Unity event raised with a boolean value.</summary>
    [Serializable]
    public class ClaraBoolEvent : UnityEvent<bool> { }

    /// <summary>
    /// Attach one of these to any GameObject to expose a user-defined event that
    /// Clara can fire:
    ///
    /// • ActiveInContext — whether the event appears in Clara's context.
    /// • Description — tells Clara when and why to use the event.
    /// • ParameterType — optional typed payload.
    /// <para>
    /// TargetId is derived from the event name (runs of whitespace and punctuation
    /// become a single underscore); triggers sharing a TargetId get a numeric
    /// suffix in hierarchy order.
    /// </para>
    /// </summary>
    [AddComponentMenu("Clara/Event Trigger")]
    public class ClaraEventTrigger : MonoBehaviour
    {
        public const int MaxDescriptionLength = 300;
        public const int MaxEventNameLength = 60;
        /// <summary>
        /// Holds only triggers that are both enabled and marked ActiveInContext; shared by all
        /// scenes loaded at once.
        /// </summary>
        public static HashSet<ClaraEventTrigger> ActiveTriggers { get; private set; } = new();

        /// <summary>
        /// Keeps values serialized under the old field name when assets are loaded.
        /// </summary>
        [FormerlySerializedAs("isActiveForClara")]
        [Tooltip("Controls whether this event appears in Clara's context. Keep off when not needed.")]
        [SerializeField]
        private bool activeInContext;

        [Tooltip("The name Clara uses to reference this event. Leave empty to use the GameObject name.")]
        [SerializeField]
        private string eventName;

        [SerializeField]
        [TextArea(2, 4)]
        [Tooltip("Tells Clara when and why to use this event (max 300 characters)")]
        private string description;

        [Tooltip("The kind of value Clara may pass when triggering. None = no value.")]
        [SerializeField]
        private ClaraEventParameterType parameterType;

        [SerializeField]
        [Tooltip("When this event fires.\n• Speech Position (default): fires when Clara is estimated to be saying the matching word.\n• Instant: fires as soon as the LLM emits the call (token-arrival).\n• End Of Speech: fires after the response audio finishes.")]
        private ClaraEventTriggerTiming triggerTiming;

        [Tooltip("Always invoked when Clara triggers this event, regardless of the selected parameter type.")]
        [SerializeField]
        private UnityEvent onTriggered;

        [SerializeField] private ClaraIntEvent onTriggeredInt;
        [SerializeField] private ClaraFloatEvent onTriggeredFloat;
        [SerializeField] private ClaraStringEvent onTriggeredString;
        [SerializeField] private ClaraBoolEvent onTriggeredBool;

        /// <summary>Raised when any <see cref="ClaraEventTrigger"/> fires its UnityEvents.</summary>
        public static event Action<string> OnEventTriggered;

        /// <summary>When enabled, this trigger appears in Clara's current context.</summary>
        public bool ActiveInContext
        {
            get => activeInContext;
            set
            {
                activeInContext = value;
                // Re-registers immediately so toggling at runtime adds or removes the trigger from
                // the active set.
                UpdateActiveRegistration();
            }
        }

        /// <summary>Kept for compatibility; use ActiveInContext.</summary>
        [Obsolete("Use ActiveInContext instead.")]
        public bool IsActiveForClara
        {
            get => ActiveInContext;
            set => ActiveInContext = value;
        }

        /// <summary>Description of the event (used to generate the human-readable context).</summary>
        public string Description => description;

        /// <summary>The parameter kind Clara may pass when triggering this event.</summary>
        public ClaraEventParameterType ParameterType => parameterType;

        /// <summary>When this event fires relative to the LLM stream and audio playback.</summary>
        public ClaraEventTriggerTiming TriggerTiming => triggerTiming;

        /// <summary>Human-readable event name Clara uses to reference this trigger.</summary>
        public string EventName =>
            !string.IsNullOrEmpty(eventName) ? eventName : gameObject.name;

        /// <summary>The runtime TargetId — derived from the event name.</summary>
        public string TargetId
        {
            get
            {
                if (targetIdCacheDirty)
                    RebuildTargetIdCache();

                // Triggers not active in the hierarchy at rebuild time fall back to the plain
                // sanitized name without a suffix.
                return targetIdCache.TryGetValue(this, out var cachedTargetId)
                    ? cachedTargetId
                    : SanitizeTargetId(EventName);
            }
        }

        private static Dictionary<ClaraEventTrigger, string> targetIdCache = new();
        private static bool targetIdCacheDirty = true;

        // ---- MonoBehaviour lifecycle ----

        private void OnEnable()
        {
            InvalidateTargetIdCache();
            // OnEnable runs before isActiveAndEnabled would matter here, so the flag alone decides
            // registration.
            if (activeInContext)
                ActiveTriggers.Add(this);
        }

        private void OnDisable()
        {
            // Removal comes first so the set never holds a disabled trigger, even if the flag is
            // still set.
            ActiveTriggers.Remove(this);
            InvalidateTargetIdCache();
        }

        private void OnValidate()
        {
            // Enforce the description cap at edit time.
            if (!string.IsNullOrEmpty(description) && description.Length > MaxDescriptionLength)
            {
                description = description.Substring(0, MaxDescriptionLength);
            }

            // Keep the event name short.
            if (!string.IsNullOrEmpty(eventName) && eventName.Length > MaxEventNameLength)
            {
                eventName = eventName.Substring(0, MaxEventNameLength);
            }

            InvalidateTargetIdCache();
            // Inspector edits to activeInContext bypass the property setter, so the registration
            // is synced here.
            UpdateActiveRegistration();
        }

        // ---- Public API ----

        /// <summary>Fire the trigger. Invokes the UnityEvent and raises <see cref="OnEventTriggered"/>.</summary>
        public void Trigger() => Trigger(null);

        /// <summary>Fire the trigger with an optional raw value string.</summary>
        public void Trigger(string rawValue)
        {
            // The parameterless event always fires first, even when the typed value then fails to
            // parse.
            onTriggered?.Invoke();

            switch (parameterType)
            {
                case ClaraEventParameterType.Int:
                    // Invariant culture keeps "1.5" and "-3" readable regardless of the device
                    // locale; a null or out-of-range value only logs a warning.
                    if (int.TryParse(rawValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var intResult))
                        onTriggeredInt?.Invoke(intResult);
                    else
                        Debug.LogWarning($"[ClaraEventTrigger] '{TargetId}': could not parse int from '{rawValue}'.");
                    break;

                case ClaraEventParameterType.Float:
                    if (float.TryParse(rawValue, NumberStyles.Float, CultureInfo.InvariantCulture, out var floatResult))
                        onTriggeredFloat?.Invoke(floatResult);
                    else
                        Debug.LogWarning($"[ClaraEventTrigger] '{TargetId}': could not parse float from '{rawValue}'.");
                    break;

                case ClaraEventParameterType.String:
                    // A null value is passed on as an empty string so listeners never receive
                    // null.
                    onTriggeredString?.Invoke(rawValue ?? string.Empty);
                    break;

                case ClaraEventParameterType.Bool:
                    if (TryParseBool(rawValue, out var boolResult))
                        onTriggeredBool?.Invoke(boolResult);
                    else
                        Debug.LogWarning($"[ClaraEventTrigger] '{TargetId}': could not parse bool from '{rawValue}'.");
                    break;

                case ClaraEventParameterType.None:
                default:
                    // No parameter — onTriggered already raised above.
                    break;
            }

            // Raised even after a parse failure, because onTriggered has already fired.
            OnEventTriggered?.Invoke(TargetId);
        }

        /// <summary>
        /// Builds the event description used in Clara's system prompt.
        /// </summary>
        public string BuildContextDescription()
        {
            // The suffix tells Clara what kind of value to pass, e.g. " [value: float]".
            var typeSuffix = parameterType == ClaraEventParameterType.None
                ? string.Empty
                : $" [value: {parameterType.ToString().ToLowerInvariant()}]";

            if (!string.IsNullOrEmpty(description))
            {
                return $"{EventName} (ID: {TargetId}){typeSuffix}: {description}";
            }

            return $"{EventName} (ID: {TargetId}){typeSuffix}";
        }

        // ---- Static helpers ----

        private static bool TryParseBool(string raw, out bool value)
        {
            // Blank input is a parse failure, not false, so the caller logs a warning instead of
            // firing with false.
            if (string.IsNullOrWhiteSpace(raw))
            {
                value = false;
                return false;
            }

            // Accepts true/1/yes and false/0/no, case-insensitively and ignoring surrounding
            // whitespace; anything else fails.
            var normalized = raw.Trim().ToLowerInvariant();
            if (normalized == "true" || normalized == "1" || normalized == "yes")
            {
                value = true;
                return true;
            }

            if (normalized == "false" || normalized == "0" || normalized == "no")
            {
                value = false;
                return true;
            }

            value = false;
            return false;
        }

        public static void InvalidateTargetIdCache()
        {
            targetIdCacheDirty = true;
        }

        private static void RebuildTargetIdCache()
        {
            targetIdCache.Clear();

            // Same numbering rules as the context providers, but over event names: two "Open Door"
            // triggers become "Open_Door1" and "Open_Door2".
            var groups = FindObjectsOfType<ClaraEventTrigger>()
                .Where(t => t != null && t.gameObject.activeInHierarchy)
                .GroupBy(t => SanitizeTargetId(t.EventName));

            foreach (var group in groups)
            {
                var triggers = group.ToList();

                if (triggers.Count == 1)
                {
                    targetIdCache[triggers[0]] = group.Key;
                    continue;
                }

                var ordered = triggers
                    .OrderBy(t => GetHierarchyPath(t.transform))
                    .ToList();

                for (var i = 0; i < ordered.Count; i++)
                {
                    targetIdCache[ordered[i]] = $"{group.Key}{i + 1}";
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
                if (char.IsLetterOrDigit(c) || c == '_' || c == '-')
                {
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
            return string.IsNullOrEmpty(sanitized) ? "Unknown" : sanitized;
        }

        private void UpdateActiveRegistration()
        {
            // isActiveAndEnabled keeps a disabled trigger out of the set even when the flag is
            // turned on at runtime.
            if (activeInContext && isActiveAndEnabled)
                ActiveTriggers.Add(this);
            else
                ActiveTriggers.Remove(this);

            // Registration changes do not change the numbering, but the cache is still marked
            // dirty so it is rebuilt on next read.
            InvalidateTargetIdCache();
        }
    }
}
