using System;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Melritec.Spaces.Clara.STT
{
    /// <summary>
    /// Voice input on the mic button: a tap starts a recording that the next tap stops, a hold
    /// records until release. The gateway transcribes the recording and the transcript goes into
    /// the chat as a typed message does. Gateway failures and usage limits are raised for the chat
    /// to show.
    /// </summary>
    public class ClaraSTTService : MonoBehaviour, IClaraSTTEventSource, IPointerDownHandler, IPointerUpHandler
    {
        [Header("Recording")]
        [SerializeField] private int sampleRate = 16000;
        [SerializeField] private int maxRecordingSeconds = 30;
        [Tooltip("A hold that recorded less than this many seconds is discarded.")]
        [SerializeField] private float minRecordingSeconds = 0.5f;

        [Header("References")]
        [SerializeField] private TMP_Text statusText;

        [Header("Debug")]
        [SerializeField] private bool debugMode = false;

        private readonly HybridMicButton micButton = new HybridMicButton();
        private readonly IClaraMicrophoneProvider microphone = new ClaraMicrophoneProvider();
        private ClaraChatManager chatManager;
        private ClaraGatewayClient client;
        private bool isTranscribing;

        public event Action<string> OnError;
        public event Action<ClaraGatewayClient.GatewayLimitError> OnLimitReached;

        private void Start()
        {
            chatManager = FindObjectOfType<ClaraChatManager>();
        }

        /// <summary>
        /// A press while a transcription runs or Clara's turn is open starts nothing, as the send
        /// button is disabled then.
        /// </summary>
        public void OnPointerDown(PointerEventData eventData)
        {
            Perform(micButton.HandlePointerDown(microphone.IsRecording, isTranscribing || chatManager.IsConversationActive));
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            Perform(micButton.HandlePointerUp(microphone.IsRecording, microphone.RecordingDuration, minRecordingSeconds));
        }

        private void Perform(HybridMicButton.MicAction action)
        {
            switch (action)
            {
                case HybridMicButton.MicAction.StartRecording:
                    if (!microphone.IsAvailable)
                    {
                        ShowStatus(ClaraStrings.MicNoneAvailable);
                        return;
                    }
                    microphone.StartRecording(sampleRate, maxRecordingSeconds);
                    ShowStatus(ClaraStrings.SttRecording);
                    break;
                case HybridMicButton.MicAction.StopRecording:
                    (float[] samples, int actualSampleRate) = microphone.StopRecording();
                    if (samples.Length == 0)
                    {
                        ShowStatus(ClaraStrings.MicNoAudio);
                        return;
                    }
                    StartCoroutine(Transcribe(samples, actualSampleRate));
                    break;
                case HybridMicButton.MicAction.CancelRecording:
                    microphone.CancelRecording();
                    ShowStatus(null);
                    break;
            }
        }

        /// <summary>
        /// Sends the recording to the gateway; a transcript with words is submitted to the chat, an
        /// empty one means no speech was heard.
        /// </summary>
        private IEnumerator Transcribe(float[] samples, int actualSampleRate)
        {
            isTranscribing = true;
            ShowStatus(ClaraStrings.SttTranscribing);
            client ??= ClaraAIService.CreateGatewayClient(debugMode);
            string transcript = null;
            yield return client.RequestSTT(
                samples,
                actualSampleRate,
                text => transcript = text,
                error => OnError?.Invoke(error),
                limit => OnLimitReached?.Invoke(limit));
            isTranscribing = false;

            bool heardNothing = transcript != null && string.IsNullOrWhiteSpace(transcript);
            ShowStatus(heardNothing ? ClaraStrings.SttNoSpeech : null);
            if (debugMode)
            {
                Debug.Log($"[ClaraSTTService] Transcript: {transcript ?? "(failed)"}");
            }
            if (!string.IsNullOrWhiteSpace(transcript))
            {
                chatManager.SubmitMessage(transcript);
            }
        }

        /// <summary>
        /// Shows the localized text for the key; null clears the status.
        /// </summary>
        private void ShowStatus(string key)
        {
            if (statusText != null)
            {
                statusText.text = key != null ? ClaraStrings.Get(key) : string.Empty;
            }
        }
    }
}
