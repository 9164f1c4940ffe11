/*
 * Tests PlayMaker actions that drive grabbing, snapping, locking, marking, rotating and speech
 * clips. Acting builds a fresh FSM with the action in its "Acting" state and stores it in the fsm
 * field. FinishedGoesToDone and Then add states and FINISHED transitions to that latest machine.
 * Action fields are set after the state is added, and one EngineHost.Step of 0.02 s then enters
 * the start state and runs the action. Assertions read component state, logged errors through
 * Errors, and fsm.ActiveStateName to see where the machine ended up.
 */
using System.Linq;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using Melritec.TTS;
using Pritatec;
using TMPro;
using UnityEngine;
using Xunit;

namespace Spaces.Tests.PlayMaker
{
    /// <summary>
    /// Each action runs in the "Acting" state of an FSM; "Leave" moves it to "Idle" and
    /// FINISHED to "Done".
    /// </summary>
    public class ActionTests : SceneTest
    {
        /// <summary>
        /// Replaced on every Acting call; later helpers and SendEvent act only on the most recent
        /// machine.
        /// </summary>
        private PlayMakerFSM fsm;

        private T Acting<T>(T action) where T : FsmStateAction
        {
            // Each call adds a new GameObject, so a test that calls Acting twice leaves the first
            // machine in the scene alongside the second.
            fsm = new GameObject("Machine").AddComponent<PlayMakerFSM>();
            fsm.AddState("Acting", action);
            fsm.AddState("Idle");
            fsm.AddState("Done");
            // "Leave" is how tests exit an action on demand, which is where resetOnExit undoes its
            // effect.
            fsm.AddTransition("Acting", "Leave", "Idle");
            return action;
        }

        private void FinishedGoesToDone() => fsm.AddTransition("Acting", "FINISHED", "Done");

        /// <summary>A further state, entered when the one before finishes; its fields are set after it is added.</summary>
        private T Then<T>(string after, string state, T action) where T : FsmStateAction
        {
            fsm.AddState(state, action);
            // Entered only when the state named by after finishes, so a chain advances one state
            // per FINISHED.
            fsm.AddTransition(after, "FINISHED", state);
            return action;
        }

        private static FsmGameObject Ref(GameObject target) => new FsmGameObject { Value = target };

        /// <summary>
        /// Keeps just the text of error-level log entries so tests can match messages by their
        /// ending.
        /// </summary>
        private IQueryable<string> Errors => Logs.Where(l => l.Type == LogType.Error).Select(l => l.Text).AsQueryable();

        private static Grabbable Cube(string name = "Cube")
        {
            var cube = new GameObject(name);
            // Rigidbody and BoxCollider are added before Grabbable so the grabbable finds them
            // when it is added.
            cube.AddComponent<Rigidbody>();
            cube.AddComponent<BoxCollider>();
            return cube.AddComponent<Grabbable>();
        }

        private static VRButton Button(string name, Transform parent)
        {
            var button = new GameObject(name);
            // Built inactive so Unity defers the VRButton's Awake and OnEnable until activation.
            // By then the private touchSpriteRenderer has been set through SetField.
            button.SetActive(false);
            button.transform.SetParent(parent);
            button.AddComponent<BoxCollider>();
            button.AddComponent<SpriteRenderer>();
            var touch = new GameObject("Touch").AddComponent<SpriteRenderer>();
            touch.transform.SetParent(button.transform);
            var vrButton = button.AddComponent<VRButton>();
            EngineHost.SetField(vrButton, "touchSpriteRenderer", touch);
            button.SetActive(true);
            return vrButton;
        }

        [Fact]
        public void LockObjectAndLockSnapFieldLockAndUnlock()
        {
            var cube = Cube();
            var lockCube = Acting(new LockObject());
            lockCube.gameObject = Ref(cube.gameObject);
            // The step enters "Acting" and runs the lock, so the cube is non-interactable right
            // away.
            EngineHost.Step(0.02f);
            Assert.False(cube.IsInteractable);

            var field = new GameObject("Field").AddComponent<SnapField>();
            var lockField = Acting(new LockSnapField());
            lockField.snapFieldObject = Ref(field.gameObject);
            lockField.resetOnExit = true;
            EngineHost.Step(0.02f);
            Assert.True(field.IsLocked);
            // Leaving with resetOnExit set unlocks the field again.
            fsm.SendEvent("Leave");
            Assert.False(field.IsLocked);
        }

        [Fact]
        public void LockObjectReportsAMissingComponent()
        {
            var plain = new GameObject("Plain");
            var lockPlain = Acting(new LockObject());
            lockPlain.gameObject = Ref(plain);
            // The action still sends FINISHED after logging the missing component, which is why
            // the machine reaches "Done".
            FinishedGoesToDone();

            EngineHost.Step(0.02f);

            Assert.Equal("Missing Interactable or Snapfield component on Plain", lockPlain.ErrorCheck());
            Assert.Contains(Errors, e => e.EndsWith("Missing Interactable or Snapfield component on Plain"));
            Assert.Equal("Done", fsm.ActiveStateName);
        }

