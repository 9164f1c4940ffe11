/*
 * Tests the chat button's hover feedback and the toggle knob's slide. BuildButton creates the
 * tooltip, disabled tooltip, glow and a closed chat window, then adds the Button and
 * ButtonTooltipController while the object is inactive and activates it afterwards. Assertions
 * read the CanvasGroup alpha of each part after a few frames, checking both a mid-fade value and
 * the final 0 or 1.
 */
using Melritec.Spaces.Clara;
using Melritec.Spaces.Clara.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace Spaces.Tests.Clara
{
    public class WidgetTests : SceneTest
    {
        private GameObject tooltip;
        private GameObject disabledTooltip;
        private GameObject glow;
        private GameObject chatWindow;
        private Button button;
        private ButtonTooltipController controller;

        /// <summary>
        /// Alpha of each part's CanvasGroup, the value the fades drive.
        /// </summary>
        private float Tooltip => tooltip.GetComponent<CanvasGroup>().alpha;
        private float DisabledTooltip => disabledTooltip.GetComponent<CanvasGroup>().alpha;
        private float Glow => glow.GetComponent<CanvasGroup>().alpha;

        /// <summary>The chat button with its tooltips, glow and the chat window it opens (closed).</summary>
        private void BuildButton()
        {
            tooltip = new GameObject("Tooltip");
            disabledTooltip = new GameObject("Disabled Tooltip");
            glow = new GameObject("Glow");
            chatWindow = new GameObject("Chat Window");
            chatWindow.SetActive(false);
            var chatUI = Spawn<ClaraChatUI>("Chat", null, ("chatWindow", chatWindow));

            var go = new GameObject("Chat Button");
            // The object stays inactive while components are added, so With sets the references
            // before Unity calls Awake.
            go.SetActive(false);
            button = go.AddComponent<Button>();
            controller = With(go.AddComponent<ButtonTooltipController>(),
                ("normalTooltip", tooltip), ("disabledTooltip", disabledTooltip), ("glowEffect", glow), ("chatUI", chatUI));
            go.SetActive(true);
            Frames(1);
        }

        private static PointerEventData Pointer(PointerEventData.InputButton button = PointerEventData.InputButton.Left) =>
            new PointerEventData(null) { button = button };

        [Fact]
        public void HoveringFadesTheTooltipAndGlowInAndLeavingFadesThemOut()
        {
            BuildButton();
            Assert.Equal(0f, Tooltip);

            controller.OnPointerEnter(Pointer());
            Frames(2);
            // After 2 frames the fade is partway, so it animates rather than jumps, and 8 frames
            // reach the end.
            Assert.InRange(Tooltip, 0.01f, 0.99f);
            Frames(6);
            Assert.Equal((1f, 0f, 1f), (Tooltip, DisabledTooltip, Glow));

            controller.OnPointerExit(Pointer());
            Frames(2);
            Assert.InRange(Glow, 0.01f, 0.99f);
            Frames(6);
            Assert.Equal((0f, 0f, 0f), (Tooltip, DisabledTooltip, Glow));
        }

        [Fact]
        public void ADisabledButtonShowsTheDisabledTooltipUntilItIsEnabledWhileHovered()
        {
            BuildButton();
            // A disabled button shows only the disabled tooltip. Enabling it while still hovered
            // swaps to the normal tooltip and glow without a new enter event.
            button.interactable = false;

            controller.OnPointerEnter(Pointer());
            Frames(8);
            Assert.Equal((0f, 1f, 0f), (Tooltip, DisabledTooltip, Glow));

            button.interactable = true;
            Frames(8);
            Assert.Equal((1f, 0f, 1f), (Tooltip, DisabledTooltip, Glow));
        }

        [Fact]
        public void AnOpenChatHidesTheTooltipAndALeftPressHidesTheGlow()
        {
            BuildButton();
            controller.OnPointerEnter(Pointer());
            Frames(8);

            // An open chat window hides the tooltip but leaves the glow. A right press changes
            // nothing, and only a left press hides the glow.
            chatWindow.SetActive(true);
            Frames(8);
            Assert.Equal((0f, 1f), (Tooltip, Glow));

            controller.OnPointerDown(Pointer(PointerEventData.InputButton.Right));
            Frames(8);
            Assert.Equal(1f, Glow);

            controller.OnPointerDown(Pointer());
            Frames(8);
            Assert.Equal((0f, 0f, 0f), (Tooltip, DisabledTooltip, Glow));
        }

        [Fact]
        public void TheKnobStartsAtTheOffPlaceAndSlidesToTheOnPlace()
        {
            var go = new GameObject("Mode Toggle");
            go.SetActive(false);
            var toggle = go.AddComponent<Toggle>();
            var knob = new GameObject("Knob").AddComponent<RectTransform>();
            With(go.AddComponent<ToggleKnobAnimator>(), ("knobTransform", knob));
            go.SetActive(true);
            Frames(1);
            // The knob starts at the off place, offsetMax.x -32, and slides to -2 when the toggle
            // turns on, passing between the two after 2 frames.
            Assert.Equal(-32f, knob.offsetMax.x);

            toggle.isOn = true;
            Frames(2);
            Assert.InRange(knob.offsetMax.x, -31.9f, -2.1f);
            Frames(8);
            Assert.Equal(-2f, knob.offsetMax.x);
        }
    }
}
