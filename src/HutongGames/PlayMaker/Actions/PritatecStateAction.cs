/*
 * Common base for these actions. It adds the everyFrame flag and requires each subclass to expose
 * the FsmGameObject it targets.
 */
using UnityEngine;

namespace HutongGames.PlayMaker.Actions
{
    [ActionCategory("Pritatec")]
    public abstract class PritatecStateAction : FsmStateAction
    {
        [Tooltip("Repeat every frame while the state is active. Useful if you're waiting for any Checks to be true.\n Note: If this action is a Setter and not a Check, it will never finish this state. In this case another action has to finish this state.")]
        public bool everyFrame = false;

        /// <summary>
        /// The subclass's main target variable, such as the Snappable object in the snap actions.
        /// </summary>
        public abstract FsmGameObject FsmGameObject { get; }

        public override void Reset()
        {
            base.Reset();
            // Reset also clears everyFrame, so new actions start in one-shot mode.
            everyFrame = false;
        }
    }
}
