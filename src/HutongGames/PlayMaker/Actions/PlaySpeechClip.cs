/*
 * Plays the AudioClip held by a SpeechClip on an AudioSource and can copy the clip's text into a
 * TextMeshProUGUI label. OnEnter resolves the AudioSource through ComponentAction's cache, checks
 * the SpeechClip and its clip, starts playback and sets the text. With WaitForEndOfClip off, the
 * finished event is sent and the action ends at once. Otherwise OnUpdate polls isPlaying each
 * frame, sends the event when playback stops, and keeps the source volume in step with the volume
 * variable.
 */
using Melritec.TTS;
using TMPro;
using UnityEngine;
using UnityEngine.Serialization;

namespace HutongGames.PlayMaker.Actions
{
    [ActionCategory("Pritatec")]
    [Tooltip("Plays a SpeechClip and optionally shows it on a TextMeshProUGUI component.")]
    [ActionTarget(typeof(AudioSource), "gameObject", false)]
    [ActionTarget(typeof(AudioClip), "oneShotClip", false)]
    public class PlaySpeechClip : ComponentAction<AudioSource>
    {
        [Tooltip("The GameObject with an AudioSource component.")]
        [CheckForComponent(typeof(AudioSource)), FormerlySerializedAs("gameObject"), RequiredField]
        public FsmOwnerDefault AudioSource;

        [ObjectType(typeof(SpeechClip))]
        [RequiredField]
        [Tooltip("The SpeechClip that will be played and displayed.")]
        public FsmObject speechClip;

        [Tooltip("Volume to play the sound at. Can be modified with {{Set Audio Volume}}.")]
        [HasFloatSlider(0f, 1f)]
        public FsmFloat volume;

        [Tooltip("The GameObject with the TextMeshProUGUI Component to display the spoken words.")]
        [CheckForComponent(typeof(TextMeshProUGUI))]
        public FsmGameObject speechDisplay;

        [Tooltip("Wait until the end of the clip to send the Finish Event. Set to false to send the finish event immediately.")]
        public FsmBool WaitForEndOfClip;

        [Tooltip("Send this event when the sound is finished playing. NOTE: currently also sent when the sound is paused...")]
        public FsmEvent finishedEvent;
        
        /// <summary>
        /// The SpeechClip cast from speechClip on entry.
        /// </summary>
        private SpeechClip sc;

        public override void Reset()
        {
            AudioSource = null;
            // Implicit conversions from plain values create the Fsm variables for volume and
            // WaitForEndOfClip.
            volume = 1f;
            speechClip = null;
            speechDisplay = null;
            finishedEvent = null;
            WaitForEndOfClip = true;
        }

        public override void OnEnter()
        {
            // UpdateCache resolves and caches the AudioSource on the owner-default target. If it
            // reports failure, the action finishes without playing anything.
            if (!UpdateCache(Fsm.GetOwnerDefaultTarget(AudioSource)))
            {
                Finish();
                return;
            }
            // The early returns below leave the action running, so OnUpdate decides on the next
            // frame when it ends.
            if (this.audio == null)
            {
                return;
            }
            if (speechClip == null || speechClip.Value == null)
            {
                LogError("No SpeechClip Reference!");
                return;
            }
            sc = (SpeechClip)speechClip.Value;
            if (sc == null)
            {
                LogError("No SpeechClip Reference!");
                return;
            }
            AudioClip audioClip = sc.audioClip;
            if (audioClip == null)
            {
                Debug.LogError("No AudioClip referenced on speechClip " + sc.name);
                return;
            }
            // A volume left as None plays at full volume 1 rather than keeping the source's
            // current volume.
            if (!volume.IsNone)
            {
                this.audio.clip = audioClip;
                this.audio.volume = volume.Value;
                this.audio.Play();
            }
            else
            {
                this.audio.clip = audioClip;
                this.audio.volume = 1f;
                this.audio.Play();
            }
            // The label is optional and is written only when a GameObject is assigned and the
            // variable is not None.
            if (speechDisplay != null && speechDisplay.Value != null && !speechDisplay.IsNone)
            {
                speechDisplay.Value.GetComponent<TextMeshProUGUI>().text = sc.text;
            }
            // Sent right after Play, so the next state starts while the clip is still audible.
            if (!WaitForEndOfClip.Value)
            {
                Fsm.Event(finishedEvent);
                Finish();
            }
        }

        public override void OnUpdate()
        {
            if (this.audio == null)
            {
                Finish();
                return;
            }
            // Any stop of playback ends the action here, pausing included.
            if (!this.audio.isPlaying)
            {
                Fsm.Event(finishedEvent);
                Finish();
                return;
            }
            // Lets another action change the volume variable mid-clip. For example, setting it to
            // 0.3 copies 0.3 to the source on the next update.
            if (!volume.IsNone && volume.Value != this.audio.volume)
            {
                this.audio.volume = volume.Value;
            }
        }
    }
}
