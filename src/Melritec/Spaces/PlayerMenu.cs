/*
 * Runs the in-scene player menu: it opens, closes and toggles a menu object, raises static
 * opened/closed events, and shows one of the tab panels for player list, emoji, chat and an
 * optional Clara panel. Start registers the menu with the hotkey manager and subscribes to rig
 * changes. Each rig change lays the menu out either body-locked in the world for the VR rig or
 * parented to the player rig for desktop. The first successful Open fills a single "current
 * location" button, either from an asynchronous workspace lookup on the platform client or by
 * matching the loaded room in the content list. An unsaved-changes marker for workspaces is
 * refreshed on every Open and one second after a save request.
 */
using Melritec.Spaces.Clara.Context;
using HoloToolkit.Unity;
using global::Spaces.Common;
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Melritec.Spaces.Utils;
using Melritec.Spaces.Platform.SpacesPlatformClient;
using Melritec.Spaces.Platform;
using Melritec.Spaces.Customization;
using Melritec.Spaces.PlayerRig;
using TMPro;

namespace Melritec.Spaces
{
    public class PlayerMenu : MonoBehaviour
    {
        private static PlayerMenu instance;
        /// <summary>
        /// Finds the first PlayerMenu in the scene and caches it. While none exists it stays null
        /// and the scene is searched again on every access.
        /// </summary>
        public static PlayerMenu Instance
        {
            get
            {
                if (instance == null)
                    instance = GameObject.FindObjectOfType<PlayerMenu>();
                return instance;
            }
        }
        /// <summary>
        /// These events are static, so subscribers hear whichever instance raised them. Close
        /// raises the closed event only on a real open-to-closed change, but Open raises the opened
        /// event on every call, even when the menu is already open.
        /// </summary>
        public static event Action OnPlayerMenuOpened;
        public static event Action OnPlayerMenuClosed;

        public GameObject menuObject;
        public GameObject mainMenu;

        public GameObject worldSpaceUnmute;

        [SerializeField]
        private Button workspaceButton;
        /// <summary>
        /// Hidden at the start of every UpdateWorkspaceChanged call and shown again only when the
        /// workspace controller reports unsaved changes.
        /// </summary>
        public GameObject workspacesHasUnsavedChanges;
        [SerializeField]
        Button roomButton;
        [SerializeField]
        Button closeAppButton;

        [Space]

        [SerializeField]
        Button playerListPanelButton;
        [SerializeField]
        Button emojiPanelButton;
        [SerializeField]
        Button chatPanelButton;
        [SerializeField]
        Button claraPanelButton;

        [SerializeField]
        private GameObject playerListPanel;
        [SerializeField]
        private GameObject emojiPanel;
        [SerializeField]
        private GameObject chatPanel;
        [SerializeField]
        private GameObject claraPanel;

        public GameObject journalButton;
        public GameObject screenShareButton;
        public GameObject pen3DButton;
        public GameObject stickyNoteButton;
        public GameObject whiteboardButton;

        public TextMeshProUGUI workspaceButtonLabel;
        public TextMeshProUGUI roomButtonLabel;

        /// <summary>
        /// Holds the current listeners so SetRoomButton and SetWorkspaceButton can remove the old
        /// one before adding a new one, which keeps each button at a single listener.
        /// </summary>
        UnityAction roomCallback, workspaceCallback;

        RoomLoadingHelper roomLoadingHelper;
        WorkspaceController workspaceController;
        /// <summary>
        /// Open fills the content button only while this is false. The workspace path sets it
        /// before its request returns, and the request's error callback clears it so a later Open
        /// tries again.
        /// </summary>
        bool isContentDisplaySetUp = false;

        [Header("Debug")]
        [SerializeField, Tooltip("When enabled, shows VR-only UI elements (chat, Clara) in desktop mode")]
        private bool debugShowVRInDesktop = false;
       
        /// <summary>
        /// Close, Open, Toggle and GotoStartroom keep this in step with menuObject's active state.
        /// </summary>
        private bool menuIsOpen = false;
        public bool MenuIsOpen { get { return menuIsOpen; } }

