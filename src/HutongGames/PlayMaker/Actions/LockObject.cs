/*
 * Sets the lock state of a GameObject's Interactable, its SnapField, or both, once on entry, and
 * finishes in the same frame. An Interactable is locked by turning IsInteractable off, so it gets
 * the inverse of Lock. A SnapField's IsLocked takes Lock directly. ErrorCheck repeats the
 * component lookup at edit time, so the missing-component message shows before play.
 */
using UnityEngine;
using Pritatec;
using Spaces.Common.PlayMaker;

namespace HutongGames.PlayMaker.Actions
{
    [Tooltip("Lock an Interactable or Snapfield")]
    [ActionCategory("Pritatec")]
    public class LockObject : FsmStateAction
    {
        [Tooltip("The Interactable or Snapfield to lock.")]
        [RequiredField]
        public FsmGameObject gameObject;

        [Tooltip("Check to lock, uncheck to unlock the Interactable or SnapField.")]
        [RequiredField]
        public FsmBool Lock;

        public override void Reset()
        {
            gameObject = null;
            Lock = true;
        }

        public override void OnEnter()
        {
            Interactable interactable = gameObject.Value.GetComponent<Interactable>();
            SnapField snapField = gameObject.Value.GetComponent<SnapField>();
            // Each component is optional on its own. An error is logged only when neither exists,
            // and Finish still ends the action so the state is not held.
            if (interactable == null && snapField == null)
            {
                LogError("Missing Interactable or Snapfield component on " + gameObject.Value.name);
                Finish();
                return;
            }
            if (interactable != null)
            {
                // Inverted: Lock true gives IsInteractable false.
                interactable.IsInteractable = !Lock.Value;
            }
            if (snapField != null)
            {
                snapField.IsLocked = Lock.Value;
            }
            Finish();
        }

        public override string ErrorCheck()
        {
            // Without a target there is nothing to inspect, so no message is returned.
            if (gameObject == null || gameObject.Value == null)
            {
                return string.Empty;
            }
            Interactable interactable = gameObject.Value.GetComponent<Interactable>();
            SnapField snapField = gameObject.Value.GetComponent<SnapField>();
            if (interactable == null && snapField == null)
            {
                return "Missing Interactable or Snapfield component on " + Spaces.Common.PlayMaker.ActionHelpers.GetValueLabel(gameObject);
            }
            return string.Empty;
        }
    }
}
