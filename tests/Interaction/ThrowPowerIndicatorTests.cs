/*
 * Tests ThrowPowerIndicator, a HUD shown while a mouse controller charges a throw. It shows the
 * charge as percent text, scales a bar's height, and plays a loop whose pitch and volume rise with
 * the charge. The constructor builds the HUD pieces. GrabBall sets up a camera, a mouse controller
 * and a ball, then holds the left button so the controller grabs the ball. When the right button
 * is let go, the indicator hides and the loop stops.
 */
using Pritatec;
using TMPro;
using UnityEngine;
using Xunit;

namespace Spaces.Tests.Interaction
{
    public class ThrowPowerIndicatorTests : SceneTest
    {
        private readonly GameObject panel;
        private readonly RectTransform bar;
        private readonly TextMeshProUGUI text;
        private readonly AudioSource loop;

        /// <summary>The HUD's parts: a panel with the text and a 10×200 bar, and a 3 s charge loop.</summary>
        public ThrowPowerIndicatorTests()
        {
            panel = new GameObject("Panel");
            bar = panel.AddComponent<RectTransform>();
            // 200 is the bar height at full charge.
            bar.sizeDelta = new Vector2(10f, 200f);
            text = panel.AddComponent<TextMeshProUGUI>();
            loop = new GameObject("Charge Loop").AddComponent<AudioSource>();
            // A 3 s mono clip at 8000 Hz for the charge loop.
            loop.clip = AudioClip.Create("charge", 3 * 8000, 1, 8000, false);
        }

        /// <summary>
        /// Volume maps from 0.2 to 1 and pitch from 0.5 to 1.5 across the charge range.
        /// </summary>
        private void AddIndicator() => Spawn<ThrowPowerIndicator>("Throw Power", null,
            ("powerText", text), ("powerBar", bar), ("indicator", panel), ("loopSource", loop),
            ("minVolume", 0.2f), ("maxVolume", 1f), ("minPitch", 0.5f), ("maxPitch", 1.5f));

        /// <summary>
        /// A camera looking along +x, a mouse hand facing +z charging 4 per second up to 8, and a
        /// ball in view that the left button grabs.
        /// </summary>
        private static (SWX_Mouse_Controller Hand, Grabbable Ball) GrabBall()
        {
            var camera = new GameObject("Camera") { tag = "MainCamera" };
            // Both components are 0.70710677, a 90° turn about y, so the camera faces +x toward
            // the ball at x = 2.
            camera.transform.rotation = new Quaternion(0f, 0.70710677f, 0f, 0.70710677f);
            camera.AddComponent<Camera>();
            var hand = Spawn<SWX_Mouse_Controller>("Mouse Hand", null, ("maxThrowForce", 8f), ("throwChargePerSecond", 4f));
            var ball = new GameObject("Ball");
            ball.transform.position = new Vector3(2f, 0f, 0f);
            ball.AddComponent<Rigidbody>();
            ball.AddComponent<BoxCollider>();
            var grabbable = ball.AddComponent<Grabbable>();

            // The cursor is placed at (960, 540) with the left button down; one frame later the
            // ball must be grabbed.
            EngineHost.SetInput("mouse x", 960f);
            EngineHost.SetInput("mouse y", 540f);
            EngineHost.SetInput("mouse 0", 1f);
            Frames(1, 0.25f);
            Assert.True(grabbable.IsGrabbed);
            return (hand, grabbable);
        }

        [Fact]
        public void HoldingTheRightButtonChargesTheIndicatorAndLettingGoThrowsAlongTheView()
        {
            var (hand, ball) = GrabBall();
            AddIndicator();
            Frames(1, 0.25f);
            Assert.False(panel.activeSelf);

            EngineHost.SetInput("mouse 1", 1f);
            // Two 0.25 s frames at 4 per second give 2 of the maximum 8, so 25%: bar 0.25 × 200 =
            // 50, pitch 0.5 + 0.25 × 1 = 0.75, volume 0.2 + 0.25 × 0.8 = 0.4.
            Frames(2, 0.25f);
            Assert.True(panel.activeSelf);
            Assert.True(loop.isPlaying);
            Assert.Equal("25%", text.text);
            Assert.Equal(50f, bar.sizeDelta.y, 4);
            Assert.Equal(0.75f, loop.pitch, 5);
            Assert.Equal(0.4f, loop.volume, 5);
            // Ten more frames would add 10, but the charge caps at 8, so 100% and the full 200.
            Frames(10, 0.25f);
            Assert.Equal("100%", text.text);
            Assert.Equal(200f, bar.sizeDelta.y, 4);

            EngineHost.SetInput("mouse 1", 0f);
            // Letting go throws with the full 8 along the camera's +x, so the velocity is (8, 0,
            // 0), and the HUD hides and the loop stops.
            Frames(1, 0.25f);
            Assert.False(ball.IsGrabbed);
            Assert.Null(hand.grabbedBaseGrabbable);
            Assert.Equal(new Vector3(8f, 0f, 0f), ball.connectedRigidbody.velocity);
            Assert.False(panel.activeSelf);
            Assert.False(loop.isPlaying);
        }

        [Fact]
        public void TheIndicatorFindsAControllerThatComesLaterAndHidesWhileItIsDisabled()
        {
            // The indicator exists before any controller and starts hidden; it must still find the
            // controller created afterwards.
            AddIndicator();
            Frames(1, 0.25f);
            Assert.False(panel.activeSelf);

            var (hand, _) = GrabBall();
            EngineHost.SetInput("mouse 1", 1f);
            Frames(4, 0.25f);
            Assert.True(panel.activeSelf);
            Assert.True(loop.isPlaying);

            // Disabling the controller hides the panel and stops the loop within one frame.
            hand.enabled = false;
            Frames(1, 0.25f);
            Assert.False(panel.activeSelf);
            Assert.False(loop.isPlaying);
        }
    }
}
