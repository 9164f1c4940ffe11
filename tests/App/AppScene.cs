/*
 * Gives each player menu test a whole app scene to drive. BuildApp starts an in-process backend;
 * spawns the platform client, rooms, content, workspace, media, popup, hotkeys and rig manager;
 * and then wires a PlayerMenu to buttons, labels and panels that the tests reach through protected
 * fields. The constructor hooks the menu's static open and close events into MenuEvents, and
 * Dispose unhooks them before the scene and the backend are disposed. BuildApp must run before any
 * field is used, and RunUntil steps frames while a test waits for the backend's HTTP replies.
 */
using System.Collections.Generic;
using Melritec.Spaces;
using Melritec.Spaces.Clara.Context;
using Melritec.Spaces.Customization;
using Melritec.Spaces.Platform;
using Melritec.Spaces.Platform.SpacesPlatformClient;
using Melritec.Spaces.PlayerRig;
using Melritec.Spaces.Utils;
using Melritec.Spaces.Gateway;
using HoloToolkit.Unity;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Spaces.Tests.App
{
    /// <summary>
    /// The app's scene: a player menu with its buttons and tabs, the rig manager with a desktop
    /// and a VR rig, the hotkeys and main menu, rooms, the content list, the workspace and the
    /// Spaces backend (the stand-in server, in-process).
    /// </summary>
    public abstract class AppScene : SceneTest
    {
        /// <summary>
        /// Null until BuildApp runs, which is why Dispose checks it.
        /// </summary>
        protected GatewayServer Backend;
        protected PlayerMenu Menu;
        protected GameObject MenuObject;
        protected GameObject MainMenu;
        protected Button WorkspaceButton;
        protected Button RoomButton;
        protected Button ClaraTab;
        protected GameObject Unsaved;
        protected GameObject ClaraPanel;
        /// <summary>
        /// Keyed by the names the tests look up, and each entry is given to the PlayerMenu field of
        /// the matching name.
        /// </summary>
        protected readonly Dictionary<string, GameObject> Buttons = new();
        protected TextMeshProUGUI WorkspaceLabel;
        protected TextMeshProUGUI RoomLabel;
        protected GameObject Popup;
        protected TextMeshProUGUI PopupTitle;
        protected SpacesPlayerRig DesktopRig;
        protected SpacesPlayerRig VrRig;
        protected RoomController Rooms;
        /// <summary>
        /// Records "opened" and "closed" in the order the static events fire, so tests can check
        /// that an event comes only on a real change.
        /// </summary>
        protected readonly List<string> MenuEvents = new();

        /// <summary>
        /// The events are static, so they would keep this instance alive and keep adding to its
        /// list after the test unless Dispose removes the handlers.
        /// </summary>
        protected AppScene()
        {
            PlayerMenu.OnPlayerMenuOpened += Opened;
            PlayerMenu.OnPlayerMenuClosed += Closed;
        }

        public override void Dispose()
        {
            PlayerMenu.OnPlayerMenuOpened -= Opened;
            PlayerMenu.OnPlayerMenuClosed -= Closed;
            base.Dispose();
            // Backend stays null when a test never called BuildApp.
            Backend?.Dispose();
        }

        private void Opened() => MenuEvents.Add("opened");

        private void Closed() => MenuEvents.Add("closed");

        private static Button NewButton(string name) => new GameObject(name).AddComponent<Button>();

        private static T Child<T>(string name, Transform parent) where T : Component
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent);
            return go.AddComponent<T>();
        }

        /// <summary>Builds the scene; the first frame runs the Starts.</summary>
        protected void BuildApp(
            SpacesPlayerRigType rigType = SpacesPlayerRigType.PrefabDesktop,
            LocalPlayer.EventRole role = LocalPlayer.EventRole.None,
            RoomController.RoomType roomType = RoomController.RoomType.Workspace,
            string sessionSuffix = null,
            bool claraEnabled = true,
            bool moderatorsMaySave = false)
        {
            // The platform client spawned below gets this server's Url and the same key, so its
            // requests go to this backend.
            Backend = new GatewayServer(0, "backend-key", 1000, 3600);
            Backend.Start();
            Spawn<SpacesPlatformClient>("Platform", null, ("backendUrl", Backend.Url), ("apiKey", "backend-key"));
            Spawn<LocalPlayer>("Local Player", null, ("eventRole", role));
            Spawn<CustomizationLoader>("Customization", null, ("customizationSetting", new CustomizationSetting { allowSaveWorkspaceForModerators = moderatorsMaySave }));
            Spawn<ClaraFeatureGate>("Clara Gate", null, ("isClaraEnabled", claraEnabled));
            // The room tests read the room type and session suffix given here back through the
            // room button's label.
            Rooms = Spawn<RoomController>("Rooms", null, ("currentRoom", new RoomController.RoomInviteInfo { roomType = roomType, sessionSuffix = sessionSuffix }));
            // "lab" matches the content entry named "Chemistry Lab", which the room button and the
            // popup show.
            Spawn<RoomLoadingHelper>("Room Loading").locationIdentifier = "lab";
            Spawn<ContentListManager>("Content", null, ("contentList", new List<Content>
            {
                new Content { identifier = "hall", locationName = "Hall" },
                new Content { identifier = "lab", locationName = "Chemistry Lab" },
            }));
            // Same identifier and name as the workspace one test saves to the backend.
            Spawn<WorkspaceController>("Workspace", null, ("workspaceIdentifier", "ws-1"), ("workspaceName", "Team Board"));
            // The beaker is the built-in template the spawn test copies: a trigger box collider, a
            // grabbable joined to its rigidbody and a child with a MeshRenderer. It stays inactive
            // until all of these are added.
            var beaker = new GameObject("Beaker");
            beaker.SetActive(false);
            beaker.AddComponent<BoxCollider>().isTrigger = true;
            beaker.AddComponent<Pritatec.Grabbable>().connectedRigidbody = beaker.AddComponent<Rigidbody>();
            new GameObject("Liquid", typeof(MeshRenderer)).transform.SetParent(beaker.transform);
            beaker.SetActive(true);
            // Only these two names resolve when the menu spawns a built-in object; any other name
            // gets a warning.
            Spawn<MediaController>("Media", null, ("builtInObjects", new List<GameObject> { beaker, new GameObject("Flask") }));
            PopupTitle = new GameObject("Popup Title").AddComponent<TextMeshProUGUI>();
            Popup = new GameObject("Popup Panel");
            // Starts hidden, so the tests can see the popup open when a workspace or room button
            // is clicked.
            Popup.SetActive(false);
            Spawn<RoomEnteringPopup>("Popup", null, ("panel", Popup), ("title", PopupTitle));
            MainMenu = new GameObject("Main Menu");
            MainMenu.AddComponent<MainMenuUI>();
            // Starts hidden; one test turns it on to check that opening the player menu hides it.
            MainMenu.SetActive(false);
            Spawn<HotkeyManager>("Hotkeys", null, ("mainMenu", MainMenu.GetComponent<MainMenuUI>()));
            DesktopRig = Spawn<SpacesPlayerRig>("Desktop Rig");
            VrRig = Spawn<SpacesPlayerRig>("VR Rig");
            Spawn<SpacesRigManager>("Rigs", null, ("rigType", rigType), ("desktopRig", DesktopRig), ("vrRig", VrRig));

            // This object is kept inactive until every PlayerMenu reference below is set, and it
            // is activated only at the end.
            var menu = new GameObject("Player Menu");
            menu.SetActive(false);
            menu.AddComponent<SolverBodyLock>();
            menu.AddComponent<DesktopSolver>();
            MenuObject = new GameObject("Menu");
            MenuObject.transform.SetParent(menu.transform);
            WorkspaceButton = NewButton("Workspace Button");
            RoomButton = NewButton("Room Button");
            ClaraTab = NewButton("Clara Tab");
            Unsaved = new GameObject("Unsaved");
            // Starts hidden; the unsaved-changes tests wait for the menu to show it.
            Unsaved.SetActive(false);
            ClaraPanel = new GameObject("Clara Panel");
            // The labels are children of their buttons, and the tests read the label text
            // separately from the button's visibility.
            WorkspaceLabel = Child<TextMeshProUGUI>("Label", WorkspaceButton.transform);
            RoomLabel = Child<TextMeshProUGUI>("Label", RoomButton.transform);
            foreach (var name in new[] { "journal", "screenShare", "pen3D", "stickyNote", "whiteboard" })
            {
                Buttons[name] = new GameObject(name);
            }
            Menu = menu.AddComponent<PlayerMenu>();
            Menu.menuObject = MenuObject;
            Menu.mainMenu = MainMenu;
            Menu.workspacesHasUnsavedChanges = Unsaved;
            Menu.journalButton = Buttons["journal"];
            Menu.screenShareButton = Buttons["screenShare"];
            Menu.pen3DButton = Buttons["pen3D"];
            Menu.stickyNoteButton = Buttons["stickyNote"];
            Menu.whiteboardButton = Buttons["whiteboard"];
            Menu.workspaceButtonLabel = WorkspaceLabel;
            Menu.roomButtonLabel = RoomLabel;
            // The remaining references are handed over by field name through With instead of by
            // direct assignment.
            With(Menu, ("workspaceButton", WorkspaceButton), ("roomButton", RoomButton), ("closeAppButton", NewButton("Close App")),
                ("playerListPanelButton", NewButton("Players Tab")), ("emojiPanelButton", NewButton("Emoji Tab")),
                ("chatPanelButton", NewButton("Chat Tab")), ("claraPanelButton", ClaraTab),
                ("playerListPanel", new GameObject("Players Panel")), ("emojiPanel", new GameObject("Emoji Panel")),
                ("chatPanel", new GameObject("Chat Panel")), ("claraPanel", ClaraPanel));
            menu.SetActive(true);
            EngineHost.Step(0.02f);
        }

        /// <summary>Steps frames in real time until the condition holds (the backend answers over HTTP).</summary>
        protected static void RunUntil(System.Func<bool> condition)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            // The limit is ten seconds of real time on the stopwatch, not game time. Each pass
            // adds one 0.02 s frame, and a condition that already holds returns without running a
            // frame.
            while (!condition())
            {
                Xunit.Assert.True(clock.Elapsed.TotalSeconds < 10, "timed out waiting for the scene");
                EngineHost.Step(0.02f);
                // The short sleep between frames gives the backend time to answer.
                System.Threading.Thread.Sleep(2);
            }
        }
    }
}
