/*
 * Snaps a given Snappable onto a given SnapField with ExtSnapObject, once or each frame through
 * PritatecSetter. Each call checks both components and logs which one is missing. It skips the
 * snap when the SnapField already holds this Snappable.
 */
using Pritatec;
using UnityEngine;

namespace HutongGames.PlayMaker.Actions
{
    [Tooltip("Snap a Snappable to a SnapField.")]
    [ActionCategory("Pritatec")]
    public class SnapObject : PritatecSetter
    {
        [RequiredField]
        [CheckForComponent(typeof(Snappable))]
        [UIHint(UIHint.FsmObject)]
        [Tooltip("The GameOject with the Snappable component.")]
        public FsmGameObject snappableObject;

        [RequiredField]
        [CheckForComponent(typeof(SnapField))]
        [UIHint(UIHint.FsmObject)]
        [Tooltip("The GameOject with the SnapField component.")]
        public FsmGameObject snapFieldObject;

        public Snappable Snappable
        {
            get
            {
                if (snappableObject == null || snappableObject.Value == null)
                {
                    return null;
                }
                return snappableObject.Value.GetComponent<Snappable>();
            }
        }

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

        /// <summary>
        /// Reports the Snappable object as the action's main target.
        /// </summary>
        public override FsmGameObject FsmGameObject => snappableObject;

        public override void Reset()
        {
            base.Reset();
            // Both targets are cleared so a fresh action has no objects assigned.
            snapFieldObject = null;
            snappableObject = null;
        }

        public override void SetState()
        {
            // SnapField is checked first, so when both are missing only the SnapField error is
            // logged.
            if (SnapField == null)
            {
                LogError("Missing SnapField component!");
            }
            else if (Snappable == null)
            {
                LogError("Missing Snappable component!");
            }
            else if (SnapField.snappedObject != Snappable)
            {
                SnapField.ExtSnapObject(Snappable);
            }
        }
    }
}
