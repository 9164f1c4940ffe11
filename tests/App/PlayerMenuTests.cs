/*
 * Drives the player menu in the scene AppScene builds, through simulated input, direct calls and
 * button clicks, and checks what it shows and which events it raises. Input goes through Press,
 * which holds a control for two frames and then releases it, and the backend tests wait on the
 * in-process server with RunUntil. Each test builds its own scene with the role, rig, room and
 * feature settings it needs.
 */
using System.Linq;
using HoloToolkit.Unity;
using Melritec.Spaces;
using Melritec.Spaces.Clara;
using Melritec.Spaces.Clara.Context;
using Melritec.Spaces.Platform;
using Melritec.Spaces.Platform.SpacesPlatformClient;
using Melritec.Spaces.PlayerRig;
using Melritec.Spaces.Utils;
using Pritatec;
using UnityEngine;
using Xunit;

namespace Spaces.Tests.App
{
    public class PlayerMenuTests : AppScene
    {
        /// <summary>
        /// The control is held at 1 for two frames and then set back to 0 for one more frame, so
        /// the next Press starts from a released control.
        /// </summary>
        private static void Press(string control)
        {
            EngineHost.SetInput(control, 1f);
            EngineHost.Step(0.02f);
            EngineHost.Step(0.02f);
            EngineHost.SetInput(control, 0f);
            EngineHost.Step(0.02f);
        }

        [Fact]
        public void TheHotkeyOrAnEmptyHandsMenuButtonTogglesTheMenu()
        {
            BuildApp(SpacesPlayerRigType.PrefabVr);
            var left = Spawn<SWX_XR_Controller>("Left Hand", null, ("isRight", false));
            Spawn<SWX_XR_Controller>("Right Hand", null, ("isRight", true));

            // Three different controls each toggle the menu, and MenuEvents shows one event per
            // toggle in order.
            Press("key Tab");
            Assert.True(Menu.MenuIsOpen);
            Press("left menuButton");
            Assert.False(Menu.MenuIsOpen);
            Press("right secondaryButton");
            Assert.True(Menu.MenuIsOpen);
            Assert.Equal(new[] { "opened", "closed", "opened" }, MenuEvents);

            var cube = new GameObject("Cube");
            cube.AddComponent<Rigidbody>();
            var grabbable = cube.AddComponent<Grabbable>();
            // Puts the cube in reach of the left hand. The trigger is then held rather than
            // pressed, so it stays at 1 through the primary button press that follows.
            EngineHost.Deliver(left.gameObject, "OnTriggerStay", cube.AddComponent<BoxCollider>());
            EngineHost.SetInput("left trigger", 1f);
            Press("left primaryButton");
            // With a grabbable in reach, the primary button grabs the cube and does not toggle the
            // menu, which stays open from the last press.
            Assert.Same(grabbable, left.grabbedBaseGrabbable);
            Assert.True(Menu.MenuIsOpen);
        }

        [Fact]
        public void WhileClaraTakesTheVrButtonsTheSecondaryButtonsAreHers()
        {
            BuildApp(SpacesPlayerRigType.PrefabVr);
            Spawn<ClaraVRHotkeyHandler>("Clara Hotkeys");
            var clara = new GameObject("Clara");
            clara.AddComponent<ClaraAIService>();
            clara.AddComponent<ClaraChatUI>();
            clara.AddComponent<ClaraChatManager>();
            Spawn<SWX_XR_Controller>("Right Hand", null, ("isRight", true));
            Spawn<SWX_XR_Controller>("Left Hand", null, ("isRight", false));

            // Once the Clara objects exist, the right secondary button no longer opens the menu,
            // and the right primary button opens it instead.
            Press("right secondaryButton");
            Assert.False(Menu.MenuIsOpen);
            Press("right primaryButton");
            Assert.True(Menu.MenuIsOpen);
        }

        /// <summary>
        /// Role None gives the journal hidden and screen share and tools shown, while Participant
        /// gives the reverse.
        /// </summary>
        [Theory]
        [InlineData(LocalPlayer.EventRole.None, false, true, true)]
        [InlineData(LocalPlayer.EventRole.Participant, true, false, false)]
        public void OpeningClosesTheMainMenuAndShowsTheButtonsTheRoleMayUse(LocalPlayer.EventRole role, bool journal, bool screenShare, bool tools)
        {
            BuildApp(role: role);
            // Turned on first, so the test can show that Open hides it.
            MainMenu.SetActive(true);

            Menu.Open();

            Assert.False(MainMenu.activeSelf);
            Assert.True(MenuObject.activeSelf);
            Assert.Equal(new[] { "opened" }, MenuEvents);
            Assert.Equal(journal, Buttons["journal"].activeSelf);
            Assert.Equal(screenShare, Buttons["screenShare"].activeSelf);
            Assert.Equal(new[] { tools, tools, tools }, new[] { "pen3D", "stickyNote", "whiteboard" }.Select(b => Buttons[b].activeSelf));
        }

