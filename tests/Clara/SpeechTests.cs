/*
 * Tests Clara's spoken replies and the audio queue that plays them. SpeechTests spawn a TTS
 * service before BuildClara and record each sentence as its playback starts, which shows what was
 * spoken and in what order. A reply is split into sentences, a new user message skips the rest of
 * it, and queued speech clips survive the skip. AudioPlaybackQueueTests drive the queue directly
 * with short generated clips and log every event it raises into one list, in order.
 */
using System.Collections.Generic;
using Melritec.Spaces.Clara;
using Melritec.Spaces.Clara.TTS;
using UnityEngine;
using Xunit;

namespace Spaces.Tests.Clara
{
    public class SpeechTests : ClaraScene
    {
        private readonly List<string> spoken = new();
        private ClaraTTSService voice;

        private void BuildSpeakingClara(int usageLimit = 100)
        {
            StartGateway(usageLimit);
            voice = Spawn<ClaraTTSService>("Voice");
            voice.OnSentencePlaybackStarted += spoken.Add;
            BuildClara();
        }

        [Fact]
        public void AReplyIsSpokenSentenceBySentenceAndTheTurnEndsWithTheSpeech()
        {
            BuildSpeakingClara();
            var ended = 0;
            // Counting turn ends shows that the turn stays open until speech finishes, even after
            // Send is usable again.
            Manager.OnConversationTurnEnded += () => ended++;

            Type("Hello Clara. How are you?");
            // Send becomes interactable while the voice is still playing.
            RunUntil(() => Send.interactable);
            Assert.True(voice.IsPlaying);
            Assert.Equal(0, ended);
            FinishTurn();

            Assert.Equal(1, ended);
            Assert.False(voice.IsPlaying);
            // The echoed reply is split at sentence ends into three spoken parts.
            Assert.Equal(new[] { "I have 0 earlier messages.", "You said: Hello Clara.", "How are you?" }, spoken);
        }

        [Fact]
        public void ANewUserMessageSkipsTheRestOfTheReplyButKeepsSpeechClips()
        {
            BuildSpeakingClara();
            var queue = voice.GetComponent<AudioPlaybackQueue>();
            Type("One. Two. Three.");
            RunUntil(() => Send.interactable);
            // This clip is queued with both flags false, and in contrast to the later call it adds
            // no chat line.
            voice.QueueSpeechClip("Mind the step.", false, false);
            // Waits for four queued items, so the new message has reply sentences to drop.
            RunUntil(() => queue.QueueLength == 4);

            Type("Next");
            FinishTurn();

            // Only the first reply sentence played before "Next". The remaining sentences were
            // dropped, the clip still played, and then the second reply followed with 2 earlier
            // messages.
            Assert.Equal(new[] { "I have 0 earlier messages.", "Mind the step.", "I have 2 earlier messages.", "You said: Next" }, spoken);
        }

        [Fact]
        public void SpokenTextsComeFromTheGatewayAndSpeechClipsShowInTheChat()
        {
            BuildSpeakingClara();
            var done = new List<string>();

            voice.SpeakText("Welcome to the lab.", () => done.Add("text"));
            RunUntil(() => spoken.Count == 1);
            voice.QueueSpeechClip("Mind the step.", true, true, () => done.Add("clip"));
            Assert.True(Manager.IsChatOpen);
            Assert.Equal("Speech Clip: Mind the step.", Shown[^1]);
            RunUntil(() => done.Count == 2);

            // Completion callbacks run in playback order, first the text and then the clip.
            Assert.Equal(new[] { "text", "clip" }, done);
            Assert.Equal(new[] { "Welcome to the lab.", "Mind the step." }, spoken);
        }

        [Fact]
        public void AnEmptyTextOrAUsageLimitReachesOnError()
        {
            BuildSpeakingClara(usageLimit: 1);
            var errors = new List<string>();

            var spokeFirst = false;

            // An empty text fails at once. With usageLimit 1, "One" uses the allowance, so "Two"
            // reports the limit.
            voice.SpeakText("", onError: errors.Add);
            voice.SpeakText("One", () => spokeFirst = true);
            RunUntil(() => spokeFirst);
            voice.SpeakText("Two", onError: errors.Add);
            RunUntil(() => errors.Count == 2);

            Assert.Equal(new[] { "Text cannot be empty", "Usage limit reached" }, errors);
        }
    }

