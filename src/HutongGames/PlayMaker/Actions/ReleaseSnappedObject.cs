/*
 * Releases a snapped pair, chosen either from the Snappable side or from the SnapField side.
 * Normally SetState releases once and the action finishes through PritatecSetter. With
 * waitForCooldown, SetState turns on everyFrame and sets waitingForClearance while still inside
 * base.OnEnter, so PritatecSetter does not finish. Later calls skip the release and only poll
 * IsSnappedObjectCleared. Once nothing is snapped, the flag and everyFrame are cleared and the
 * action finishes, which keeps the state active until the SnapField's snapped state has really
 * reset.
 */
using Pritatec;
using UnityEngine;

namespace HutongGames.PlayMaker.Actions
{
    [Tooltip("Set the Rotatable angle.")]
    public class ReleaseSnappedObject : PritatecSetter
    {
        /// <summary>
        /// Decides which of the two object fields SetState and IsSnappedObjectCleared read; the
        /// other field is ignored.
        /// </summary>
        public enum Interaction
        {
            /// <summary>
            /// Release a Snappable from its current SnapField.
            /// </summary>
            ReleaseSnappable,
            /// <summary>
            /// Release the Object that is currently snapped to the SnapField.
            /// </summary>
            ReleaseFromSnapField
        }

        [Tooltip("Select what to release.")]
        public Interaction interaction;

        [Tooltip("After releasing snapped objects, SnapFields wait 5 frames before their snapped state is properly reset. \nIn most cases this doesn't matter. If the SnapField is disabled in the next state but is needed again later, set waitForCooldown to TRUE.")]
        public bool waitForCooldown = false;

        [CheckForComponent(typeof(Snappable))]
        [UIHint(UIHint.FsmObject)]
        [Tooltip("The GameOject with the Snappable component.")]
        public FsmGameObject snappableObject;

        [UIHint(UIHint.FsmObject)]
        [CheckForComponent(typeof(SnapField))]
        [Tooltip("The GameOject with the SnapField component.")]
        public FsmGameObject snapFieldObject;

        /// <summary>
        /// True between the release and the SnapField clearing. It is reset on entry so a repeated
        /// state starts with a release.
        /// </summary>
        private bool waitingForClearance = false;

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
        /// Reports the Snappable object even when interaction is ReleaseFromSnapField.
        /// </summary>
        public override FsmGameObject FsmGameObject => snappableObject;

        public override void OnEnter()
        {
            // Cleared before base.OnEnter because that call runs SetState, which would otherwise
            // only poll if a previous entry left the flag set.
            waitingForClearance = false;
            base.OnEnter();
        }

        public override void SetState()
        {
            if (waitingForClearance)
            {
                if (IsSnappedObjectCleared())
                {
                    waitingForClearance = false;
                    // Turning everyFrame off is required before Finish. With everyFrame set, the
                    // PritatecSetter base would keep calling SetState and the state would never
                    // end.
                    everyFrame = false;
                    Finish();
                }
                return;
            }
            switch (interaction)
            {
                case Interaction.ReleaseSnappable:
                    // A missing component returns before the cooldown step, so no waiting is set
                    // up.
                    if (Snappable == null)
                    {
                        LogError("No Snappable to release.");
                        return;
                    }
                    // A Snappable that is not snapped is only logged as information and still
                    // reaches the cooldown step, where clearance is reported on the first poll.
                    if (Snappable.CurrentSnapField == null)
                    {
                        Log("Snappable " + Snappable.name + " is not snapped.");
                    }
                    else
                    {
                        Snappable.CurrentSnapField.ExtReleaseObject();
                    }
                    break;
                case Interaction.ReleaseFromSnapField:
                    if (SnapField == null)
                    {
                        LogError("No Snapfield to release from.");
                        return;
                    }
                    // Same handling as above, from the SnapField side.
                    if (SnapField.snappedObject == null)
                    {
                        Log("Nothing snapped to SnapField " + SnapField.name);
                    }
                    else
                    {
                        SnapField.ExtReleaseObject();
                    }
                    break;
                default:
                    LogError("Interaction not implemented.");
                    return;
            }
            // Turning on everyFrame here keeps the action alive after base.OnEnter, and the next
            // OnUpdate calls SetState, which starts polling.
            if (waitForCooldown)
            {
                waitingForClearance = true;
                everyFrame = true;
            }
        }

        /// <summary>
        /// For ReleaseSnappable, the check passes once the Snappable has no CurrentSnapField or
        /// that field holds no object. For ReleaseFromSnapField, it passes once the SnapField's
        /// snappedObject is null. A missing component also counts as cleared, so polling cannot
        /// wait on it forever.
        /// </summary>
        private bool IsSnappedObjectCleared()
        {
            switch (interaction)
            {
                case Interaction.ReleaseSnappable:
                    return Snappable == null || Snappable.CurrentSnapField == null || Snappable.CurrentSnapField.snappedObject == null;
                case Interaction.ReleaseFromSnapField:
                    return SnapField == null || SnapField.snappedObject == null;
                default:
                    // Unknown interactions count as cleared.
                    return true;
            }
        }
    }
}
