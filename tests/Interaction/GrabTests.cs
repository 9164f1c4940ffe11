/*
 * Tests grabbing with an SWX_XR_Controller hand and a Grabbable cube. A trigger-stay contact
 * starts hovering, the right trigger grabs, the cube follows the hand while held, and letting go
 * of the trigger releases it. The constructor builds the cube inactive and sets its UnityEvent
 * before activating it, then subscribes C# events that all log to one list so tests can check
 * their order. Further tests cover non-interactable objects, a forced release, grip-only objects,
 * an extra contact and a handover between hands.
 */
using System.Collections.Generic;
using Pritatec;
using UnityEngine;
using UnityEngine.Events;
using Xunit;

namespace Spaces.Tests.Interaction
{
    public class GrabTests : SceneTest
    {
        private readonly List<string> events = new();
        private SWX_XR_Controller hand;
        private Grabbable cube;
        private BoxCollider box;
        private MeshCollider mesh;

        /// <summary>A right hand touching a cube with a box collider and a mesh-collider child.</summary>
        public GrabTests()
        {
            // isRight selects the right-hand inputs, "right trigger" and "right grip".
            hand = Spawn<SWX_XR_Controller>("Right Hand", null, ("isRight", true));
            var cubeObject = new GameObject("Cube");
            cubeObject.SetActive(false);
            // The cube sits 0.5 along z from the hand at the origin; the carry check expects that
            // offset to be kept.
            cubeObject.transform.position = new Vector3(0f, 0f, 0.5f);
            cubeObject.AddComponent<Rigidbody>();
            box = cubeObject.AddComponent<BoxCollider>();
            var child = new GameObject("Handle");
            child.transform.SetParent(cubeObject.transform, false);
            mesh = child.AddComponent<MeshCollider>();
            var grabbedEvent = new UnityEvent();
            grabbedEvent.AddListener(() => events.Add("grabbed event"));
            cube = cubeObject.AddComponent<Grabbable>();
            cube.OnGrabbedEvent = grabbedEvent;
            cubeObject.SetActive(true);
            cube.OnGrabbed += (c, i) => events.Add("grabbed");
            // Records the box collider's trigger flag as OnReleased fires; the expected "False"
            // shows the collider is already solid again at that point.
            cube.OnReleased += (c, i) => events.Add($"released, box trigger {box.isTrigger}");
            cube.OnHoverStart += (c, i) => events.Add("hover start");
            cube.OnHoverEnd += (c, i) => events.Add("hover end");
        }

        /// <summary>
        /// Delivers a trigger-stay with the cube's box to the hand, as physics would while they
        /// overlap.
        /// </summary>
        private void Touch() => EngineHost.Deliver(hand.gameObject, "OnTriggerStay", box);

        private void Trigger(float value)
        {
            EngineHost.SetInput("right trigger", value);
            // One 0.02 s step so the hand reads the new trigger value.
            EngineHost.Step(0.02f);
        }

        [Fact]
        public void AHandGrabsCarriesAndReleasesAGrabbable()
        {
            Touch();
            Trigger(1f);
            // The C# OnGrabbed event fires before the UnityEvent. While held, the box becomes a
            // trigger but the child's mesh collider is left as it was.
            Assert.Equal(new[] { "hover start", "grabbed", "grabbed event" }, events);
            Assert.True(box.isTrigger);
            Assert.False(mesh.isTrigger);
            Assert.Same(cube, hand.grabbedBaseGrabbable);

            hand.transform.position = new Vector3(1f, 2f, 0f);
            EngineHost.Step(0.02f);
            Assert.Equal(new Vector3(1f, 2f, 0.5f), cube.transform.position);

            Trigger(0f);
            // On release the released event comes first, then hover end.
            Assert.Equal(new[] { "hover start", "grabbed", "grabbed event", "released, box trigger False", "hover end" }, events);
            Assert.False(cube.IsGrabbed);
            Assert.Null(hand.grabbedBaseGrabbable);
        }

        [Fact]
        public void ANonInteractableObjectIgnoresTheGrab()
        {
            // A non-interactable cube still reports hover start but never grabs, and its box stays
            // solid.
            cube.IsInteractable = false;

            Touch();
            Trigger(1f);

            Assert.Equal(new[] { "hover start" }, events);
            Assert.False(cube.IsGrabbed);
            Assert.False(box.isTrigger);
        }

        [Fact]
        public void ReleaseFromInteractorLetsGoAndTheGripAloneGrabsOnlyGripObjects()
        {
            Touch();
            Trigger(1f);
            // ReleaseFromInteractor clears both sides of the link: the cube's IsGrabbed and the
            // hand's grabbedBaseGrabbable.
            cube.ReleaseFromInteractor();
            Assert.False(cube.IsGrabbed);
            Assert.Null(hand.grabbedBaseGrabbable);

            // With Grip as the grab button, the trigger is released and the cube touched again;
            // pressing the trigger then no longer grabs, and only the grip input does.
            cube.grabButton = BaseGrabbable.INTERACTIONBUTTON.Grip;
            Trigger(0f);
            Touch();
            Trigger(1f);
            Assert.False(cube.IsGrabbed);
            EngineHost.SetInput("right grip", 1f);
            EngineHost.Step(0.02f);
            Assert.True(cube.IsGrabbed);
        }

        [Fact]
        public void TouchingWhatTheObjectRestsOnKeepsItHovered()
        {
            var table = new GameObject("Table").AddComponent<BoxCollider>();

            Touch();
            // A second contact with a plain collider does not replace the hovered cube, so the
            // grab still goes to the cube and no extra hover events appear.
            EngineHost.Deliver(hand.gameObject, "OnTriggerStay", table);
            Trigger(1f);

            Assert.Equal(new[] { "hover start", "grabbed", "grabbed event" }, events);
        }

        [Fact]
        public void TheOtherHandTakesOverWhatTheFirstHolds()
        {
            var left = Spawn<SWX_XR_Controller>("Left Hand", null, ("isRight", false));
            Touch();
            Trigger(1f);

            // The left hand touches and presses while the right still holds. After the right lets
            // go and the left moves, only the left holds the cube, the cube keeps its z offset
            // from it, and its box stays a trigger.
            EngineHost.Deliver(left.gameObject, "OnTriggerStay", box);
            EngineHost.SetInput("left trigger", 1f);
            EngineHost.Step(0.02f);
            Trigger(0f);
            left.transform.position = new Vector3(-1f, 0f, 0f);
            EngineHost.Step(0.02f);

            Assert.Same(cube, left.grabbedBaseGrabbable);
            Assert.Null(hand.grabbedBaseGrabbable);
            Assert.Equal(new Vector3(-1f, 0f, 0.5f), cube.transform.position);
            Assert.True(box.isTrigger);
        }
    }
}