    public class AudioPlaybackQueueTests : SceneTest
    {
        private readonly List<string> events = new();
        private readonly AudioSource source;
        private readonly AudioPlaybackQueue queue;

        public AudioPlaybackQueueTests()
        {
            var speaker = new GameObject("Speaker");
            source = speaker.AddComponent<AudioSource>();
            queue = speaker.AddComponent<AudioPlaybackQueue>();
            // Initialize hands the queue the AudioSource it plays on.
            queue.Initialize(source);
            queue.OnClipStarted += clip => events.Add($"start {clip.name}");
            queue.OnSentencePlaybackStarted += sentence => events.Add($"sentence {sentence}");
            queue.OnSentencePlaybackStartedWithMarks += (sentence, marks) => events.Add($"marks {marks[0].FunctionCall} at {marks[0].TimeSeconds}");
            queue.OnClipFinished += clip => events.Add($"end {clip.name}");
            queue.OnQueueEmpty += () => events.Add("empty");
        }

        /// <summary>
        /// 100 samples at 1000 Hz make a 0.1 s mono clip.
        /// </summary>
        private static AudioClip Clip(string name) => AudioClip.Create(name, 100, 1, 1000, false);

        [Fact]
        public void ClipsPlayInOrderWithTheirSentencesAndMarks()
        {
            queue.Enqueue(Clip("a"), true, "First.", new[] { new ClaraFunctionMark { TimeSeconds = 0.05f, FunctionCall = "[[point:target=Lamp]]" } });
            queue.Enqueue(Clip("b"), false);
            Assert.True(queue.IsPlaying);
            Frames(15);

            // Only clip a was enqueued with a sentence and a mark, so clip b raises just start and
            // end. The mark reports its time of 0.05.
            Assert.Equal(new[] { "start a", "sentence First.", "marks [[point:target=Lamp]] at 0.05", "end a", "start b", "end b", "empty" }, events);
            Assert.False(queue.IsPlaying);
        }

        [Fact]
        public void SkippingStopsTheCurrentClipAndDropsOnlySkippableOnes()
        {
            queue.Enqueue(Clip("a"));
            queue.Enqueue(Clip("speech clip"), false);
            queue.Enqueue(Clip("c"));

            // SkipAllSkippable drops c, which is skippable by default, but keeps the non-skippable
            // speech clip, leaving one queued. SkipCurrent then ends the playing clip early.
            Assert.True(queue.SkipAllSkippable());
            Assert.Equal(1, queue.QueueLength);
            Frames(1);
            Assert.True(queue.SkipCurrent());
            Frames(2);

            Assert.Equal(new[] { "start a", "end a", "start speech clip", "end speech clip", "empty" }, events);
            // With nothing playing or queued, both skips return false.
            Assert.False(queue.SkipCurrent());
            Assert.False(queue.SkipAllSkippable());
        }

        [Fact]
        public void ClearStopsEverything()
        {
            queue.Enqueue(Clip("a"));
            queue.Enqueue(Clip("b"));

            // Clear stops a at once, and no end or empty event follows.
            queue.Clear();
            Frames(10);

            Assert.False(queue.IsPlaying);
            Assert.False(source.isPlaying);
            Assert.Equal(0, queue.QueueLength);
            Assert.Equal(new[] { "start a" }, events);
        }

        [Fact]
        public void APauseHoldsOnlyAClipInPlayAndClearEndsIt()
        {
            // A pause with nothing playing does not hold the later clip a, which plays through. b
            // is paused and then cleared, without an end event, and c plays normally after the
            // Clear.
            queue.Pause();
            queue.Enqueue(Clip("a"));
            Frames(10);
            queue.Enqueue(Clip("b"));
            queue.Pause();
            queue.Clear();
            queue.Enqueue(Clip("c"));
            Frames(10);

            Assert.Equal(new[] { "start a", "end a", "empty", "start b", "start c", "end c", "empty" }, events);
        }

        [Fact]
        public void PauseHoldsTheClipAndTheVolumeIsClamped()
        {
            queue.Enqueue(Clip("a"));
            queue.Pause();
            Frames(10);
            Assert.DoesNotContain("end a", events);

            queue.Resume();
            Frames(10);
            Assert.Contains("end a", events);

            // SetVolume clamps to the range 0 to 1: 1.5 becomes 1 and -0.5 becomes 0.
            queue.SetVolume(1.5f);
            Assert.Equal(1f, source.volume);
            queue.SetVolume(-0.5f);
            Assert.Equal(0f, source.volume);
        }
    }
}