        [Fact]
        public void CloseAndToggleRaiseTheirEventsOnlyOnAChange()
        {
            BuildApp();

            // The menu starts closed, so this Close raises nothing. The two Toggles open and then
            // close it, and the last Close again finds it closed: two events in all.
            Menu.Close();
            Menu.Toggle();
            Menu.Toggle();
            Menu.Close();

            Assert.Equal(new[] { "opened", "closed" }, MenuEvents);
            Assert.False(MenuObject.activeSelf);
        }

        [Fact]
        public void TheDesktopLayoutRidesOnTheRigAndTheVrLayoutOnTheBody()
        {
            BuildApp();
            // The default rig is the desktop one, so the menu hangs under that rig at a fixed
            // local offset, with the body-lock solver off and the Clara tab hidden.
            Assert.Same(DesktopRig.transform, Menu.transform.parent);
            Assert.Equal(new Vector3(0f, 1.7f, 1.25f), Menu.transform.localPosition);
            Assert.False(Menu.GetComponent<SolverBodyLock>().enabled);
            Assert.True(Menu.GetComponent<DesktopSolver>().enabled);
            Assert.False(ClaraTab.gameObject.activeSelf);

            // Switching to XR detaches the menu, swaps which solver is enabled, and shows the
            // Clara tab because the gate is on by default.
            Menu.SetupPlayerMenuForXR();

            Assert.Null(Menu.transform.parent);
            Assert.True(Menu.GetComponent<SolverBodyLock>().enabled);
            Assert.Equal(new Vector3(0f, 0f, 2f), Menu.GetComponent<SolverBodyLock>().offset);
            Assert.False(Menu.GetComponent<DesktopSolver>().enabled);
            Assert.True(ClaraTab.gameObject.activeSelf);
        }

        [Fact]
        public void TheClaraTabFollowsTheFeatureGateAndItsSwitch()
        {
            BuildApp(SpacesPlayerRigType.PrefabVr, claraEnabled: false);
            // With the gate off, the tab stays hidden even in VR.
            Assert.False(ClaraTab.gameObject.activeSelf);

            Menu.SetClaraTabEnabled(true);
            Menu.OpenClaraPanel();
            Assert.True(ClaraPanel.activeSelf);
            // While its panel is open, the Clara tab cannot be pressed again.
            Assert.False(ClaraTab.interactable);

            // Switching the tab off also hides its panel and makes the tab pressable again.
            Menu.SetClaraTabEnabled(false);
            Assert.False(ClaraTab.gameObject.activeSelf);
            Assert.False(ClaraPanel.activeSelf);
            Assert.True(ClaraTab.interactable);
        }

        [Fact]
        public void InAWorkspaceTheButtonIsNamedAfterTheBackendsWorkspace()
        {
            BuildApp();
            var stored = false;
            // Saves the workspace BuildApp named to the backend first, and waits for the callback
            // before the menu is opened.
            SpacesPlatformClient.instance.SaveWorkspace(new Workspace { identifier = "ws-1", name = "Team Board" }, _ => stored = true, null);
            RunUntil(() => stored);

            Menu.Open();
            // The workspace button appears only after the backend answers, so the test steps
            // frames until it does.
            RunUntil(() => WorkspaceButton.gameObject.activeSelf);
            WorkspaceButton.onClick.Invoke();

            Assert.Equal("Team Board", WorkspaceLabel.text);
            Assert.False(RoomButton.gameObject.activeSelf);
            Assert.True(Popup.activeSelf);
            Assert.Equal("Team Board", PopupTitle.text);
        }

        /// <summary>
        /// A numeric suffix is shown one higher ("2" gives #3), any other text is shown as it
        /// stands, and no suffix gives #1; the popup always shows the bare location name.
        /// </summary>
        [Theory]
        [InlineData("2", "Chemistry Lab #3")]
        [InlineData("east", "Chemistry Lab #east")]
        [InlineData(null, "Chemistry Lab #1")]
        public void InARoomTheButtonNamesTheRoomAndItsInstance(string sessionSuffix, string label)
        {
            BuildApp(roomType: RoomController.RoomType.Room, sessionSuffix: sessionSuffix);

            Menu.Open();
            RoomButton.onClick.Invoke();

            Assert.Equal(label, RoomLabel.text);
            Assert.Equal("Chemistry Lab", PopupTitle.text);
            Assert.True(Popup.activeSelf);
        }

