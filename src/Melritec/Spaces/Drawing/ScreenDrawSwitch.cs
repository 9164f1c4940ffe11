/*
 * Acts as a touch button that raises UnityEvents and plays audio feedback. OnTouch, also reached
 * by a mouse click on the object's collider, flips or sets buttonStatus, invokes onTouch, then
 * plays a sound keyed by Type. OnUnTouch invokes onUnTouch and clears the status unless the button
 * toggles.
 */
using Fusion.Addons.Feedback;
using UnityEngine;
using UnityEngine.Events;

namespace Melritec.Spaces.Drawing {
  public class ScreenDrawSwitch : MonoBehaviour{
      public bool isToggleButton;
      public float timeBetweenTouchTrigger = 0.3f;

      public float timeBetweenUnTouchTrigger = 0.3f;

      public string Type = "OnTouchButton";


      [SerializeField] private bool playSoundWhenTouched = true;
      [SerializeField] private bool playHapticWhenTouched = true;

      public Feedback feedback;
      public bool buttonStatus;

      [Header("Events")]
      public UnityEvent onTouch;

      public UnityEvent onUnTouch;

      private void Awake()
      {
          feedback = GetComponent<Feedback>();
          // Adds a Feedback component when none is attached, so OnTouch has one to play audio
          // through.
          if (feedback == null)
          {
              gameObject.AddComponent<Feedback>();
              feedback = GetComponent<Feedback>();
          }
      }

      private void OnEnable()
      {
      }

      [ContextMenu("OnTouch")]
      public void OnTouch()
      {
          // A toggle flips on each touch; a momentary button goes true here and back to false in
          // OnUnTouch.
          if (isToggleButton)
          {
              buttonStatus = !buttonStatus;
          }
          else
          {
              buttonStatus = true;
          }

          onTouch?.Invoke();
          UpdateButton();
          // The sound plays after the event and only when playSoundWhenTouched is set.
          if (feedback && playSoundWhenTouched)
              feedback.PlayAudioFeeback(Type);
      }

      private void UpdateButton()
      {
      }

      /// <summary>
      /// Changes state without invoking either event or playing feedback.
      /// </summary>
      public void SetButtonStatus(bool status)
      {
          buttonStatus = status;
          UpdateButton();
      }

      public void OnUnTouch()
      {
          onUnTouch?.Invoke();
          if (!isToggleButton)
          {
              buttonStatus = false;
          }

          UpdateButton();
      }

      private void OnMouseDown()
      {
          OnTouch();
      }
  }
}
