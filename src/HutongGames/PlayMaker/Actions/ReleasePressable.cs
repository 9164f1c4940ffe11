/*
 * Makes a Pressable leave its locked pressed state through PritatecSetter. Only releasing is done;
 * pressing is not.
 */
using Pritatec;
using UnityEngine;

namespace HutongGames.PlayMaker.Actions
{
    [Tooltip("Setting the pressed state is currently not supported. Only releasing.")]
    public class ReleasePressable : PritatecSetter
    {
        [UIHint(UIHint.FsmObject)]
        [RequiredField]
        [CheckForComponent(typeof(Pressable))]
        [Tooltip("The GameOject with the Pressable component.")]
        public FsmGameObject PressableGO;

        /// <summary>
        /// Null when no GameObject is assigned; otherwise the result of the Pressable lookup.
        /// </summary>
        public Pressable Pressable
        {
            get
            {
                if (PressableGO == null || PressableGO.Value == null)
                {
                    return null;
                }
                return PressableGO.Value.GetComponent<Pressable>();
            }
        }

        public override FsmGameObject FsmGameObject => PressableGO;

        public override void SetState()
        {
            // With everyFrame on, this repeats the release each frame for as long as the state
            // stays active.
            Pressable.ReleaseFromLockedState();
        }
    }
}