        [Fact]
        public void WhileARoomLoadsTheButtonWaitsForTheNextOpen()
        {
            BuildApp(roomType: RoomController.RoomType.Room);
            // Starts loading the start room, so the Open below happens mid-load.
            Rooms.GotoStartroom(true);

            Menu.Open();
            // The button stays hidden for the open that falls in the load and appears only when
            // the menu is opened again after a frame.
            Assert.False(RoomButton.gameObject.activeSelf);

            EngineHost.Step(0.02f);
            Menu.Close();
            Menu.Open();
            Assert.True(RoomButton.gameObject.activeSelf);
        }

        [Fact]
        public void TheUnsavedMarkerShowsUntilTheWorkspaceIsSaved()
        {
            BuildApp();
            // A spawn marks the workspace as changed, the save clears the marker, and a second
            // spawn followed by Open brings it back.
            Menu.SpawnObject(new GameObject("Beaker"));
            RunUntil(() => Unsaved.activeSelf);

            Menu.SaveWorkspace();
            RunUntil(() => !Unsaved.activeSelf);

            Menu.SpawnObject(new GameObject("Flask"));
            Menu.Open();
            RunUntil(() => Unsaved.activeSelf);
        }

        [Fact]
        public void ARoleNotAllowedToSaveNeverSeesTheMarker()
        {
            BuildApp(role: LocalPlayer.EventRole.Moderator, moderatorsMaySave: false);
            Menu.SpawnObject(new GameObject("Beaker"));
            var clock = System.Diagnostics.Stopwatch.StartNew();

            // The condition watches only the clock, so frames run for half a second of real time
            // to give the marker a chance to appear.
            RunUntil(() => clock.Elapsed.TotalSeconds > 0.5);

            Assert.False(Unsaved.activeSelf);
        }

        [Fact]
        public void ASpawnedObjectIsACopyOfTheBuiltInOneAtTheMenuAndTheMenuToggles()
        {
            BuildApp();
            // The spawned copy is expected exactly here.
            Menu.transform.position = new Vector3(2f, 1.5f, 3f);

            Menu.SpawnObject(new GameObject("Beaker"));

            var placed = Object.FindObjectsOfType<WorkspaceObject>().Single();
            Assert.Equal("Beaker", placed.properties.name);
            Assert.Equal(new Vector3(2f, 1.5f, 3f), placed.transform.position);
            // These components come from the beaker template BuildApp gave to MediaController, not
            // from the bare object passed in.
            Assert.True(placed.GetComponent<BoxCollider>().isTrigger);
            Assert.Same(placed.GetComponent<Rigidbody>(), placed.GetComponent<Pritatec.Grabbable>().connectedRigidbody);
            Assert.NotNull(placed.GetComponentInChildren<MeshRenderer>());
            Assert.Equal(WorkspaceObject.WorkspaceObjectType.BuiltIn, placed.properties.type);
            Assert.Null(placed.properties.identifier);
            // The menu was closed after BuildApp, so the spawn toggled it open.
            Assert.True(Menu.MenuIsOpen);

            // Only names in the media list resolve, so this one logs a warning and adds no object.
            Menu.SpawnObject(new GameObject("Teapot"));
            Assert.Contains("[MediaController] No built-in object named 'Teapot'.", Warnings);
            Assert.Single(Object.FindObjectsOfType<WorkspaceObject>());
        }

        [Fact]
        public void GoingToTheStartRoomClosesTheMenuAndLoadsIt()
        {
            BuildApp(roomType: RoomController.RoomType.Room);
            Menu.Open();

            // The second call adds no event, so the menu closes once; the scene change is checked
            // after one more frame.
            Menu.GotoStartroom();
            Menu.GotoStartroom();
            EngineHost.Step(0.02f);

            Assert.Equal(new[] { "opened", "closed" }, MenuEvents);
            Assert.Equal("StartRoom", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
            Assert.Equal(RoomController.RoomType.StartRoom, Rooms.GetCurrentRoomInfo().roomType);
        }

        [Fact]
        public void ClarasEnterSpaceGoesToTheStartRoomAndCloseAppQuits()
        {
            BuildApp(roomType: RoomController.RoomType.Room);
            var executor = new GameObject("Clara Functions").AddComponent<ClaraFunctionExecutor>();

            // Of the two functions, the unknown type only logs a warning, while startRoom moves
            // the player to the start room.
            executor.ExecuteAll(new ClaraFunctionParser().ParseComplete("[[enter_space:type=campus]] [[enter_space:type=startRoom]]").Functions);
            EngineHost.Step(0.02f);
            Menu.CloseApp();

            Assert.Equal(RoomController.RoomType.StartRoom, Rooms.GetCurrentRoomInfo().roomType);
            Assert.Contains("[ClaraFunctionExecutor] Unknown space type 'campus'.", Warnings);
            // Application.Quit here only logs, so the log is what the test checks.
            Assert.Contains(Logs, l => l.Text == "[Application] Quit");
        }
    }
}
