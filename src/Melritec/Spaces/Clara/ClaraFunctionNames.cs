namespace Melritec.Spaces.Clara
{
    /// <summary>
    /// Names of the functions that can be embedded in assistant replies.
    /// </summary>
    public static class ClaraFunctionNames
    {
        public const string Point = "point";
        public const string StopPoint = "stop_point";
        /// <summary>
        /// Both spellings must be accepted as stopping a point.
        /// </summary>
        public const string StopPointAlias = "stoppoint";
        public const string TriggerEvent = "trigger_event";
        public const string Animate = "animate";
        public const string AnimationWait = "animation_wait";
        public const string StopAnimation = "stop_animation";
        public const string EnterSpace = "enter_space";
        public const string TakeScreenshot = "take_screenshot";
    }
}
