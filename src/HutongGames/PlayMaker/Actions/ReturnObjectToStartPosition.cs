/*
 * Moves an object back to its start position through its ReturnToStartPosition component, then
 * sends sendEvent and finishes, all on entering the state.
 */
using Pritatec;
using UnityEngine;

namespace HutongGames.PlayMaker.Actions
{
    [ActionCategory("Pritatec")]
    [Tooltip("Resets the position of a gameobject.")]
    public class ReturnObjectToStartPosition : FsmStateAction
    {
        [Tooltip("The GameObject that will be reset.")]
        [UIHint(UIHint.FsmObject)]
        [RequiredField]
        [CheckForComponent(typeof(ReturnToStartPosition))]
        public FsmGameObject go;

        [Tooltip("Send this event when the step is finished.")]
        public FsmEvent sendEvent;

        /// <summary>
        /// Defaults to true in Reset. Since ReturnToStartAndFinish() calls
        /// Finish on entry, however, OnUpdate is not expected to run.
        /// </summary>
        [Tooltip("Repeat every frame while the state is active. Useful if you're waiting for any to be true.")]
        public bool everyFrame;

        /// <summary>
        /// Returns the ReturnToStartPosition component of go, or null when go or its value is
        /// unset.
        /// </summary>
        public ReturnToStartPosition GameObject
        {
            get
            {
                if (go == null || go.Value == null)
                {
                    return null;
                }
                return go.Value.GetComponent<ReturnToStartPosition>();
            }
        }

        public override void Reset()
        {
            everyFrame = true;
            go = null;
        }

        public override void OnEnter()
        {
            ReturnToStartAndFinish();
        }

        public override void OnUpdate()
        {
            if (everyFrame)
            {
                ReturnToStartAndFinish();
            }
        }

        private void ReturnToStartAndFinish()
        {
            GameObject.ReturnToStart();
            // The event goes out before Finish, so a transition on sendEvent leaves the state in
            // the same frame as the reset.
            Fsm.Event(sendEvent);
            Finish();
        }
    }
}
