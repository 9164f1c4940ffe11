using Pritatec;
using UnityEngine;

namespace HutongGames.PlayMaker.Actions
{
    [ActionCategory("Pritatec")]
    [Tooltip("Set the interactable state of a button to true.")]
    public class SetVRButtonInteractable : FsmStateAction
    {
        [Tooltip("The GameObject with the VRButton component.")]
        [RequiredField]
        [CheckForComponent(typeof(VRButton))]
        public FsmGameObject gameObject;

        [RequiredField]
        [Tooltip("Check to set the VRButton interactable, uncheck to lock the GameObject.")]
        public FsmBool interactable;

        public override void Reset()
        {
            gameObject = null;
        }

        public override void OnEnter()
        {
            VRButton component = gameObject.Value.GetComponent<VRButton>();
            if (component == null)
            {
                LogError("Missing VRButton component!");
                Finish();
                return;
            }
            component.IsInteractable = interactable.Value;
            Finish();
        }
    }
}
