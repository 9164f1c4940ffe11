/*
 * Walks every descendant of a parent GameObject depth first and sets IsInteractable on each
 * Interactable found, then finishes in the same frame. The parent's own Interactable is left
 * untouched.
 */
using Pritatec;
using UnityEngine;

namespace HutongGames.PlayMaker.Actions
{
    [ActionCategory("Pritatec")]
    [Tooltip("Set the interactable state of all children of an object recursively to true.")]
    public class SetAllChildrenInteractable : FsmStateAction
    {
        [RequiredField]
        [Tooltip("The parent GameObject.")]
        public FsmGameObject gameObject;

        [Tooltip("Check to set the children interactable, uncheck to lock the children.")]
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

        /// <summary>
        /// Each child is handled before its own children: for parent &gt; A &gt; B the order is A,
        /// then B. Children lacking an Interactable are skipped but still searched.
        /// </summary>
        private void SetChildrenInteractable(Transform parent)
        {
            foreach (Transform child in parent)
            {
                Interactable childInteractable = child.GetComponent<Interactable>();
                if (childInteractable != null)
                {
                    childInteractable.IsInteractable = interactable.Value;
                }
                SetChildrenInteractable(child);
            }
        }
    }
}
