using System;

namespace Melritec.Spaces.Clara
{
    /// <summary>
    /// Static gate for launching Clara for guest users. Guests may talk to
    /// Clara, but only from inside a StationaryZone.
    ///
    /// The delegates are injected at startup so this code doesn't take a hard
    /// dependency on the world / core scripts.
    /// </summary>
    public static class ClaraGuestGate
    {
        public static Func<bool> IsLocalUserGuest;
        public static Func<bool> IsLocalUserInStationaryZone;

        /// <summary>
        /// Unset delegate means not a guest, so the gate is open until startup wires it.
        /// </summary>
        public static bool IsGuest => IsLocalUserGuest != null && IsLocalUserGuest();

        /// <summary>
        /// True when the local player would be blocked from launching a
        /// personal Clara dialog: guests outside StationaryZones.
        /// </summary>
        public static bool IsPersonalClaraBlocked()
        {
            if (!IsGuest) return false;
            // For guests an unset zone delegate counts as outside, so the guest stays blocked.
            return !(IsLocalUserInStationaryZone != null && IsLocalUserInStationaryZone());
        }
    }
}
