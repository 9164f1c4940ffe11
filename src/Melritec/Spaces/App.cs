/*
 * Three small scene components. LocalPlayer exposes the local player's event role through static
 * flags, MainMenuUI hides its own menu object or quits the app, and PlayerSpawnLocation reports
 * its transform as a start pose.
 */
using Spaces.Common;
using UnityEngine;

namespace Melritec.Spaces
{
    /// <summary>
    /// The local player's part in an event.
    /// </summary>
    public class LocalPlayer : SceneSingleton<LocalPlayer>
    {
        public enum EventRole
        {
            None,
            Participant,
            Moderator
        }

        [SerializeField] private EventRole eventRole;

        public static bool IsEventUser => Role != EventRole.None;
        public static bool IsEventParticipant => Role == EventRole.Participant;
        public static bool IsEventModerator => Role == EventRole.Moderator;

        /// <summary>
        /// Without a LocalPlayer instance the role counts as None, so all three flags read false.
        /// </summary>
        private static EventRole Role => Instance != null ? Instance.eventRole : EventRole.None;
    }

    /// <summary>
    /// The app's main menu.
    /// </summary>
    public class MainMenuUI : MonoBehaviour
    {
        public void CloseMenu()
        {
            gameObject.SetActive(false);
        }

        public static void CloseApp()
        {
            Application.Quit();
        }
    }

    /// <summary>
    /// A place players start at.
    /// </summary>
    public class PlayerSpawnLocation : MonoBehaviour
    {
        /// <summary>
        /// The pose uses the world position and rotation, not the local ones.
        /// </summary>
        public Pose GetStartPose()
        {
            return new Pose(transform.position, transform.rotation);
        }
    }
}
