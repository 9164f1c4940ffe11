/*
 * Marks or unmarks a GameObject through its HighlightController, using PritatecSetter to apply it
 * once on entry or each frame. A mark uses the controller's configured color, or an override color
 * when markedColorOverride holds a value. The marked state found on entry is stored. With
 * resetOnExit, it is restored on exit by calling MarkObject or UnmarkObject.
 */
using Pritatec;
using UnityEngine;

namespace HutongGames.PlayMaker.Actions
{
    [Tooltip("Mark an Object that contains a HighlightController.")]
    [ActionCategory("Pritatec")]
    public class MarkObject : PritatecSetter
    {
        [Tooltip("The GameObject with the HighlightController component.")]
        [CheckForComponent(typeof(HighlightController))]
        [RequiredField]
        public FsmGameObject gameObject;

        [Tooltip("Check to mark, uncheck to unmark the Game Object.")]
        [RequiredField]
        public FsmBool mark;

        [Tooltip("Optional. Override the marked color from the HighlightController's config asset. Leave as 'None' to use the config's default color.")]
        public FsmColor markedColorOverride;

        [Tooltip("Reset the Game Object's marked state when exiting this state. Useful if you want an object to be marked only while this state is active.")]
        public bool resetOnExit;

        /// <summary>
        /// IsMarked as read on entry, before SetState runs.
        /// </summary>
        private bool _initialMarkedState;

        public HighlightController HighlightController
        {
            get
            {
                if (gameObject == null || gameObject.Value == null)
                {
                    return null;
                }
                return gameObject.Value.GetComponent<HighlightController>();
            }
        }

        public override FsmGameObject FsmGameObject => gameObject;

        public override void Reset()
        {
            base.Reset();
            mark = true;
            // UseVariable with no variable chosen leaves the field as None, which SetState treats
            // as using the config color.
            markedColorOverride = new FsmColor { UseVariable = true };
            resetOnExit = false;
        }

        public override void OnEnter()
        {
            // Read before base.OnEnter applies the new mark, so the stored value is the one from
            // before the state.
            _initialMarkedState = HighlightController.IsMarked;
            base.OnEnter();
        }

        public override void OnExit()
        {
            base.OnExit();
            if (!resetOnExit || HighlightController == null)
            {
                return;
            }
            // Restoring a mark calls MarkObject without a color, so an override color used during
            // the state is not reapplied on exit.
            if (_initialMarkedState)
            {
                HighlightController.MarkObject();
            }
            else
            {
                HighlightController.UnmarkObject();
            }
        }

        public override void SetState()
        {
            if (mark.Value)
            {
                // IsNone is true while the field is left as None, which picks the parameterless
                // overload.
                if (markedColorOverride.IsNone)
                {
                    HighlightController.MarkObject();
                }
                else
                {
                    HighlightController.MarkObject(markedColorOverride.Value);
                }
            }
            else
            {
                HighlightController.UnmarkObject();
            }
        }
    }
}
