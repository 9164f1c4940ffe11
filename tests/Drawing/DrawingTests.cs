/*
 * Tests ScreenDrawSwitch and Whiteboard. The switch holds buttonStatus on while touched, or flips
 * it on each touch when set as a toggle; it plays its feedback on touch unless sound is turned
 * off, and raises onTouch and onUnTouch. Whiteboard switches off its renderer when added. Played
 * keeps only the log lines that start with "[Feedback]".
 */
using System.Collections.Generic;
using System.Linq;
using Fusion.Addons.Feedback;
using Melritec.Spaces.Drawing;
using UnityEngine;
using UnityEngine.Events;
using Xunit;

namespace Spaces.Tests.Drawing
{
    public class DrawingTests : SceneTest
    {
        private readonly List<string> calls = new();

        private IEnumerable<string> Played => Logs.Select(l => l.Text).Where(t => t.StartsWith("[Feedback]"));

        private ScreenDrawSwitch Switch(params (string, object)[] fields)
        {
            var touch = new UnityEvent();
            var untouch = new UnityEvent();
            var drawSwitch = Spawn<ScreenDrawSwitch>("Draw Switch", null, fields.Concat(new (string, object)[] { ("onTouch", touch), ("onUnTouch", untouch) }).ToArray());
            // Listeners are added after Spawn because they read drawSwitch. The touch listener
            // records buttonStatus when it runs, which shows the status is already updated before
            // onTouch is raised.
            touch.AddListener(() => calls.Add($"touch {drawSwitch.buttonStatus}"));
            untouch.AddListener(() => calls.Add("untouch"));
            return drawSwitch;
        }

        [Fact]
        public void TouchHoldsTheSwitchOnAndPlaysItsFeedbackUntilUntouched()
        {
            var drawSwitch = Switch(("Type", "OnDrawButton"));

            drawSwitch.OnTouch();
            Assert.True(drawSwitch.buttonStatus);
            drawSwitch.OnUnTouch();

            Assert.False(drawSwitch.buttonStatus);
            Assert.Equal(new[] { "touch True", "untouch" }, calls);
            // The feedback name comes from the Type field, and the switch's object must carry a
            // Feedback component.
            Assert.Equal(new[] { "[Feedback] PlayAudioFeeback OnDrawButton" }, Played);
            Assert.NotNull(drawSwitch.GetComponent<Feedback>());
        }

        [Fact]
        public void AToggleFlipsOnEachTouchAndAMouseClickTouches()
        {
            var drawSwitch = Switch(("playSoundWhenTouched", false));
            drawSwitch.isToggleButton = true;

            // A mouse press goes through the same touch path. In toggle mode, un-touching leaves
            // the status on and the next touch flips it off.
            EngineHost.Deliver(drawSwitch.gameObject, "OnMouseDown");
            drawSwitch.OnUnTouch();
            Assert.True(drawSwitch.buttonStatus);
            drawSwitch.OnTouch();

            Assert.False(drawSwitch.buttonStatus);
            Assert.Equal(new[] { "touch True", "untouch", "touch False" }, calls);
            // With playSoundWhenTouched off, no feedback is played at all.
            Assert.Empty(Played);
        }

        [Fact]
        public void AWhiteboardHidesItsRenderer()
        {
            var board = new GameObject("Whiteboard");
            var renderer = board.AddComponent<Renderer>();

            board.AddComponent<Whiteboard>();

            Assert.False(renderer.enabled);
        }
    }
}
