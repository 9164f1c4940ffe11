/*
 * Moves a RotarySwitch to the step whose ID is given in stepID, once or every frame through
 * PritatecSetter. A None stepID logs an error and leaves the switch unchanged.
 */
using Pritatec;
using UnityEngine;

namespace HutongGames.PlayMaker.Actions
{
    [Tooltip("Set the step of a RotarySwitch.")]
    public class RotarySwitchSetter : PritatecSetter
    {
        [RequiredField]
        [CheckForComponent(typeof(RotarySwitch))]
        [UIHint(UIHint.FsmObject)]
        [Tooltip("The GameOject with the RotarySwitch component.")]
        public FsmGameObject RotarySwitchGO;

        [RequiredField]
        [UIHint(UIHint.FsmInt)]
        [Tooltip("The step ID of the step, the RotarySwitch will be set to.")]
        public FsmInt stepID;

        public RotarySwitch RotarySwitch
        {
            get
            {
                if (RotarySwitchGO == null || RotarySwitchGO.Value == null)
                {
                    return null;
                }
                return RotarySwitchGO.Value.GetComponent<RotarySwitch>();
            }
        }

        public override FsmGameObject FsmGameObject => RotarySwitchGO;

        public override void SetState()
        {
            // None means the field is bound to no variable, so there is no value to use.
            if (stepID.IsNone)
            {
                LogError("The FsmVariable for the StepID is None!");
            }
            else
            {
                // The ID is passed on unchanged; no range check is done here.
                RotarySwitch.SetToStep(stepID.Value);
            }
        }
    }
}
