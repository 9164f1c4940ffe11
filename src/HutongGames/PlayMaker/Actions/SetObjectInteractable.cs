/*
 * Sets one GameObject's Interactable.IsInteractable through PritatecSetter, once on entry or each
 * frame. The value seen on entry is kept. With resetOnExit it is written back when the state is
 * left, so the change lasts only while the state is active.
 */
using Pritatec;
using UnityEngine;

namespace HutongGames.PlayMaker.Actions
{
    [ActionCategory("Pritatec")]
    [Tooltip("Set the interactable state of an object to true.")]
    public class SetObjectInteractable : PritatecSetter
    {
        [Tooltip("The GameObject with the Interactable component.")]
        [CheckForComponent(typeof(Interactable))]
        [RequiredField]
        public FsmGameObject gameObject;

        [Tooltip("Check to set the GameObject interactable, uncheck to lock the GameObject.")]
        [RequiredField]
        public FsmBool interactable;

        [Tooltip("Reset the Game Object's interactable state when exiting this state. Useful if you want an object to be interactable only while this state is active.")]
        public bool resetOnExit;

        /// <summary>
        /// IsInteractable as read in OnEnter, before SetState runs.
        /// </summary>
        private bool _initialInteractableState;

        public override FsmGameObject FsmGameObject => gameObject;

        public Interactable Interactable
        {
            get
            {
                if (gameObject == null || gameObject.Value == null)
                {
                    return null;
                }
                return gameObject.Value.GetComponent<Interactable>();
            }
        }

        public override void Reset()
        {
            base.Reset();
            interactable = true;
            resetOnExit = false;
        }

        public override void OnEnter()
        {
            // Must run before base.OnEnter, which applies the new value through SetState; in the
            // other order the stored value would be the new one.
            _initialInteractableState = Interactable.IsInteractable;
            base.OnEnter();
        }

        public override void OnExit()
        {
            base.OnExit();
            // A target cleared during the state skips the restore.
            if (!resetOnExit || Interactable == null)
            {
                return;
            }
            Interactable.IsInteractable = _initialInteractableState;
        }

        public override void SetState()
        {
            Interactable.IsInteractable = interactable.Value;
        }
    }
}
