/*
 * Reads this hand's XR device each frame into the base controller's trigger and grip values and
 * per-button press flags, then runs the base update so grabbing and far pressing act on this
 * frame's input; haptic pulses go to the same device.
 */
using UnityEngine;
using UnityEngine.XR;

namespace Pritatec
{
    /// <summary>
    /// A controller read from its XR device: trigger, grip and the buttons pressed this frame.
    /// </summary>
    public class SWX_XR_Controller : SWX_Controller
    {
        /// <summary>
        /// Each button's pressed state from the last frame, kept so WentDown can tell a new press
        /// from one still held.
        /// </summary>
        private bool primaryHeld;
        private bool secondaryHeld;
        private bool menuHeld;

        public bool PrimaryButtonDown { get; private set; }
        public bool SecondaryButtonDown { get; private set; }
        public bool MenuButtonDown { get; private set; }

        private InputDevice Device => InputDevices.GetDeviceAtXRNode(isRight ? XRNode.RightHand : XRNode.LeftHand);

        protected override void Update()
        {
            InputDevice device = Device;
            device.TryGetFeatureValue(CommonUsages.trigger, out float trigger);
            device.TryGetFeatureValue(CommonUsages.grip, out float grip);
            TriggerValue = trigger;
            GripValue = grip;
            PrimaryButtonDown = WentDown(device, CommonUsages.primaryButton, ref primaryHeld);
            SecondaryButtonDown = WentDown(device, CommonUsages.secondaryButton, ref secondaryHeld);
            MenuButtonDown = WentDown(device, CommonUsages.menuButton, ref menuHeld);
            // Runs last so the base grab and far-press logic sees the values just read.
            base.Update();
        }

        private static bool WentDown(InputDevice device, InputFeatureUsage<bool> button, ref bool held)
        {
            device.TryGetFeatureValue(button, out bool pressed);
            // True only on the frame the button goes down: held false and pressed true gives true,
            // and the next frame, with held now true, gives false.
            bool down = pressed && !held;
            held = pressed;
            return down;
        }

        public override void TriggerHapticPulse(ushort durationMicroSec, float amplitude)
        {
            // The device takes seconds on channel 0, so microseconds are divided by a million:
            // 20000 µs becomes 0.02 s.
            Device.SendHapticImpulse(0, amplitude, durationMicroSec / 1000000f);
        }
    }
}
