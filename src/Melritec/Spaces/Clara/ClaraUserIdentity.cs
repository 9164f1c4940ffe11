using System;
using UnityEngine;

namespace Melritec.Spaces.Clara
{
    /// <summary>
    /// Stable per-device identifier for Clara.
    ///
    /// A random UUID is generated the first time it is requested and persisted in
    /// PlayerPrefs, so the same device is recognized across sessions.
    /// </summary>
    public static class ClaraUserIdentity
    {
        private const string PlayerPrefsKey = "clara_user_id";

        private static string cachedId;

        /// <summary>Returns this device's stable Clara user identifier, creating one on first use.</summary>
        public static string GetOrCreate()
        {
            // After the first call the id comes from memory, so PlayerPrefs is read at most once
            // per session unless it was empty.
            if (!string.IsNullOrEmpty(cachedId))
            {
                return cachedId;
            }

            string id = PlayerPrefs.GetString(PlayerPrefsKey, null);
            if (string.IsNullOrEmpty(id))
            {
                // The "N" format gives 32 hex digits without hyphens.
                id = Guid.NewGuid().ToString("N");
                PlayerPrefs.SetString(PlayerPrefsKey, id);
                // Saved immediately so a crash before normal shutdown does not lose the id and
                // mint a new one on the next launch.
                PlayerPrefs.Save();
            }

            cachedId = id;
            return cachedId;
        }
    }
}
