using HutongGames.PlayMaker;

namespace Spaces.Common.PlayMaker
{
    /// <summary>
    /// Helpers for PlayMaker actions.
    /// </summary>
    public static class ActionHelpers
    {
        /// <summary>
        /// How an error message names a GameObject field: its variable's name, else its object's
        /// name, else "None".
        /// </summary>
        public static string GetValueLabel(FsmGameObject fsmGameObject)
        {
            if (fsmGameObject == null)
            {
                return "None";
            }
            if (fsmGameObject.UseVariable && !string.IsNullOrEmpty(fsmGameObject.Name))
            {
                return fsmGameObject.Name;
            }
            return fsmGameObject.Value != null ? fsmGameObject.Value.name : "None";
        }
    }
}
