/*
 * Walks the whole hierarchy below a parent GameObject depth first. It sets IsInteractable on every
 * VRButton found to the interactable value, then finishes in the same frame. The parent itself is
 * not checked, only its descendants.
 */
using Pritatec;
using UnityEngine;

namespace HutongGames.PlayMaker.Actions
{
    [Tooltip("Set the interactable state of all child VR buttons of an object recursively to true.")]
    [ActionCategory("Pritatec")]
    public class SetAllChildVRButtonsInteractable : FsmStateAction
    {
        [Tooltip("The parent GameObject.")]
        [RequiredField]
        public FsmGameObject gameObject;

        [Tooltip("Check to set the child buttons interactable, uncheck to lock them.")]
        [RequiredField]
        public FsmBool interactable;

        /// <summary>
        /// Reset only clears the target; interactable keeps its previous value.
        /// </summary>
        public override void Reset()
        {
            gameObject = null;
        }

        public override void OnEnter()
        {
            SetChildrenInteractable(gameObject.Value.transform);
            Finish();
        }

        private void SetChildrenInteractable(Transform parent)
        {
            // Iterating a Transform visits its direct children, and the recursive call covers
            // deeper levels. A child without a VRButton still has its own children searched.
            foreach (Transform child in parent)
            {
                VRButton button = child.GetComponent<VRButton>();
                if (button != null)
                {
                    button.IsInteractable = interactable.Value;
                }
                SetChildrenInteractable(child);
            }
        }
    }
}
