/*
 * Tests VRButton and VRUIButton under finger touch, mouse input and far pointer presses. The touch
 * face sits at local z equal to minus its height: 0.1 at rest, lower while highlighted or pushed,
 * 0 when fully pressed, springing back over later frames. The background color tracks idle,
 * highlight, pressed and disabled. Touch places a finger collider at a chosen height in front of
 * the plate and delivers a trigger-stay; clicks counts OnClick. Tests cover re-arming, several
 * fingers holding the button down, which colliders may press, far presses by trigger depth, and
 * the canvas variant.
 */
using Pritatec;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace Spaces.Tests.Interaction
{
    public class VRButtonTests : SceneTest
    {
        /// <summary>
        /// Idle is never assigned to the button, so white is its default background color.
        /// </summary>
        private static readonly Color Idle = Color.white;
        private static readonly Color Lit = Color.yellow;
        private static readonly Color Pressed = Color.green;
        private static readonly Color Off = Color.black;

        private readonly VRButton button;
        private readonly SpriteRenderer background;
        private readonly Transform face;
        private readonly AudioSource sound;
        private int clicks;

        /// <summary>A button at the origin facing -z (resting height 0.1) on a panel with a click sound.</summary>
        public VRButtonTests()
        {
            var panel = new GameObject("Panel");
            sound = panel.AddComponent<AudioSource>();
            // A short click clip on the parent panel; the finger test expects it to be playing
            // after a click.
            sound.clip = AudioClip.Create("click", 4410, 1, 44100, false);
            var go = new GameObject("Button");
            // Kept inactive until the touch sprite and colors are assigned.
            go.SetActive(false);
            go.transform.SetParent(panel.transform);
            go.AddComponent<BoxCollider>();
            background = go.AddComponent<SpriteRenderer>();
            var touch = new GameObject("Touch").AddComponent<SpriteRenderer>();
            touch.transform.SetParent(go.transform);
            face = touch.transform;
            button = With(go.AddComponent<VRButton>(), ("touchSpriteRenderer", touch),
                ("highlightColor", Lit), ("clickedColor", Pressed), ("disabledColor", Off));
            go.SetActive(true);
            button.OnClick.AddListener(() => clicks++);
        }

        /// <summary>
        /// A 2 cm box. The tag decides whether it may press; with a parent, the parent's tag can
        /// decide instead.
        /// </summary>
        private static Collider Finger(string tag, Transform parent = null)
        {
            var go = new GameObject("Finger") { tag = tag };
            if (parent != null) go.transform.SetParent(parent, false);
            var box = go.AddComponent<BoxCollider>();
            box.size = Vector3.one * 0.02f;
            return box;
        }

        /// <summary>Puts the finger's surface the height above the plate and lets physics report it for a step.</summary>
        private void Touch(Collider finger, float height)
        {
            // Moves the root so the finger's near face (0.01 from its center) is height in front
            // of the plate at z = 0, on the -z side: height 0.15 puts the center at z = -0.16.
            finger.transform.root.position = new Vector3(0f, 0f, -height - 0.01f);
            EngineHost.Deliver(button.gameObject, "OnTriggerStay", finger);
            EngineHost.Step(0.02f);
        }

        private void Leave(Collider finger) => EngineHost.Deliver(button.gameObject, "OnTriggerExit", finger);

        /// <summary>An XR controller in front of the button, its ray on the button's face.</summary>
        private static SWX_XR_Controller Pointer(bool right)
        {
            var controller = Spawn<SWX_XR_Controller>(right ? "Right Hand" : "Left Hand", null, ("isRight", right));
            controller.transform.position = new Vector3(0.2f, 0f, -1f);
            return controller;
        }

        private static void Press(string control, float pressure, int frames = 1)
        {
            EngineHost.SetInput(control, pressure);
            Frames(frames);
        }

        private void AssertFace(float height, Color color)
        {
            // The face's local z is minus its height, compared to four decimal places.
            Assert.Equal(-height, face.localPosition.z, 4);
            Assert.Equal(color, background.color);
        }

        [Fact]
        public void AFingerPushingThePlateClicksOnceWithSoundAndHapticsAndSpringsBackWhenItLeaves()
        {
            var hand = Spawn<SWX_Controller>("Hand");
            hand.tag = "Hands";
            var finger = Finger("Untagged", hand.transform);

            // Entering at 0.15, above the 0.1 rest height, arms the press. At 0.05 the face
            // follows the finger and shows the highlight. Passing below zero clicks once, and
            // pushing further does not click again.
            Touch(finger, 0.15f);
            Touch(finger, 0.05f);
            AssertFace(0.05f, Lit);
            Touch(finger, -0.005f);
            Touch(finger, -0.02f);

            Assert.Equal(1, clicks);
            Assert.True(sound.isPlaying);
            // The finger itself is untagged; its parent controller tagged "Hands" lets it press,
            // and the haptic pulse is logged from SWX_Controller.
            Assert.Contains(Logs, l => l.Text.StartsWith("[SWX_Controller] Haptic pulse"));
            AssertFace(0f, Pressed);

            Leave(finger);
            // Ten frames after the finger leaves, the face is back at 0.1 and the color is idle.
            Frames(10);
            AssertFace(0.1f, Idle);
        }

        [Fact]
        public void TheClickReArmsAboveATenthOfTheHeightAndOnlyTheLastLeavingFingerReleasesIt()
        {
            var first = Finger("Hands");
            var second = Finger("Hands");
            // After a click, rising to 0.005 (under a tenth of 0.1) does not re-arm, so the next
            // push does not click. Rising to 0.02 does re-arm, giving a second click.
            Touch(first, 0.15f);
            Touch(first, -0.01f);
            Touch(first, 0.005f);
            Touch(first, -0.01f);
            Assert.Equal(1, clicks);
            Touch(first, 0.02f);
            Touch(first, -0.01f);
            Assert.Equal(2, clicks);

            // The second finger is still in contact when the first leaves, so the button stays at
            // 0 and pressed until the second leaves too.
            Touch(second, 0.15f);
            Leave(first);
            Frames(10);
            AssertFace(0f, Pressed);
            Leave(second);
            Frames(10);
            AssertFace(0.1f, Idle);
        }

        [Fact]
        public void AFingerThatLeftWhileTheButtonWasDisabledNoLongerHoldsItDown()
        {
            var first = Finger("Hands");
            var second = Finger("Hands");
            Touch(first, 0.15f);
            // The first finger leaves while the button is disabled. After re-enabling, the second
            // finger leaving must be enough to let the button spring back.
            button.IsInteractable = false;
            Leave(first);
            button.IsInteractable = true;

            Touch(second, 0.15f);
            Touch(second, -0.01f);
            Leave(second);
            Frames(10);

            Assert.Equal(1, clicks);
            AssertFace(0.1f, Idle);
        }

        [Fact]
        public void OnlyAHandOrWithIndexFingerOnlyAnIndexFingerEnteringAboveTheRestingHeightPresses()
        {
            // An untagged finger with no hand above it cannot press, and neither can a hand finger
            // first seen at 0.05, below the rest height.
            var stick = Finger("Untagged");
            Touch(stick, 0.15f);
            Touch(stick, -0.01f);
            var late = Finger("Hands");
            Touch(late, 0.05f);
            Touch(late, -0.01f);
            Assert.Equal(0, clicks);

            // With indexFingerOnly set, a "Hands" collider no longer presses and the face stays
            // idle; an "IndexFinger" collider clicks.
            button.indexFingerOnly = true;
            var palm = Finger("Hands");
            Touch(palm, 0.15f);
            Touch(palm, -0.01f);
            Assert.Equal(0, clicks);
            AssertFace(0.1f, Idle);
            var index = Finger("IndexFinger");
            Touch(index, 0.15f);
            Touch(index, -0.01f);
            Assert.Equal(1, clicks);
        }

        [Fact]
        public void AMouseHoverHighlightsAndAMouseClickClicksAndSpringsBack()
        {
            Frames(1);
            // Mouse hover highlights at 0.05, half the rest height.
            EngineHost.Deliver(button.gameObject, "OnMouseOver");
            AssertFace(0.05f, Lit);

            // A mouse press clicks at once and shows pressed; after the mouse exits, the button
            // springs back.
            EngineHost.Deliver(button.gameObject, "OnMouseDown");
            Assert.Equal(1, clicks);
            Assert.Equal(Pressed, background.color);
            EngineHost.Deliver(button.gameObject, "OnMouseExit");
            Frames(10);
            AssertFace(0.1f, Idle);
        }

        [Fact]
        public void AButtonHiddenWhileSpringingBackSpringsBackAfterTheNextClick()
        {
            Frames(1);
            EngineHost.Deliver(button.gameObject, "OnMouseDown");
            // Hiding and showing the button while it springs back must not leave it stuck: the
            // next click still springs back and IsClicked ends false.
            button.gameObject.SetActive(false);
            button.gameObject.SetActive(true);

            EngineHost.Deliver(button.gameObject, "OnMouseDown");
            Frames(10);

            AssertFace(0.1f, Idle);
            Assert.False(button.IsClicked);
        }

        [Fact]
        public void AFarPressClicksOnceAtDepthAndReArmsWhenReleased()
        {
            // The controller at (0.2, 0, -1) points at the face, which highlights at 0.08. Trigger
            // depth pushes the face down linearly: 0.08 × (1 − 0.85) = 0.012, which is not yet a
            // click, while 0.9 clicks and sends a right-hand haptic impulse.
            Pointer(right: true);
            Frames(1);
            AssertFace(0.08f, Lit);
            Press("right trigger", 0.85f);
            AssertFace(0.012f, Lit);
            Assert.Equal(0, clicks);

            Press("right trigger", 0.9f);
            Assert.Equal(1, clicks);
            Assert.Contains(Logs, l => l.Text.StartsWith("[XR] Haptic impulse RightHand"));
            // Dropping to 0.3 does not re-arm, so the next full press does not click; dropping to
            // 0.2 does re-arm, so the following press clicks again.
            Press("right trigger", 1f);
            Press("right trigger", 0.3f, 2);
            Press("right trigger", 1f);
            Assert.Equal(1, clicks);
            Press("right trigger", 0.2f, 2);
            Press("right trigger", 1f);
            Assert.Equal(2, clicks);
        }

        [Fact]
        public void WithTwoControllersTheStrongestOwnsTheClickAndHandsItOnWhenReleased()
        {
            // With left at 0.5 and right at 1, the stronger right hand owns the press and clicks.
            // The left pressing fully meanwhile does nothing. Once the right drops, ownership
            // passes to the left without a click, and the left must release and press again to
            // click.
            Pointer(right: false);
            Pointer(right: true);
            EngineHost.SetInput("left trigger", 0.5f);
            Press("right trigger", 1f);
            Assert.Equal(1, clicks);

            Press("left trigger", 1f);
            Press("left trigger", 0f);
            Press("left trigger", 1f);
            Assert.Equal(1, clicks);

            Press("right trigger", 0.1f, 2);
            Assert.Equal(1, clicks);
            Press("left trigger", 0.1f, 2);
            Press("left trigger", 1f);
            Assert.Equal(2, clicks);
        }

        [Fact]
        public void ADisabledButtonIgnoresTouchMouseAndFarPresses()
        {
            // While disabled, finger, mouse and far presses all fail, and the face sits at 0 in
            // the disabled color.
            button.IsInteractable = false;
            var finger = Finger("Hands");
            Touch(finger, 0.15f);
            Touch(finger, -0.01f);
            EngineHost.Deliver(button.gameObject, "OnMouseDown");
            Pointer(right: true);
            Press("right trigger", 1f, 2);

            Assert.Equal(0, clicks);
            AssertFace(0f, Off);
        }

        /// <summary>A 200×50 canvas button with a touch image, counting its clicks.</summary>
        private VRUIButton UIButton(out Image image, out Transform touchFace)
        {
            // Kept inactive until its images and colors are assigned; its touch image rests at
            // local z -0.1, like the sprite button's face.
            var go = new GameObject("UI Button");
            go.SetActive(false);
            go.AddComponent<BoxCollider>();
            go.AddComponent<RectTransform>().sizeDelta = new Vector2(200f, 50f);
            image = go.AddComponent<Image>();
            var touch = new GameObject("Touch Image");
            touch.AddComponent<RectTransform>();
            touch.transform.SetParent(go.transform);
            touchFace = touch.transform;
            var ui = With(go.AddComponent<VRUIButton>(), ("bgImage", image), ("touchSpriteImage", touch.AddComponent<Image>()),
                ("highlightColor", Lit), ("clickedColor", Pressed));
            go.SetActive(true);
            ui.OnClick.AddListener(() => clicks++);
            return ui;
        }

        [Fact]
        public void AUIButtonClicksOnALeftMouseDownAndHighlightsWhileTheMouseIsOver()
        {
            var ui = UIButton(out var image, out var touchFace);
            var mouse = new PointerEventData(null);
            ui.OnPointerEnter(mouse);
            Frames(1);
            // Pointer enter highlights at 0.05. A right-button down is ignored and a left one
            // clicks. While the pointer stays over the button, it springs back to the highlight
            // instead of to idle.
            Assert.Equal(-0.05f, touchFace.localPosition.z, 4);
            Assert.Equal(Lit, image.color);

            ui.OnPointerDown(new PointerEventData(null) { button = PointerEventData.InputButton.Right });
            Assert.Equal(0, clicks);
            ui.OnPointerDown(mouse);
            Assert.Equal(1, clicks);
            Assert.Equal(Pressed, image.color);
            Frames(10);
            Assert.Equal(-0.05f, touchFace.localPosition.z, 4);
            Assert.Equal(Lit, image.color);

            ui.OnPointerExit(mouse);
            Frames(10);
            Assert.Equal(-0.1f, touchFace.localPosition.z, 4);
            Assert.Equal(Idle, image.color);
        }

        [Fact]
        public void AFarPointerHoversAndReleasesAUIButtonButItsDownDoesNotClick()
        {
            var ui = UIButton(out var image, out var touchFace);
            var hand = Spawn<SWX_Controller>("Hand");
            // The hand is placed far away at y = 100; the far pointer event carries that hand.
            hand.transform.position = new Vector3(0f, 100f, 0f);
            var far = new SWX_VRPointerEventData(null, hand);
            Frames(1);

            ui.OnPointerEnter(far);
            Frames(1);
            // A far pointer hovers at 0.08, like the XR ray, and its pointer-down does not click.
            // OnFarAnalogPress at 0.5 moves the face to 0.08 × (1 − 0.5) = 0.04, and pointer-up
            // returns it to 0.08.
            Assert.Equal(-0.08f, touchFace.localPosition.z, 4);
            Assert.Equal(Lit, image.color);
            ui.OnPointerDown(far);
            Assert.Equal(0, clicks);
            ui.OnFarAnalogPress(0.5f, hand);
            Assert.Equal(-0.04f, touchFace.localPosition.z, 4);
            ui.OnPointerUp(far);
            Assert.Equal(-0.08f, touchFace.localPosition.z, 4);

            ui.OnPointerExit(far);
            Frames(10);
            Assert.Equal(-0.1f, touchFace.localPosition.z, 4);
            Assert.Equal(Idle, image.color);
        }
    }
}