        [Fact]
        public void MarkObjectMarksWithItsColourAndResetsOnExit()
        {
            var cube = Cube();
            // Deactivated while the highlight config is assigned, so HighlightController's
            // activation runs with a config in place.
            cube.gameObject.SetActive(false);
            var highlight = cube.gameObject.AddComponent<HighlightController>();
            highlight.config = ScriptableObject.CreateInstance<HighlightingEffectConfiguration>();
            cube.gameObject.SetActive(true);
            var mark = Acting(new MarkObject());
            mark.gameObject = Ref(cube.gameObject);
            mark.markedColorOverride = new FsmColor { Value = Color.green };
            mark.resetOnExit = true;

            EngineHost.Step(0.02f);
            Assert.True(highlight.IsMarked);
            Assert.Equal(Color.green, highlight.MarkedColorOverride);

            fsm.SendEvent("Leave");
            Assert.False(highlight.IsMarked);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void PlaySpeechClipPlaysShowsAndFinishes(bool waitForEndOfClip)
        {
            var speaker = new GameObject("Speaker").AddComponent<AudioSource>();
            var subtitle = new GameObject("Subtitle").AddComponent<TextMeshProUGUI>();
            var clip = ScriptableObject.CreateInstance<SpeechClip>();
            // 100 samples at 1000 Hz make a 0.1 s clip.
            clip.audioClip = AudioClip.Create("line", 100, 1, 1000, false);
            clip.text = "Welcome to the lab.";
            var play = Acting(new PlaySpeechClip());
            // finishedEvent is "Spoken", so finishing moves the machine to "Done" through this
            // transition.
            fsm.AddTransition("Acting", "Spoken", "Done");
            play.AudioSource = new FsmOwnerDefault { OwnerOption = OwnerOption.SpecifyGameObject, GameObject = Ref(speaker.gameObject) };
            play.speechClip = new FsmObject { Value = clip };
            play.volume = 0.5f;
            play.speechDisplay = Ref(subtitle.gameObject);
            play.WaitForEndOfClip = waitForEndOfClip;
            play.finishedEvent = new FsmEvent("Spoken");

            EngineHost.Step(0.02f);
            Assert.True(speaker.isPlaying);
            Assert.Equal(0.5f, speaker.volume);
            Assert.Equal("Welcome to the lab.", subtitle.text);
            // Without waiting, the event fires on entry; with waiting, the machine stays in
            // "Acting" while the clip plays.
            Assert.Equal(waitForEndOfClip ? "Acting" : "Done", fsm.ActiveStateName);

            // After six more frames the machine is in "Done" in both cases.
            Frames(6);
            Assert.Equal("Done", fsm.ActiveStateName);
        }

        [Fact]
        public void ReleaseGrabbableAndReleasePressableLetGo()
        {
            var hand = new GameObject("Right Hand").AddComponent<SWX_XR_Controller>();
            hand.isRight = true;
            var cube = Cube();
            // A trigger contact from the right hand plus a full right trigger makes the hand grab
            // the cube within one step.
            EngineHost.Deliver(hand.gameObject, "OnTriggerStay", cube.GetComponent<BoxCollider>());
            EngineHost.SetInput("right trigger", 1f);
            EngineHost.Step(0.02f);
            Assert.True(cube.IsGrabbed);
            var pressable = new GameObject("Button").AddComponent<Pressable>();
            // Latches the pressable through its private isLocked field so ReleasePressable has
            // something to release.
            EngineHost.SetField(pressable, "isLocked", true);

            Acting(new ReleaseGrabbable()).grabbableObject = Ref(cube.gameObject);
            Then("Acting", "Unlatching", new ReleasePressable()).PressableGO = Ref(pressable.gameObject);
            // Both releases finish within the single step, leaving the machine in "Done".
            fsm.AddTransition("Unlatching", "FINISHED", "Done");
            EngineHost.Step(0.02f);

            Assert.False(cube.IsGrabbed);
            Assert.Equal("Done", fsm.ActiveStateName);
        }

        [Theory]
        [InlineData(ReleaseSnappedObject.Interaction.ReleaseFromSnapField, false)]
        [InlineData(ReleaseSnappedObject.Interaction.ReleaseSnappable, true)]
        public void ReleaseSnappedObjectFinishesAtOnceOrAfterTheCooldown(ReleaseSnappedObject.Interaction interaction, bool waitForCooldown)
        {
            var field = new GameObject("Field").AddComponent<SnapField>();
            var part = Cube("Part").gameObject.AddComponent<Snappable>();
            // Snaps the part directly, without any FSM.
            field.ExtSnapObject(part);
            var release = Acting(new ReleaseSnappedObject());
            FinishedGoesToDone();
            release.interaction = interaction;
            release.waitForCooldown = waitForCooldown;
            release.snapFieldObject = Ref(field.gameObject);
            release.snappableObject = Ref(part.gameObject);

            EngineHost.Step(0.02f);
            // After one step the part is still snapped in both modes; ReleaseFromSnapField
            // finishes immediately, while ReleaseSnappable stays in "Acting" for its cooldown.
            Assert.Equal(waitForCooldown ? "Acting" : "Done", fsm.ActiveStateName);
            Assert.Same(part, field.snappedObject);

            // Six more frames let the release complete, clearing both the field's and the part's
            // links.
            Frames(6);
            Assert.Equal("Done", fsm.ActiveStateName);
            Assert.Null(field.snappedObject);
            Assert.Null(part.CurrentSnapField);
        }

        [Fact]
        public void APartReplacedOnASnapFieldNoLongerClaimsIt()
        {
            var field = new GameObject("Field").AddComponent<SnapField>();
            var first = Cube("Part 1").gameObject.AddComponent<Snappable>();
            var second = Cube("Part 2").gameObject.AddComponent<Snappable>();
            field.ExtSnapObject(first);
            // The first part is snapped and released from outside the FSM before the second is
            // snapped.
            field.ExtReleaseObject();
            var snap = Acting(new SnapObject());
            snap.snappableObject = Ref(second.gameObject);
            snap.snapFieldObject = Ref(field.gameObject);
            // Releases the first part after the snap finishes; the first part no longer claims the
            // field, and releasing it leaves the second part snapped.
            var release = Then("Acting", "Releasing", new ReleaseSnappedObject());
            release.interaction = ReleaseSnappedObject.Interaction.ReleaseSnappable;
            release.snappableObject = Ref(first.gameObject);

            // Seven frames cover the snap, the release and any cooldown.
            Frames(7);

            Assert.Null(first.CurrentSnapField);
            Assert.Same(second, field.snappedObject);
            Assert.Same(field, second.CurrentSnapField);
        }

        [Fact]
        public void ReturnObjectToStartPositionPutsItBackAtRest()
        {
            var cube = Cube();
            cube.transform.position = new Vector3(1f, 0f, 0f);
            // The start position is recorded when this component is added, at (1, 0, 0); the later
            // move to (5, 3, 0) and the velocity are what the action undoes.
            cube.gameObject.AddComponent<ReturnToStartPosition>();
            cube.transform.position = new Vector3(5f, 3f, 0f);
            cube.GetComponent<Rigidbody>().velocity = Vector3.one;

            var reset = Acting(new ReturnObjectToStartPosition());
            reset.go = Ref(cube.gameObject);
            // The action sends "Reset" rather than FINISHED, so a "Reset" transition leads to
            // "Done".
            reset.sendEvent = new FsmEvent("Reset");
            fsm.AddTransition("Acting", "Reset", "Done");
            EngineHost.Step(0.02f);

            Assert.Equal("Done", fsm.ActiveStateName);
            Assert.Equal(new Vector3(1f, 0f, 0f), cube.transform.position);
            Assert.Equal(Vector3.zero, cube.GetComponent<Rigidbody>().velocity);
        }

        [Fact]
        public void RotarySwitchAndRotatableSettersTurnToAStepALimitOrAnAngle()
        {
            // With three steps, step 2 turns the switch to 90 degrees around the forward axis.
            var rotary = Spawn<RotarySwitch>("Rotary", null, ("stepCount", 3));
            var valve = new GameObject("Valve").AddComponent<Rotatable>();
            var toStep = Acting(new RotarySwitchSetter());
            toStep.RotarySwitchGO = Ref(rotary.gameObject);
            toStep.stepID = new FsmInt { Value = 2 };
            var toLimit = Then("Acting", "Opening", new RotatableSetter());
            toLimit.RotatableGO = Ref(valve.gameObject);
            toLimit.setToLimit = true;
            // Turning a default Rotatable to its upper limit gives a total turn angle of 90.
            toLimit.limit = RotatableSetter.RotatableLimits.UpperLimit;
            EngineHost.Step(0.02f);
            Assert.Equal(Quaternion.AngleAxis(90f, Vector3.forward), rotary.transform.localRotation);
            Assert.Equal(90f, valve.TotalTurnAngle);

            // A new machine; setting the angle to 30 replaces the earlier 90 rather than adding to
            // it.
            var toAngle = Acting(new RotatableSetter());
            toAngle.RotatableGO = Ref(valve.gameObject);
            toAngle.angle = 30f;
            EngineHost.Step(0.02f);
            Assert.Equal(30f, valve.TotalTurnAngle);
        }

        [Fact]
        public void ANoneVariableIsReportedAndNothingTurns()
        {
            var rotary = new GameObject("Rotary").AddComponent<RotarySwitch>();
            var toStep = Acting(new RotarySwitchSetter());
            toStep.RotarySwitchGO = Ref(rotary.gameObject);
            // UseVariable without a variable leaves the value None, so the action logs an error
            // instead of turning.
            toStep.stepID = new FsmInt { UseVariable = true };
            var valve = new GameObject("Valve").AddComponent<Rotatable>();
            // Reached only because the first action still finishes despite its error, so both
            // errors are logged in one step.
            var toAngle = Then("Acting", "Opening", new RotatableSetter());
            toAngle.RotatableGO = Ref(valve.gameObject);
            toAngle.angle = new FsmFloat { UseVariable = true };

            EngineHost.Step(0.02f);

            Assert.Contains(Errors, e => e.EndsWith("The FsmVariable for the StepID is None!"));
            Assert.Contains(Errors, e => e.EndsWith("The FsmVariable for Angle is None!"));
            // The valve keeps its angle of 0.
            Assert.Equal(0f, valve.TotalTurnAngle);
        }

        [Fact]
        public void InteractableSettersReachChildrenAndButtons()
        {
            var panel = new GameObject("Panel").transform;
            var outer = Button("Outer", panel);
            var inner = Button("Inner", outer.transform);
            var shelf = new GameObject("Shelf").transform;
            var bottle = Cube("Bottle");
            bottle.transform.SetParent(shelf);
            // A button with no parent, set directly rather than through a parent.
            var lone = Button("Lone", null);

            Acting(new SetAllChildVRButtonsInteractable()).gameObject = Ref(panel.gameObject);
            Then("Acting", "Shelf", new SetAllChildrenInteractable()).gameObject = Ref(shelf.gameObject);
            Then("Shelf", "Lone", new SetVRButtonInteractable()).gameObject = Ref(lone.gameObject);
            // Aimed at Shelf, which has no VRButton, to produce the missing-component error.
            Then("Lone", "Missing", new SetVRButtonInteractable()).gameObject = Ref(shelf.gameObject);
            EngineHost.Step(0.02f);

            // With their default fields the actions leave every button, nested or lone, and the
            // shelf's child non-interactable.
            Assert.False(outer.IsInteractable);
            Assert.False(inner.IsInteractable);
            Assert.False(bottle.IsInteractable);
            Assert.False(lone.IsInteractable);
            Assert.Contains(Errors, e => e.EndsWith("Missing VRButton component!"));
        }

        [Fact]
        public void SettersWithEveryFrameKeepApplyingUntilTheStateChanges()
        {
            var bottle = Cube("Bottle");
            var set = Acting(new SetObjectInteractable());
            set.gameObject = Ref(bottle.gameObject);
            set.interactable = false;
            set.everyFrame = true;
            set.resetOnExit = true;
            EngineHost.Step(0.02f);

            bottle.IsInteractable = true;
            // everyFrame reapplies false on the next step, overriding the outside change back to
            // true.
            EngineHost.Step(0.02f);
            Assert.False(bottle.IsInteractable);

            fsm.SendEvent("Leave");
            // Leaving with resetOnExit restores the cube to interactable.
            Assert.True(bottle.IsInteractable);
        }

        [Fact]
        public void ShowSnapHologramAndSnapObject()
        {
            var holo = new GameObject("Holo");
            // The hologram starts inactive; showing it is the action's visible effect.
            holo.SetActive(false);
            var field = Spawn<SnapField>("Field", null, ("holoObject", holo));
            field.transform.position = new Vector3(0f, 1f, 0f);
            var part = Cube("Part").gameObject.AddComponent<Snappable>();

            var show = Acting(new ShowSnapHologram());
            show.gameObject = Ref(field.gameObject);
            // resetOnExit hides the hologram again once the "Snap" event moves the machine out of
            // "Acting".
            show.resetOnExit = true;
            var snap = new SnapObject();
            fsm.AddState("Snapping", snap);
            fsm.AddTransition("Acting", "Snap", "Snapping");
            snap.snappableObject = Ref(part.gameObject);
            snap.snapFieldObject = Ref(field.gameObject);
            EngineHost.Step(0.02f);
            Assert.True(holo.activeSelf);

            fsm.SendEvent("Snap");
            Assert.False(holo.activeSelf);
            Assert.Same(part, field.snappedObject);
            Assert.Same(field, part.CurrentSnapField);
            // Snapping places the part at the field's position, (0, 1, 0).
            Assert.Equal(new Vector3(0f, 1f, 0f), part.transform.position);
        }
    }
}
