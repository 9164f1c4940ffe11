// Stand-in for the Unity engine (outside code): the XR controllers. A device: their values are
// the Input controls the host sets ("left trigger", "right primaryButton", ...), and a haptic
// impulse is logged.
namespace UnityEngine.XR
{
    /// <summary>The tracked places a device can be at.</summary>
    public enum XRNode
    {
        LeftHand,
        RightHand,
    }

    /// <summary>A named value a device reports, such as "trigger" or "primaryButton".</summary>
    public struct InputFeatureUsage<T>
    {
        public InputFeatureUsage(string usageName) => name = usageName;

        public string name { get; }
    }

    /// <summary>The usages the controllers report.</summary>
    public static class CommonUsages
    {
        public static readonly InputFeatureUsage<float> trigger = new("trigger");
        public static readonly InputFeatureUsage<float> grip = new("grip");
        public static readonly InputFeatureUsage<bool> primaryButton = new("primaryButton");
        public static readonly InputFeatureUsage<bool> secondaryButton = new("secondaryButton");
        public static readonly InputFeatureUsage<bool> menuButton = new("menuButton");
    }

    /// <summary>
    /// The controller at a hand. Its values are the Input controls "left &lt;usage&gt;" or
    /// "right &lt;usage&gt;" that the host sets through EngineHost.SetInput.
    /// </summary>
    public struct InputDevice
    {
        private readonly XRNode node;

        internal InputDevice(XRNode node) => this.node = node;

        /// <summary>The control's value, 0 when the host never set it.</summary>
        public bool TryGetFeatureValue(InputFeatureUsage<float> usage, out float value)
        {
            value = Input.GetValue(ControlName(usage.name));
            return true;
        }

        /// <summary>Pressed when the control's value is above 0.5.</summary>
        public bool TryGetFeatureValue(InputFeatureUsage<bool> usage, out bool value)
        {
            value = Input.GetValue(ControlName(usage.name)) > 0.5f;
            return true;
        }

        /// <summary>Nothing vibrates: the impulse is logged.</summary>
        public bool SendHapticImpulse(uint channel, float amplitude, float duration)
        {
            Debug.Log($"[XR] Haptic impulse {node} amplitude {amplitude} for {duration}s");
            return true;
        }

        private string ControlName(string usageName) => (node == XRNode.LeftHand ? "left " : "right ") + usageName;
    }

    /// <summary>Finds the devices.</summary>
    public static class InputDevices
    {
        public static InputDevice GetDeviceAtXRNode(XRNode node) => new InputDevice(node);
    }
}
