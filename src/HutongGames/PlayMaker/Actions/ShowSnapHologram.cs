/*
 * Shows or hides a SnapField's hologram through ShowHolo, once or every frame through
 * PritatecSetter. On entry, the hologram object's activeSelf is stored so resetOnExit can restore
 * the earlier visibility on exit. A SnapField with no HoloObject ends the action with an error
 * before anything changes.
 */
using Pritatec;
using UnityEngine;

namespace HutongGames.PlayMaker.Actions
{
        [ActionCategory("Pritatec")]
        [Tooltip("Show or hide a hologram for a Snapfield.")]
        public class ShowSnapHologram : PritatecSetter
        {
            [RequiredField]
            [CheckForComponent(typeof(SnapField))]
            [Tooltip("The GameObject with the SnapField component.")]
            public FsmGameObject gameObject;

            [RequiredField]
            [Tooltip("Check to show, uncheck to hide the Hologram.")]
            public FsmBool showHologram;

            [Tooltip("Reset the holograms visibility when exiting this state. Useful if you want an object to be interactable only while this state is active.")]
            public bool resetOnExit;

			/// <summary>
			/// activeSelf of HoloObject at entry; it is not updated when the HoloObject check
			/// fails.
			/// </summary>
			private bool _initialShowHoloState;
			
            public override FsmGameObject FsmGameObject => gameObject;

            public SnapField SnapField
            {
                get
                {
                    if (gameObject == null || gameObject.Value == null)
                    {
                        return null;
                    }
                    return gameObject.Value.GetComponent<SnapField>();
                }
            }

            public override void Reset()
            {
                base.Reset();
                resetOnExit = false;
                showHologram = true;
            }

            public override void OnEnter()
            {
                // A missing HoloObject logs an error and finishes before base.OnEnter, so
                // showHologram is never applied.
                if (SnapField.HoloObject == null)
                {
                    LogError("SnapField " + gameObject.Value + " references no Holograms!");
                    Finish();
                    return;
                }
                // activeSelf is the object's own flag, not whether a parent hides it. It is stored
                // before base.OnEnter runs SetState.
                _initialShowHoloState = SnapField.HoloObject.activeSelf;
                base.OnEnter();
            }

            public override void OnExit()
            {
                base.OnExit();
                // A target cleared during the state skips the restore.
                if (!resetOnExit || SnapField == null)
                {
                    return;
                }
                // The restore goes through ShowHolo, the same path SetState uses, rather than
                // setting the object active directly.
                SnapField.ShowHolo(_initialShowHoloState);
            }

            public override void SetState()
            {
                SnapField.ShowHolo(showHologram.Value);
            }
        }
    }
