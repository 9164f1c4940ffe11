/*
 * Sets IsInteractable on one GameObject's VRButton when the state is entered and finishes in the
 * same frame. A missing VRButton logs an error and finishes without changing anything.
 */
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

        /// <summary>
        /// interactable is not reset here, so it keeps its last value.
        /// </summary>
        public override void Reset()
        {
            gameObject = null;
        }

        public override void OnEnter()
        {
            VRButton button = gameObject.Value.GetComponent<VRButton>();
            if (button == null)
            {
                LogError("Missing VRButton component!");
                Finish();
                return;
            }
            button.IsInteractable = interactable.Value;
            Finish();
        }
    }
}
