/*
 * Sets a Rotatable's turn angle either to one of its configured limits or to an explicit angle,
 * through PritatecSetter. setToLimit picks the mode. When it is on, limit chooses the upper or
 * lower end and angle is ignored. When it is off, angle must have a value and is passed to
 * SetTotalturnangle.
 */
using Pritatec;
using UnityEngine;

namespace HutongGames.PlayMaker.Actions
{
    [Tooltip("Set the Rotatable angle.")]
    public class RotatableSetter : PritatecSetter
    {
        /// <summary>
        /// Maps to SetToLimit's higher flag: UpperLimit gives true and LowerLimit gives false.
        /// </summary>
        public enum RotatableLimits
        {
            UpperLimit,
            LowerLimit
        }

        [Tooltip("The GameOject with the RotarySwitch component.")]
        [CheckForComponent(typeof(Rotatable))]
        [RequiredField]
        [UIHint(UIHint.FsmObject)]
        public FsmGameObject RotatableGO;

        [Tooltip("Set to an angle that is predefined in the Rotatables settings.")]
        public bool setToLimit;

        [Tooltip("The angle the Rotatable will be set to. Defined by the Rotatable settings.")]
        public RotatableLimits limit;

        [Tooltip("The angle the Rotatable will be set to.")]
        [UIHint(UIHint.FsmFloat)]
        public FsmFloat angle;

        public Rotatable Rotatable
        {
            get
            {
                if (RotatableGO == null || RotatableGO.Value == null)
                {
                    return null;
                }
                return RotatableGO.Value.GetComponent<Rotatable>();
            }
        }

        public override FsmGameObject FsmGameObject => RotatableGO;

        public override void SetState()
        {
            // The angle is only needed when setToLimit is off.
            if (!setToLimit && angle.IsNone)
            {
                LogError("The FsmVariable for Angle is None!");
                return;
            }
            // For example, setToLimit on with LowerLimit calls SetToLimit(higher: false) and
            // returns, even when angle is None.
            if (setToLimit)
            {
                switch (limit)
                {
                    case RotatableLimits.UpperLimit:
                        Rotatable.SetToLimit(higher: true);
                        return;
                    case RotatableLimits.LowerLimit:
                        Rotatable.SetToLimit(higher: false);
                        return;
                }
                // Reached only for a limit value outside both enum members, such as an integer
                // cast.
                LogError("Limit is undefined.");
            }
            else
            {
                // angle.Value is passed without clamping here.
                Rotatable.SetTotalturnangle(angle.Value);
            }
        }
    }
}
