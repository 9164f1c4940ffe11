/*
 * Sets a SnapField's IsLocked flag through the PritatecSetter flow, once on entry or every frame
 * when everyFrame is set. The locked state seen on entry is kept. With resetOnExit, leaving the
 * state restores it, so the lock lasts only while the state is active.
 */
using Pritatec;
using UnityEngine;

namespace HutongGames.PlayMaker.Actions
{
    [ActionCategory("Pritatec")]
    [Tooltip("Lock a Snapfield")]
    public class LockSnapField : PritatecSetter
    {
        [CheckForComponent(typeof(SnapField))]
        [UIHint(UIHint.FsmGameObject)]
        [RequiredField]
        [Tooltip("The SnapField to lock.")]
        public FsmGameObject snapFieldObject;

        [Tooltip("Check to lock, uncheck to unlock the Interactable or SnapField.")]
        [RequiredField]
        public FsmBool Lock;

        [Tooltip("Reset the SnapFields locked state when exiting this state. Useful if you want an object to be locked only while this state is active.")]
        public bool resetOnExit;

        /// <summary>
        /// IsLocked as read in OnEnter, before any SetState call changes it.
        /// </summary>
        private bool _initialLockedState;

        /// <summary>
        /// Looked up on each access, so a changed FsmGameObject value is picked up. Returns null
        /// when no object is assigned.
        /// </summary>
        public SnapField SnapField
        {
            get
            {
                if (snapFieldObject == null || snapFieldObject.Value == null)
                {
                    return null;
                }
                return snapFieldObject.Value.GetComponent<SnapField>();
            }
        }

        public override FsmGameObject FsmGameObject => snapFieldObject;

        public override void Reset()
        {
            base.Reset();
            Lock = true;
            resetOnExit = false;
        }

        public override void OnEnter()
        {
            // Captured before base.OnEnter, which calls SetState; swapping the two would store the
            // new value instead of the original.
            _initialLockedState = SnapField.IsLocked;
            base.OnEnter();
        }

        public override void OnExit()
        {
            base.OnExit();
            if (!resetOnExit)
            {
                return;
            }
            // Restores the entry value even if SetState ran every frame with a different Lock.
            SnapField.IsLocked = _initialLockedState;
        }

        public override void SetState()
        {
            SnapField.IsLocked = Lock.Value;
        }
    }
}
