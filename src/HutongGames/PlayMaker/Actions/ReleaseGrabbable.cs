/*
 * Releases a grabbable object from whatever interactor holds it, once on entry or every frame
 * through PritatecSetter. An unassigned object or a missing BaseGrabbable is skipped without a
 * log.
 */
using Pritatec;
using UnityEngine;

namespace HutongGames.PlayMaker.Actions
{
    [ActionCategory("Pritatec")]
    [Tooltip("Grabbable related conditions that need to be met.")]
    public class ReleaseGrabbable : PritatecSetter
    {
        [CheckForComponent(typeof(BaseGrabbable))]
        [UIHint(UIHint.FsmObject)]
        [Tooltip("The Grabbable that will be released.")]
        [RequiredField]
        public FsmGameObject grabbableObject;

        /// <summary>
        /// Fetched anew on each access, so SetState performs two component lookups.
        /// </summary>
        public BaseGrabbable Grabbable
        {
            get
            {
                if (grabbableObject == null || grabbableObject.Value == null)
                {
                    return null;
                }
                return grabbableObject.Value.GetComponent<BaseGrabbable>();
            }
        }

        public override FsmGameObject FsmGameObject => grabbableObject;

        public override void SetState()
        {
            // A null target is ignored silently, unlike the other setters here, which log or fail.
            if (Grabbable != null)
            {
                Grabbable.ReleaseFromInteractor();
            }
        }
    }
}
