/*
 * Serves user-visible Clara text from a localized string table that is loaded lazily and
 * asynchronously, with English fallbacks. Each Get call goes through GetEntry, which starts the
 * table request on first use via EnsureTable and returns null until HandleTableLoaded has stored
 * the table. While the table is null, Get returns the English fallback, or the key itself. The
 * static fields are shared by every caller. A locale change drops the cached table and requests it
 * again, and OnStringsChanged fires after each successful load.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace Melritec.Spaces.Clara
{
    /// <summary>
    /// Localized string access for Clara scripts. Use ONLY for end-user-visible text
    /// (chat welcome, AI errors, STT statuses, usage-limit messages). Technical log lines
    /// (Debug.Log / Debug.LogWarning / Debug.LogError) must remain hardcoded in English for
    /// reliable debugging — do NOT route those through here.
    ///
    /// Usage:
    ///   ClaraStrings.Get(ClaraStrings.ChatWelcome)
    ///   ClaraStrings.Get(ClaraStrings.ErrorVoice, ex.Message)                 // {0}
    /// </summary>
    public static class ClaraStrings
    {
        // ---- Table name ----
        public const string Table = "Clara UI";

        // ---- Entry keys ----
        public const string Tagline = "Clara.Tagline";
        /// <summary>
        /// Every key declared here also has an entry in the fallbacks dictionary below, so Get
        /// never returns a raw key for these constants.
        /// </summary>
        public const string ModePrivate = "Clara.Mode.Private";
        public const string ModePublic = "Clara.Mode.Public";

        public const string ChatWelcome = "Clara.Chat.Welcome";
        public const string ChatNoAiService = "Clara.Chat.NoAiService";
        public const string ChatYou = "Clara.Chat.You";

        public const string LimitGeneric = "Clara.Limit.Generic";
        public const string LimitOrganization = "Clara.Limit.Organization";
        public const string LimitPersonal = "Clara.Limit.Personal";
        /// <summary>
        /// The fallback template expects two arguments; passing only one makes formatting fail, and
        /// the raw template is returned.
        /// </summary>
        public const string LimitRetryIn = "Clara.Limit.RetryIn";

        /// <summary>
        /// These come in singular/plural pairs: the singular fallbacks take no argument, and the
        /// plural ones take the count as {0}. The caller picks which one to use.
        /// </summary>
        public const string DurationSecond = "Clara.Duration.Second";
        public const string DurationSeconds = "Clara.Duration.Seconds";
        public const string DurationMinute = "Clara.Duration.Minute";
        public const string DurationMinutes = "Clara.Duration.Minutes";
        public const string DurationHour = "Clara.Duration.Hour";
        public const string DurationHours = "Clara.Duration.Hours";
        public const string DurationDay = "Clara.Duration.Day";
        public const string DurationDays = "Clara.Duration.Days";

        public const string ErrorAI = "Clara.Error.AI";
        public const string ErrorVoice = "Clara.Error.Voice";

        public const string SttRecording = "Clara.Stt.Recording";
        public const string SttTranscribing = "Clara.Stt.Transcribing";
        public const string SttNoSpeech = "Clara.Stt.NoSpeech";
        public const string SttNotRecognized = "Clara.Stt.NotRecognized";

        public const string MicNoneAvailable = "Clara.Mic.NoneAvailable";
        public const string MicNoneDetected = "Clara.Mic.NoneDetected";
        public const string MicNoAudio = "Clara.Mic.NoAudio";
        public const string MicWarmupTimeout = "Clara.Mic.WarmupTimeout";

        /// <summary>
        /// Fires when the localized string table has (re)loaded, e.g. after the locale changed.
        /// </summary>
        public static event Action OnStringsChanged;

        /// <summary>
        /// Holds the table for the current locale; it is null before the first load finishes and
        /// after a locale change.
        /// </summary>
        private static StringTable table;
        /// <summary>
        /// True while a table request is in flight, so repeated Get calls do not start duplicate
        /// loads.
        /// </summary>
        private static bool loadPending;
        /// <summary>
        /// Makes sure the locale-change handler is subscribed only once, however many times
        /// EnsureTable is called.
        /// </summary>
        private static bool localeHooked;
        /// <summary>
        /// Limits the load-failure error to one log per run of failures; a successful load resets
        /// it.
        /// </summary>
        private static bool loadFailureLogged;

        // English fallbacks — returned only if the table/entry is unavailable.
        private static readonly Dictionary<string, string> fallbacks = new Dictionary<string, string>
        {
            { Tagline, "Your personal AI assistant" },
            { ModePrivate, "Private" },
            { ModePublic, "Public" },
            { ChatWelcome, "Hello! I'm Clara, your AI assistant. How can I help you today?" },
            { ChatNoAiService, "Clara is not available right now." },
            { ChatYou, "You" },
            { LimitGeneric, "Usage limit reached." },
            { LimitOrganization, "The organization's usage limit has been reached." },
            { LimitPersonal, "You have reached your usage limit." },
            { LimitRetryIn, "{0} Please try again in {1}." },
            { DurationSecond, "1 second" },
            { DurationSeconds, "{0} seconds" },
            { DurationMinute, "1 minute" },
            { DurationMinutes, "{0} minutes" },
            { DurationHour, "1 hour" },
            { DurationHours, "{0} hours" },
            { DurationDay, "1 day" },
            { DurationDays, "{0} days" },
            { ErrorAI, "Sorry, I encountered an error: {0}" },
            { ErrorVoice, "Voice input failed: {0}" },
            { SttRecording, "Recording..." },
            { SttTranscribing, "Transcribing..." },
            { SttNoSpeech, "No speech detected" },
            { SttNotRecognized, "Speech not recognized, please try again" },
            { MicNoneAvailable, "No microphone available" },
            { MicNoneDetected, "No microphone detected" },
            { MicNoAudio, "No audio recorded" },
            { MicWarmupTimeout, "Microphone warmup timed out" },
        };

        /// <summary>Localized string for the key; falls back to the English text, or the key itself if not found.</summary>
        public static string Get(string key)
        {
            // Null outside play mode, before the table has loaded, or when the key is missing from
            // the table.
            StringTableEntry entry = GetEntry(key);
            if (entry != null)
            {
                // If formatting throws, the warning is logged and control falls through to the
                // English fallback.
                try
                {
                    return entry.GetLocalizedString();
                }
                catch (Exception ex)
                {
                    Debug.LogWarning($"[ClaraStrings] Format failed for '{key}': {ex.Message}");
                }
            }
            return Fallback(key);
        }

        /// <summary>Localized string for the key, formatted with the given arguments ({0}, {1}, ...).</summary>
        public static string Get(string key, params object[] args)
        {
            // The lookup works the same way as the argument-less overload; only the formatting
            // differs.
            StringTableEntry entry = GetEntry(key);
            if (entry != null)
            {
                try
                {
                    return entry.GetLocalizedString(args);
                }
                catch (Exception ex)
                {
                    Debug.LogWarning($"[ClaraStrings] Format failed for '{key}': {ex.Message}");
                }
            }
            // For example, ErrorVoice with "timeout" gives "Voice input failed: timeout" when the
            // table is unavailable.
            return SafeFormat(Fallback(key), args);
        }

        /// <summary>
        /// Table entry for the key, or null if the table is not loaded yet (or we're not playing).
        /// </summary>
        private static StringTableEntry GetEntry(string key)
        {
            // Outside play mode, no load is ever requested, so only fallbacks are used.
            if (!Application.isPlaying)
            {
                return null;
            }
            // This may only start the asynchronous request, so the first calls usually get null
            // here.
            EnsureTable();
            return table != null ? table.GetEntry(key) : null;
        }

        private static void EnsureTable()
        {
            if (table != null || loadPending)
            {
                return;
            }
            // The flag is set before subscribing to Completed. If the handler runs immediately for
            // an operation that has already finished, its reset would otherwise be overwritten,
            // leaving the flag stuck at true.
            loadPending = true;
            try
            {
                if (!localeHooked)
                {
                    localeHooked = true;
                    // Locale switch invalidates the cached table: drop it and reload.
                    LocalizationSettings.SelectedLocaleChanged += HandleLocaleChanged;
                }
                var op = LocalizationSettings.StringDatabase.GetTableAsync(Table);
                op.Completed += HandleTableLoaded;
            }
            catch (Exception ex)
            {
                // Clearing the flag lets a later Get try the request again instead of being
                // blocked forever.
                loadPending = false;
                Debug.LogError($"[ClaraStrings] Failed to request table '{Table}': {ex.Message}");
            }
        }

        private static void HandleTableLoaded(AsyncOperationHandle<StringTable> op)
        {
            // The flag is cleared on both success and failure. After a failure the table stays
            // null, so the next Get issues a fresh request.
            loadPending = false;
            if (op.Status == AsyncOperationStatus.Succeeded && op.Result != null)
            {
                table = op.Result;
                loadFailureLogged = false;
                // Lets UI code rebuild text that was shown from fallbacks before the table
                // arrived.
                OnStringsChanged?.Invoke();
            }
            else if (!loadFailureLogged)
            {
                loadFailureLogged = true;
                Debug.LogError($"[ClaraStrings] Failed to load table '{Table}'; using fallback strings.");
            }
        }

        private static void HandleLocaleChanged(Locale locale)
        {
            // Dropping the table makes Get fall back to English until the new locale's table
            // loads.
            table = null;
            // A load still running for the old locale must not hold back the new one.
            loadPending = false;
            // The new table is requested right away rather than on the next Get.
            EnsureTable();
        }

        private static string Fallback(string key)
        {
            // Unknown keys come back unchanged; for example, "Clara.Unknown" returns
            // "Clara.Unknown".
            return fallbacks.TryGetValue(key, out string text) ? text : key;
        }

        private static string SafeFormat(string format, object[] args)
        {
            // Without arguments, the template is returned as is, placeholders included.
            if (args == null || args.Length == 0)
            {
                return format;
            }
            try
            {
                return string.Format(format, args);
            }
            catch (FormatException)
            {
                // A placeholder index beyond the supplied arguments ends up here, and the
                // unformatted template is shown instead.
                return format;
            }
        }
    }
}
