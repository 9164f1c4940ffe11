namespace Melritec.Spaces.Clara
{
    /// <summary>
    /// Pure-static helper that turns a GatewayLimitError into player-facing text.
    ///
    /// Kept free of MonoBehaviour dependencies so it can be called from any
    /// controller without dragging in extra Unity lifecycle.
    /// </summary>
    public static class ClaraGatewayLimitFormatter
    {
        /// <summary>
        /// Build a short, single-line message describing the limit and any retry hint.
        /// Does NOT include the originating surface (e.g. "Clara" or "NPC") — callers
        /// supply that context via <see cref="FormatForNpc"/> when naming the NPC.
        /// </summary>
        public static string Format(ClaraGatewayClient.GatewayLimitError limitError)
        {
            // A null limit still gives the player a generic message instead of failing.
            if (limitError == null)
            {
                return ClaraStrings.Get(ClaraStrings.LimitGeneric);
            }

            // Distinguish the two buckets so players know whether waiting helps:
            // an org-wide quota reset doesn't matter if they're personally exhausted, and vice versa.
            string quotaSource = limitError.IsClientLimit
                ? ClaraStrings.Get(ClaraStrings.LimitOrganization)
                : ClaraStrings.Get(ClaraStrings.LimitPersonal);

            // Zero or negative seconds give an empty hint, so only the quota source is returned.
            string retry = FormatRetryAfter(limitError.retry_after_seconds);
            if (!string.IsNullOrEmpty(retry))
            {
                return ClaraStrings.Get(ClaraStrings.LimitRetryIn, quotaSource, retry);
            }

            return quotaSource;
        }

        /// <summary>
        /// Prefix the limit message with an NPC name so the player knows which
        /// specific NPC hit its limit.
        /// </summary>
        public static string FormatForNpc(string npcName, ClaraGatewayClient.GatewayLimitError limitError)
        {
            string body = Format(limitError);
            // No name means no prefix, so the text matches Format.
            if (string.IsNullOrEmpty(npcName)) return body;
            return $"[{npcName}] {body}";
        }

        /// <summary>
        /// Compress raw retry seconds into a short, human-friendly duration.
        /// Returns empty when no retry hint was provided, so the caller can drop
        /// the trailing "Try again in X" phrase entirely.
        /// </summary>
        public static string FormatRetryAfter(int seconds)
        {
            // Zero and negative values both mean there is no hint.
            if (seconds <= 0) return string.Empty;

            if (seconds < 60)
            {
                return seconds == 1
                    ? ClaraStrings.Get(ClaraStrings.DurationSecond)
                    : ClaraStrings.Get(ClaraStrings.DurationSeconds, seconds);
            }

            if (seconds < 3600)
            {
                // Rounds up, so waiting the shown time is enough: 61 s gives 2 minutes, 3599 s
                // gives 60 minutes.
                int minutes = UnityEngine.Mathf.CeilToInt(seconds / 60f);
                return minutes == 1
                    ? ClaraStrings.Get(ClaraStrings.DurationMinute)
                    : ClaraStrings.Get(ClaraStrings.DurationMinutes, minutes);
            }

            if (seconds < 86400)
            {
                // Rounds up: 3601 s gives 2 hours.
                int hours = UnityEngine.Mathf.CeilToInt(seconds / 3600f);
                return hours == 1
                    ? ClaraStrings.Get(ClaraStrings.DurationHour)
                    : ClaraStrings.Get(ClaraStrings.DurationHours, hours);
            }

            // Rounds up with no upper unit: 90000 s gives 2 days.
            int days = UnityEngine.Mathf.CeilToInt(seconds / 86400f);
            return days == 1
                ? ClaraStrings.Get(ClaraStrings.DurationDay)
                : ClaraStrings.Get(ClaraStrings.DurationDays, days);
        }
    }
}