        /// <summary>
        /// Filled lazily by FindControllers from GetPlayerMenuDown.
        /// </summary>
        Pritatec.SWX_XR_Controller leftController;
        Pritatec.SWX_XR_Controller rightController;

        void Start()
        {
            // Applies the initial closed state to the menu object.
            menuObject.SetActive(menuIsOpen);

            // initialize the hotkey manager and all the enabling/disabling of its associated scripts
            HotkeyManager.Instance.InitPlayerMenu(this);

            // The handler ignores both of its arguments, so it is called directly with nulls. A
            // rig that already exists then gets its layout now instead of waiting for the next rig
            // change.
            SpacesRigManager.Instance.rigChanged += OnPlayerRigChanged;
            if (SpacesRigManager.Instance.CurrentRig != null)
            {
                OnPlayerRigChanged(null, null);
            }

            // Both content buttons stay hidden until SetCurrentContentDisplay picks one of them on
            // an Open.
            workspaceButton.gameObject.SetActive(false);
            roomButton.gameObject.SetActive(false);
            isContentDisplaySetUp = false;

            emojiPanel.SetActive(false);
            chatPanel.SetActive(false);
            // The Clara panel and its button are optional, and every use of them is null-checked.
            if (claraPanel != null)
            {
                claraPanel.SetActive(false);
            }


            closeAppButton.onClick.AddListener(CloseApp);
            playerListPanelButton.onClick.AddListener(OpenPlayerListPanel);
            emojiPanelButton.onClick.AddListener(OpenEmojiPanel);
            chatPanelButton.onClick.AddListener(OpenChatPanel);
            if (claraPanelButton != null)
            {
                claraPanelButton.onClick.AddListener(OpenClaraPanel);
            }
            // Opening the player list tab here also puts the tab buttons into their initial
            // interactable states.
            OpenPlayerListPanel();
        }

        /// <summary>
        /// The rig manager may already be gone during teardown, so unsubscribing from it is
        /// guarded. The tab and close-app listeners added in Start are removed here.
        /// </summary>
        private void OnDestroy()
        {
            if (SpacesRigManager.Instance != null)
            {
                SpacesRigManager.Instance.rigChanged -= OnPlayerRigChanged;
            }

            playerListPanelButton.onClick.RemoveListener(OpenPlayerListPanel);
            emojiPanelButton.onClick.RemoveListener(OpenEmojiPanel);
            chatPanelButton.onClick.RemoveListener(OpenChatPanel);
            if (claraPanelButton != null)
            {
                claraPanelButton.onClick.RemoveListener(OpenClaraPanel);
            }
            closeAppButton.onClick.RemoveListener(CloseApp);
        }

        /// <summary>
        /// The layout depends only on the current rig type; the event data is not read.
        /// </summary>
        void OnPlayerRigChanged(object sender, SpacesRigManager.RigChangedEventArgs e)
        {
            if (SpacesRigManager.Instance.CurrentRigType == SpacesPlayerRigType.PrefabVr)
            {
                SetupPlayerMenuForXR();
            }
            else
            {
                SetupPlayerMenuForDesktop();
            }
        }

        /// <summary>
        /// Parents the menu to the player rig root, or to the scene root when there is no rig, at a
        /// fixed local offset of 1.7 up and 1.25 forward. It then swaps the body-lock solver off
        /// and the DesktopSolver on.
        /// </summary>
        public void SetupPlayerMenuForDesktop()
        {
            // on the desktop we have buttons and things that are used to unmute
            if (worldSpaceUnmute != null)
            {
                worldSpaceUnmute.SetActive(false);
            }

            if (SpacesPlayerRig.Instance != null)
            {
                this.transform.parent = SpacesPlayerRig.Instance.Root;
            }
            else
            {
                this.transform.parent = null;
            }

            this.transform.localPosition = new UnityEngine.Vector3(0, 1.7f, 1.25f);
            this.transform.localRotation = UnityEngine.Quaternion.identity;

            this.GetComponent<HoloToolkit.Unity.SolverBodyLock>().enabled = false;
            this.GetComponent<DesktopSolver>().enabled = true;
            chatPanelButton.gameObject.SetActive(debugShowVRInDesktop); // Debug: show in desktop when enabled for UI iteration
            // Clara is treated as enabled when no feature gate exists. On desktop the Clara
            // button, like the chat button, appears only when the debug flag is also set.
            bool claraEnabled = ClaraFeatureGate.Instance == null || ClaraFeatureGate.Instance.IsClaraEnabled;
            if (claraPanelButton != null)
            {
                claraPanelButton.gameObject.SetActive(claraEnabled && debugShowVRInDesktop); // Debug: show in desktop when enabled for UI iteration
            }
        }

