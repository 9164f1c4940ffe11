/*
 * Base flow for actions that write a value: SetState runs once on entry and, when everyFrame is
 * set, again on each update. Without everyFrame the action finishes right after entry.
 */
namespace HutongGames.PlayMaker.Actions
{
    [ActionCategory("Pritatec")]
    public abstract class PritatecSetter : PritatecStateAction
    {
        /// <summary>
        /// Subclasses put their write here; it can run many times during one state.
        /// </summary>
        public abstract void SetState();


        public override void OnEnter()
        {
            base.OnEnter();
            SetState();
            if (!everyFrame)
            {
                Finish();
            }
        }

        public override void OnUpdate()
        {
            base.OnUpdate();
            if (everyFrame)
            {
                SetState();
            }
        }
    }
}
