using Spaces.Common;
using UnityEngine;

namespace Melritec.Spaces.Utils
{
    /// <summary>
    /// The app's hotkeys: the player menu opens and closes on its key, or on a VR controller's
    /// menu buttons.
    /// </summary>
    public class HotkeyManager : SceneSingleton<HotkeyManager>
    {
        [SerializeField] private KeyCode playerMenuKey = KeyCode.Tab;
        [SerializeField] private MainMenuUI mainMenu;

        private PlayerMenu playerMenu;

        public static MainMenuUI MainMenu => Instance != null ? Instance.mainMenu : null;

        public void InitPlayerMenu(PlayerMenu menu)
        {
            playerMenu = menu;
        }

        private void Update()
        {
            if (playerMenu != null && (Input.GetKeyDown(playerMenuKey) || playerMenu.GetPlayerMenuDown))
            {
                playerMenu.ToggleMenu();
            }
        }
    }

    /// <summary>
    /// Marks the menu as on the desktop rig: the player menu enables it in place of the VR body
    /// lock; it does nothing but be enabled or not.
    /// </summary>
    public class DesktopSolver : MonoBehaviour
    {
    }
}
