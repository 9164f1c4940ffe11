// Stand-in for the Unity engine (outside code): animation. Nothing is drawn: a curve computes its
// values, an animator logs the triggers it is given.
namespace UnityEngine
{
    /// <summary>A value over time between two keys, eased in and out, held flat outside them.</summary>
    public class AnimationCurve
    {
        private readonly float timeStart;
        private readonly float valueStart;
        private readonly float timeEnd;
        private readonly float valueEnd;

        private AnimationCurve(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            this.timeStart = timeStart;
            this.valueStart = valueStart;
            this.timeEnd = timeEnd;
            this.valueEnd = valueEnd;
        }

        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new AnimationCurve(timeStart, valueStart, timeEnd, valueEnd);

        /// <summary>The value at the time: smoothstep between the keys, the key's value outside them.</summary>
        public float Evaluate(float time)
        {
            if (time <= timeStart)
            {
                return valueStart;
            }
            if (time >= timeEnd)
            {
                return valueEnd;
            }
            var t = (time - timeStart) / (timeEnd - timeStart);
            return valueStart + (valueEnd - valueStart) * t * t * (3f - 2f * t);
        }
    }

    /// <summary>Plays an object's animations; here it only logs the triggers it is given.</summary>
    public class Animator : Behaviour
    {
        public void SetTrigger(string name) => Debug.Log($"[Animator] SetTrigger {name}");
    }
}