        /// <summary>
        /// Detaches the menu to the scene root and lets the body-lock solver keep it in front of
        /// the player. The chat button is always shown, and the Clara button follows the feature
        /// gate.
        /// </summary>
        public void SetupPlayerMenuForXR()
        {
            //we have no buttons on the desktop that would interfare the clickin' scrollin' necessary to unmute
            if (worldSpaceUnmute != null)
            {
                worldSpaceUnmute.SetActive(true);
            }

            this.transform.parent = null;
            this.GetComponent<HoloToolkit.Unity.SolverBodyLock>().enabled = true;
            this.GetComponent<DesktopSolver>().enabled = false;

            // Keeps the menu 2 units ahead along the solver's forward axis.
            this.GetComponent<HoloToolkit.Unity.SolverBodyLock>().offset = new UnityEngine.Vector3(0, 0, 2f);
            chatPanelButton.gameObject.SetActive(true);
            bool claraEnabled = ClaraFeatureGate.Instance == null || ClaraFeatureGate.Instance.IsClaraEnabled;
            if (claraPanelButton != null)
            {
                claraPanelButton.gameObject.SetActive(claraEnabled);
            }
        }

        /// <summary>
        /// Searches inactive objects too. Any controller whose isRight is false is treated as the
        /// left one. When several match, the last one found wins for each side.
        /// </summary>
        private void FindControllers()
        {
            Pritatec.SWX_XR_Controller[] controllers = FindObjectsOfType<Pritatec.SWX_XR_Controller>(true);
            foreach (Pritatec.SWX_XR_Controller controller in controllers)
            {
                if (controller.isRight == true)
                    rightController = controller;
                else
                    leftController = controller;
            }
        }

