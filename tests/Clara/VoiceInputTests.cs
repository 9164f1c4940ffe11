/*
 * Tests the mic button that records speech, sends it for transcription and posts the transcript as
 * a user message. BuildListeningClara feeds the microphone a given sample buffer at 16 kHz, wires
 * a status label to the button, then builds Clara. Transcripts come back naming the seconds of
 * speech, such as "(1.5 s of speech)". Tests press and release the button, advance frames, and
 * wait on the status text and the chat lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Melritec.Spaces.Clara.STT;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace Spaces.Tests.Clara
{
    public class VoiceInputTests : ClaraScene
    {
        private const int Rate = 16000;
        private static readonly PointerEventData Pointer = new PointerEventData(null);
        private ClaraSTTService mic;
        private TMP_Text status;

        /// <summary>The mic button beside the chat, hearing the given sound (null: no microphone).</summary>
        private void BuildListeningClara(float[] heard, int usageLimit = 100, string apiKey = ApiKey)
        {
            StartGateway(usageLimit);
            EngineHost.SetMicrophone(heard, Rate);
            status = new GameObject("Status").AddComponent<TextMeshProUGUI>();
            mic = Spawn<ClaraSTTService>("Mic Button", null, ("statusText", status));
            BuildClara(apiKey: apiKey);
        }

        /// <summary>
        /// A sine tone at amplitude 0.5; 3 seconds gives 48000 samples.
        /// </summary>
        private static float[] Tone(float seconds) =>
            Enumerable.Range(0, (int)(seconds * Rate)).Select(i => 0.5f * MathF.Sin(i * 0.1f)).ToArray();

        /// <summary>Presses the mic button for the given game time and long enough in real time to count as a hold.</summary>
        private void Hold(float seconds)
        {
            mic.OnPointerDown(Pointer);
            // Converts seconds to frames at 0.02 s each, so 1 s is 50 frames.
            Frames((int)Math.Round(seconds / 0.02f));
            // The real-time sleep makes the press count as a hold rather than a tap.
            Thread.Sleep(350);
            mic.OnPointerUp(Pointer);
        }

        [Fact]
        public void HoldingTheMicSendsTheTranscriptAndClaraAnswersIt()
        {
            BuildListeningClara(Tone(3f));
            var statuses = new List<string>();

            mic.OnPointerDown(Pointer);
            statuses.Add(status.text);
            // 75 frames at 0.02 s is 1.5 s of game time, matching the "(1.5 s of speech)"
            // transcript below.
            Frames(75);
            Thread.Sleep(350);
            mic.OnPointerUp(Pointer);
            RunUntil(() =>
            {
                statuses.Add(status.text);
                return Shown.Count == 3 && !Manager.IsConversationActive;
            });

            Assert.Equal(new[] { "User: (1.5 s of speech)", "Clara: I have 0 earlier messages. You said: (1.5 s of speech)" }, Shown.Skip(1));
            // The status reads Recording while held and Transcribing after release, then clears.
            Assert.Equal(new[] { "Recording...", "Transcribing...", "" }, statuses.Distinct());
        }

        [Fact]
        public void ATapRecordsUntilTheNextTapAndATooShortHoldSendsNothing()
        {
            BuildListeningClara(Tone(3f));

            // A 0.2 s hold is too short, so the chat keeps only the welcome.
            Hold(0.2f);
            RunUntil(() => status.text == "");
            Assert.Single(Shown);

            // A quick tap starts recording that keeps going without a hold. The next tap stops it
            // after 50 frames, giving 1.0 s.
            mic.OnPointerDown(Pointer);
            mic.OnPointerUp(Pointer);
            Frames(50);
            Assert.Equal("Recording...", status.text);
            mic.OnPointerDown(Pointer);
            mic.OnPointerUp(Pointer);
            RunUntil(() => Shown.Count == 3);

            Assert.Equal("User: (1.0 s of speech)", Shown[1]);
        }

        [Fact]
        public void WithoutAMicrophoneOrInSilenceTheStatusSaysSoAndNothingIsSent()
        {
            // A null buffer means no microphone, which the status reports on press. Then one
            // second of zeros is silence.
            BuildListeningClara(null);
            mic.OnPointerDown(Pointer);
            Assert.Equal("No microphone available", status.text);
            EngineHost.SetMicrophone(new float[Rate], Rate);

            Hold(1f);
            RunUntil(() => status.text == "No speech detected");
            Frames(10);

            Assert.Single(Shown);
        }

        [Fact]
        public void AUsageLimitShowsOnceInTheChatAndAGatewayErrorShowsAsAVoiceFailure()
        {
            BuildListeningClara(Tone(3f), usageLimit: 0);
            Hold(1f);
            RunUntil(() => status.text == "");
            Frames(10);
            Assert.Equal(new[] { "Clara: You have reached your usage limit. Please try again in 1 hour." }, Shown.Skip(1));

            // Dispose and Reset give the second half a fresh gateway and scene, built with a wrong
            // API key.
            Gateway.Dispose();
            EngineHost.Reset();
            BuildListeningClara(Tone(3f), apiKey: "wrong-key");
            Hold(1f);
            RunUntil(() => Shown.Count == 2);

            Assert.Equal("Clara: Voice input failed: Invalid API key", Shown[1]);
        }
    }
}