        /// <summary>
        /// True when a menu press happens on a controller that is not holding a grabbable. The left
        /// controller accepts primary, secondary or menu. The right controller accepts primary or
        /// secondary. For example, a left primary press while holding an object does not count, and
        /// the check moves on to the right controller.
        /// </summary>
        public bool GetPlayerMenuDown
        {
            get
            {
                // Searches again on every read while either side is missing, so a controller that
                // appears later is picked up.
                if (leftController == null || rightController == null)
                    FindControllers();

                // While the Clara hotkey handler wants to consume VR buttons, secondary presses on
                // both controllers are ignored, and only primary and menu presses can open the
                // menu.
                bool consume = ClaraVRHotkeyHandler.Instance != null && ClaraVRHotkeyHandler.Instance.ShouldConsumeVRButtons();

                if (leftController != null)
                {
                    if (leftController.PrimaryButtonDown || (!consume && leftController.SecondaryButtonDown) || leftController.MenuButtonDown)
                    {
                        if (leftController.grabbedBaseGrabbable == null)
                            return true;
                    }
                }

                if (rightController != null)
                {
                    if (rightController.PrimaryButtonDown || (!consume && rightController.SecondaryButtonDown))
                    {
                        if (rightController.grabbedBaseGrabbable == null)
                            return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Does nothing unless the menu is open, so repeated calls raise the closed event only
        /// once.
        /// </summary>
        public void Close()
        {
            if (menuIsOpen)
            {
                menuIsOpen = false;
                menuObject.SetActive(menuIsOpen);
                if (OnPlayerMenuClosed != null)
                {
                    OnPlayerMenuClosed();
                }
            }
        }

        /// <summary>
        /// Closes a visible main menu first so that the two menus are not shown together.
        /// </summary>
        public void Open()
        {
            MainMenuUI mainMenuUI = HotkeyManager.MainMenu;

            if(mainMenuUI != null && mainMenuUI.gameObject.activeInHierarchy == true)
            {
                mainMenuUI.CloseMenu();
            }

            menuIsOpen = true;
            menuObject.SetActive(menuIsOpen);
            if (OnPlayerMenuOpened != null)
            {
                OnPlayerMenuOpened();
            }

            // when we are an end-user (i.e. we cannot save workspaces etc)
            journalButton.SetActive(LocalPlayer.IsEventUser);

            // Event participants lose screen sharing and the 3D pen, sticky note and whiteboard
            // buttons. Nothing in this method turns the three tool buttons back on.
            screenShareButton.SetActive(!LocalPlayer.IsEventParticipant);

            if (LocalPlayer.IsEventParticipant)
            {
                pen3DButton.SetActive(false);
                stickyNoteButton.SetActive(false);
                whiteboardButton.SetActive(false);
            }

            // The content button is filled lazily, on the first Open that succeeds, rather than in
            // Start.
            if (!isContentDisplaySetUp)
            {
                SetCurrentContentDisplay();
            }

            UpdateWorkspaceChanged();
        }

        /// <summary>
        /// Only flips the state and raises the matching event. It skips the main-menu check, the
        /// role-based buttons, the content button set-up and the unsaved-changes refresh that Open
        /// performs.
        /// </summary>
        public void Toggle()
        {
            menuIsOpen = !menuIsOpen;
            menuObject.SetActive(menuIsOpen);
            if (menuIsOpen)
            {
                if (OnPlayerMenuOpened != null)
                {
                    OnPlayerMenuOpened();
                }
            }
            else
            {
                if (OnPlayerMenuClosed != null)
                {
                    OnPlayerMenuClosed();
                }
            }
        }

        public void ToggleMenu()
        {
            // Uses activeInHierarchy rather than menuIsOpen, so a visible main menu also takes the
            // Close branch.
            if (mainMenu.activeInHierarchy == true || menuObject.activeInHierarchy == true)
            {
                Close();
            }
            else
            {
                Open();
            }
        }

        /// <summary>
        /// Searches inactive objects for the RoomController and starts the move before closing this
        /// menu.
        /// </summary>
        public void GotoStartroom()
        {
            // The earlier state is captured so the closed event fires only if the menu was
            // actually open.
            bool wasOpen = menuIsOpen;
            GameObject.FindObjectOfType<RoomController>(true).GotoStartroom(false);
            menuIsOpen = false;
            menuObject.SetActive(menuIsOpen);
            if (wasOpen && OnPlayerMenuClosed != null)
            {
                OnPlayerMenuClosed();
            }
        }

        public void CloseApp()
        {
            MainMenuUI.CloseApp();
        }

        /// <summary>
        /// Spawns a built-in workspace object at the menu's current position and rotation, with
        /// unit scale and white colour.
        /// </summary>
        public void SpawnObject(GameObject prefab)
        {
            WorkspaceObjectProperties props = new WorkspaceObjectProperties();
            props.name = prefab.name;
            props.identifier = null;  //make sure there's no identifier so the media controller does not look for this online
            props.position = this.transform.position;
            props.rotation = this.transform.rotation;
            props.scale = Vector3.one;
            props.color = Color.white;
            props.type = WorkspaceObject.WorkspaceObjectType.BuiltIn;
            MediaController.Instance.CreateWorkspaceObject(props, false);

            // Closes the menu when it is showing.
            ToggleMenu();
        }

        /// <summary>
        /// Labels the room button "&lt;locationName&gt; #n". A numeric suffix is shown one-based,
        /// so "0" becomes "#1" and "2" becomes "#3". A non-numeric suffix such as "b" is shown as
        /// is, giving "#b". A null or empty suffix gives "#1".
        /// </summary>
        public void SetRoomButton(Content room, string sessionSuffix)
        {
            if (!string.IsNullOrEmpty(sessionSuffix))
            {
                if (int.TryParse(sessionSuffix, out int instanceNumber))
                {
                    roomButtonLabel.text = room.locationName + " #" + (instanceNumber + 1);
                }
                else
                {
                    roomButtonLabel.text = room.locationName + " #" + sessionSuffix;
                }
            }
            else
            {
                roomButtonLabel.text = room.locationName + " #1";
            }

            // Swaps in a fresh listener bound to this room, then shows the room button and hides
            // the workspace button so only one of them is visible.
            if (roomCallback != null)
            {
                roomButton.onClick.RemoveListener(roomCallback);
            }
            roomCallback = delegate ()
            {
                RoomEnteringPopup.Instance.Show(room, null);
            };
            roomButton.onClick.AddListener(roomCallback);
            roomButton.gameObject.SetActive(true);
            workspaceButton.gameObject.SetActive(false);
        }

        /// <summary>
        /// Mirrors SetRoomButton for workspaces: it labels the button with the workspace name,
        /// replaces the listener, and hides the room button.
        /// </summary>
        public void SetWorkspaceButton(Workspace workspace)
        {
            workspaceButtonLabel.text = workspace.name;

            if (workspaceCallback != null)
            {
                workspaceButton.onClick.RemoveListener(workspaceCallback);
            }
            workspaceCallback = delegate ()
            {
                RoomEnteringPopup.Instance.Show(workspace, null);
            };
            workspaceButton.onClick.AddListener(workspaceCallback);
            workspaceButton.gameObject.SetActive(true);
            roomButton.gameObject.SetActive(false);
        }

        /// <summary>
        /// The helper and controller lookups are cached, and the lookups run before the loading
        /// check. As a result, workspaceController is set even when the method returns early.
        /// </summary>
        void SetCurrentContentDisplay()
        {
            if (!roomLoadingHelper) roomLoadingHelper = GameObject.FindObjectOfType<RoomLoadingHelper>(true);
            if (!workspaceController) workspaceController = GameObject.FindObjectOfType<WorkspaceController>(true);

            // Returns without setting the flag, so the next Open tries again once loading has
            // finished.
            if (RoomController.instance.IsLoading)
            {
                // we don't want to do this whilst loading!
                return;
            }

            RoomController.RoomInviteInfo currentRoomInfo = RoomController.instance.GetCurrentRoomInfo();
            // The flag is set as soon as the request is sent, so later Opens do not send another
            // request while it is pending. If the request fails, the error callback clears the
            // flag.
            if (currentRoomInfo.roomType == RoomController.RoomType.Workspace)
            {
                // search for the correct workspace
                SpacesPlatformClient.instance.GetSingleWorkspaceInfo(delegate (ApiMessage msg)
                {
                    SetWorkspaceButton(msg.workspace);
                }, delegate (string error) { isContentDisplaySetUp = false; }, workspaceController.workspaceIdentifier);
                isContentDisplaySetUp = true;
            }
            else
            {
                // search for the correct room
                foreach (Content content in ContentListManager.instance.GetContentList())
                {
                    // Matches the room against the location identifier that the room loading
                    // helper holds. The first match wins.
                    if (content.identifier == roomLoadingHelper.locationIdentifier)
                    {
                        SetRoomButton(content, currentRoomInfo.sessionSuffix);
                        isContentDisplaySetUp = true;
                        break;
                    }
                }
            }

            // On the workspace path the flag is already true here, so this log only fires when no
            // room in the content list matched.
            if (!isContentDisplaySetUp)
            {
                Debug.Log("Could not find the room or workspace in the menu.");
            }
        }

        /// <summary>
        /// When the tab is disabled while the Clara panel is showing, the menu falls back to the
        /// player list so no panel is left visible without its tab.
        /// </summary>
        public void SetClaraTabEnabled(bool enabled)
        {
            if (claraPanelButton != null)
            {
                claraPanelButton.gameObject.SetActive(enabled);
            }

            if (!enabled && claraPanel != null && claraPanel.activeSelf)
            {
                OpenPlayerListPanel();
            }
        }

        /// <summary>
        /// Every tab method follows the same pattern. The selected tab's button becomes
        /// non-interactable, the other buttons become interactable, and only the selected panel is
        /// active.
        /// </summary>
        public void OpenChatPanel()
        {
            playerListPanelButton.interactable = true;
            emojiPanelButton.interactable = true;
            chatPanelButton.interactable = false;
            if (claraPanelButton != null)
            {
                claraPanelButton.interactable = true;
            }
            playerListPanel.SetActive(false);
            emojiPanel.SetActive(false);
            chatPanel.SetActive(true);
            if (claraPanel != null)
            {
                claraPanel.SetActive(false);
            }

        }

        public void OpenPlayerListPanel()
        {
            playerListPanelButton.interactable = false;
            emojiPanelButton.interactable = true;
            chatPanelButton.interactable = true;
            if (claraPanelButton != null)
            {
                claraPanelButton.interactable = true;
            }
            playerListPanel.SetActive(true);
            emojiPanel.SetActive(false);
            chatPanel.SetActive(false);
            if (claraPanel != null)
            {
                claraPanel.SetActive(false);
            }
        }

        public void OpenEmojiPanel()
        {
            playerListPanelButton.interactable = true;
            emojiPanelButton.interactable = false;
            chatPanelButton.interactable = true;
            if (claraPanelButton != null)
            {
                claraPanelButton.interactable = true;
            }
            playerListPanel.SetActive(false);
            emojiPanel.SetActive(true);
            chatPanel.SetActive(false);
            if (claraPanel != null)
            {
                claraPanel.SetActive(false);
            }
        }

        /// <summary>
        /// If the Clara panel is not assigned, all the other panels are simply hidden.
        /// </summary>
        public void OpenClaraPanel()
        {
            playerListPanelButton.interactable = true;
            emojiPanelButton.interactable = true;
            chatPanelButton.interactable = true;
            if (claraPanelButton != null)
            {
                claraPanelButton.interactable = false;
            }
            playerListPanel.SetActive(false);
            emojiPanel.SetActive(false);
            chatPanel.SetActive(false);
            if (claraPanel != null)
            {
                claraPanel.SetActive(true);
            }
        }

        /// <summary>
        /// workspaceController is assigned only in SetCurrentContentDisplay, so until an Open has
        /// run this saves nothing.
        /// </summary>
        public void SaveWorkspace()
        {
            if ((workspaceController != null) && (workspaceController.workspaceIdentifier != null))
            {
                workspaceController.SaveOnline();
            }
            // Invoke looks the method up by its name string, so renaming UpdateWorkspaceChanged
            // would quietly stop this refresh. The refresh is scheduled even when no save was
            // made.
            Invoke("UpdateWorkspaceChanged", 1f);
        }

        /// <summary>
        /// Hides the marker first. A moderator or participant whose customization forbids saving
        /// keeps it hidden.
        /// </summary>
        public void UpdateWorkspaceChanged()
        {
            workspacesHasUnsavedChanges.SetActive(false);
            if (LocalPlayer.IsEventModerator && !CustomizationLoader.Instance.customizationSetting.allowSaveWorkspaceForModerators)
            {
                return;
            }
            else if (LocalPlayer.IsEventParticipant && !CustomizationLoader.Instance.customizationSetting.allowSaveWorkspaceForParticipants)
            {
                return;
            }
            else
            {
                if ((workspaceController != null) && (workspaceController.workspaceIdentifier != null))
                {
                    // The check is asynchronous, so the marker may appear after this method
                    // returns.
                    workspaceController.WorkspaceIsDirtyAsync(delegate (bool isDirty)
                    {
                        workspacesHasUnsavedChanges.SetActive(isDirty);
                    });
                }
            }
        }
    }
}
