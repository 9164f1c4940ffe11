/*
 * Builds a Clara scene with context components and checks what each gateway request carries and
 * how function calls in replies run. BuildLab puts an aggregator, step tracker, function executor
 * and optional TTS service on one object, then spawns a workspace holder, a context provider and
 * an event trigger before BuildClara. The gateway's replies echo what was sent, for example "You
 * said: ..." and "Context received: ...", so tests read the shown chat lines to see which messages
 * and context parts went out. Lecture activation and the bell trigger append to the shared fired
 * list, which the assertions compare.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Melritec.Spaces.Clara;
using Melritec.Spaces.Clara.TTS;
using Melritec.Spaces.ClaraContext;
using UnityEngine;
using UnityEngine.Events;
using Xunit;

namespace Spaces.Tests.Clara
{
    public class SceneContextTests : ClaraScene
    {
        private ClaraContextAggregator aggregator;
        private ClaraStepTracker tracker;
        private ClaraWorkspaceContextHolder holder;
        private ClaraContextProvider bench;
        /// <summary>
        /// Records each lecture-activation and trigger callback in order. The bell entry captures
        /// the last shown line at the moment it fires, which tells how far the reply had got.
        /// </summary>
        private readonly List<string> fired = new();

        /// <summary>The example's scene: Clara with her executor, the context, a lecture, an object and a trigger.</summary>
        private void BuildLab(ClaraEventTriggerTiming timing = ClaraEventTriggerTiming.SpeechPosition, bool speaks = false)
        {
            StartGateway();
            var services = new GameObject("Services");
            aggregator = services.AddComponent<ClaraContextAggregator>();
            tracker = services.AddComponent<ClaraStepTracker>();
            services.AddComponent<ClaraFunctionExecutor>();
            if (speaks) services.AddComponent<ClaraTTSService>();
            // With sets the named fields. The first lecture has a description that appears under
            // the current lecture, and the second has only a title.
            var lecture = With(new ClaraLectureContext(), ("title", "Titration"), ("description", "Drop by drop."));
            var workspace = With(ScriptableObject.CreateInstance<ClaraWorkspaceContext>(), ("workspaceName", "Lab"),
                ("workspaceDescription", "One bench."), ("lectures", new List<ClaraLectureContext> { lecture, With(new ClaraLectureContext(), ("title", "Cleanup")) }));
            var activated = new UnityEvent();
            activated.AddListener(() => fired.Add("lecture activated"));
            holder = Spawn<ClaraWorkspaceContextHolder>("Workspace", null, ("workspaceContext", workspace), ("onLectureActivated", activated));
            bench = Spawn<ClaraContextProvider>("Bench", null, ("displayName", "Lab Bench"), ("description", "Holds the beaker."));
            var bell = new UnityEvent();
            bell.AddListener(() => fired.Add($"bell after \"{Shown.Last()}\""));
            // The bell's timing is a parameter so tests can compare Instant, SpeechPosition and
            // EndOfSpeech firing on the same trigger.
            Spawn<ClaraEventTrigger>("Bell", null, ("activeInContext", true), ("description", "Rings."), ("triggerTiming", timing), ("onTriggered", bell));
            BuildClara();
        }

        [Fact]
        public void EachRequestCarriesTheWorldTheSituationAndTheFunctions()
        {
            BuildLab();
            // Activate makes lecture 1 current, and the step text later appears under "Aktueller
            // Schritt" in the situation part.
            holder.Activate();
            tracker.SetCurrentStep("Fill the burette.", "Fill");

            Type("Where am I?");
            FinishTurn();

            var parts = aggregator.BuildRuntimeContextParts();
            // World holds the workspace name and description, then each provider with its ID. The
            // ID Lab_Bench is folded from the display name "Lab Bench".
            Assert.Equal("## Workspace: Lab\n\nOne bench.\n\n## Objekte\n\n- Lab Bench (ID: Lab_Bench): Holds the beaker.", parts.World);
            // Carriage returns are stripped so the comparison holds for either line ending. The
            // active lecture is marked "->", an open one "[ ]", and the current lecture is counted
            // as 1 of 2.
            Assert.Equal("## Kursfortschritt\n\n-> Lektion 1: Titration\n[ ] Lektion 2: Cleanup\n\n## Aktuelle Lektion: Titration (1 von 2)\n\nDrop by drop.\n\n## Aktueller Schritt\n\nFill the burette.",
                parts.Situation.Replace("\r", ""));
            Assert.Contains("[[trigger_event:target=<ID>,value=<Wert>]]", parts.LocalFunctionTools);
            Assert.EndsWith("## Ereignisse\n\n- Bell (ID: Bell): Rings.", parts.LocalFunctionTools);
            // The reply lists each context part with its length, which ties the chat line to the
            // parts just built.
            Assert.Equal($"Clara: Context received: world ({parts.World.Length} chars), situation ({parts.Situation.Length} chars), local_function_tools ({parts.LocalFunctionTools.Length} chars).", Shown.Last());
            Assert.Equal(new[] { "Lab_Bench" }, aggregator.GetContextSlices().object_ids);
            Assert.Equal(new[] { "Titration", "Cleanup" }, aggregator.GetContextSlices().lecture_titles);
            // No events were streamed, so event_stream is null rather than an empty list.
            Assert.Null(aggregator.GetContextSlices().event_stream);

            // A disabled provider drops out of World entirely, leaving only the workspace section.
            bench.enabled = false;
            Assert.Equal("## Workspace: Lab\n\nOne bench.", aggregator.BuildRuntimeContextParts().World);
            bench.enabled = true;
            Assert.Contains("Lab_Bench", aggregator.BuildRuntimeContext());
        }

        [Fact]
        public void ProvidersEnabledBeforeTheAggregatorAreInTheWorldInEachScene()
        {
            StartGateway();
            foreach (string name in new[] { "Fume Hood", "Sink" })
            {
                // Reset starts a fresh scene each round, so the provider is spawned before the
                // aggregator in two scenes and must still reach the request.
                EngineHost.Reset();
                Spawn<ClaraContextProvider>(name);
                new GameObject("Services").AddComponent<ClaraContextAggregator>();
                BuildClara();

                Type("Where am I?");
                FinishTurn();

                Assert.StartsWith("Clara: Context received: world (", Shown.Last());
            }
        }

        [Fact]
        public void ActivatingALectureShowsItInTheSituationAndCompletedOnesAsDone()
        {
            BuildLab();
            // Activating index 1 fires the holder's UnityEvent once. Completing index 0 then marks
            // it "[x]" while Cleanup becomes current, 2 of 2.
            holder.ActivateLecture(1);
            tracker.CompleteLecture(0);

            Assert.Equal(new[] { "lecture activated" }, fired);
            Assert.Equal(1, tracker.ActiveLectureIndex);
            Assert.StartsWith("## Kursfortschritt\n\n[x] Lektion 1: Titration\n-> Lektion 2: Cleanup\n\n## Aktuelle Lektion: Cleanup (2 von 2)",
                aggregator.BuildRuntimeContextParts().Situation.Replace("\r", ""));
        }

        [Fact]
        public void AnInstantTriggerFiresAsTheCallStreamsIn()
        {
            BuildLab(ClaraEventTriggerTiming.Instant);

            // The lowercase target "bell" still reaches the trigger named Bell.
            Type("Ring [[trigger_event:target=bell]] the bell please.");
            FinishTurn();

            var when = Assert.Single(fired);
            // It fires while the call streams in, before the text after it is shown. The call
            // markup itself never appears in Clara's shown lines.
            Assert.DoesNotContain("the bell please", when);
            Assert.DoesNotContain(Shown.Where(s => s.StartsWith("Clara")), s => s.Contains("[["));
        }

        [Fact]
        public void ASpeechPositionTriggerWithoutSpeechFiresWhenTheReplyEnds()
        {
            BuildLab();

            Type("Ring [[trigger_event:target=Bell]] the bell please.");
            FinishTurn();

            // Without a TTS service, a SpeechPosition trigger waits for the reply to end, so the
            // last shown line is already the context line.
            Assert.StartsWith("bell after \"Clara: Context received", Assert.Single(fired));
        }

        [Fact]
        public void WithSpeechATriggerFiresAtItsSentenceOrAtTheEndOfSpeech()
        {
            BuildLab(ClaraEventTriggerTiming.SpeechPosition, speaks: true);
            var voice = FindVoice();
            var spoken = new List<string>();
            voice.OnSentencePlaybackStarted += spoken.Add;
            // The event is static, so this handler records how many sentences had started and
            // whether the voice was still playing when the trigger fired.
            ClaraEventTrigger.OnEventTriggered += _ => fired.Add($"after {spoken.Count} sentences, playing {voice.IsPlaying}");

            Type("Hello. Ring [[trigger_event:target=Bell]] it. Thanks.");
            FinishTurn();
            // The call sits in the third spoken sentence, so the trigger fires as that sentence
            // plays.
            Assert.Equal("after 3 sentences, playing True", fired.Last());

            // The same trigger is switched to EndOfSpeech. The second reply's call then waits
            // until all sentences of both replies have started, 9 in all, and playback has
            // stopped.
            EngineHost.SetField(ClaraEventTrigger.ActiveTriggers.Single(), "triggerTiming", ClaraEventTriggerTiming.EndOfSpeech);
            Type("Ring [[trigger_event:target=Bell]] it. Thanks.");
            FinishTurn();
            Assert.Equal("after 9 sentences, playing False", fired.Last());
        }

        [Fact]
        public void TheCallsOfASentenceSkippedByANewMessageDoNotRun()
        {
            BuildLab(ClaraEventTriggerTiming.SpeechPosition, speaks: true);
            var spoken = new List<string>();
            FindVoice().OnSentencePlaybackStarted += spoken.Add;

            Type("Ring the bell [[trigger_event:target=Bell]] now.");
            // The sentence holding the call has started playing, but "Stop" cuts it off, so the
            // call never runs.
            RunUntil(() => spoken.Any(s => s.Contains("bell")));
            Type("Stop");
            FinishTurn();

            Assert.Contains("You said: Stop", spoken);
            Assert.Empty(fired);
        }

        private static ClaraTTSService FindVoice() => Object.FindObjectOfType<ClaraTTSService>();

        [Fact]
        public void AvatarAnimationsScreenshotsAndUnknownFunctionsAndARestartStopsThem()
        {
            BuildLab();
            var avatar = new GameObject("Avatar").AddComponent<Animator>();
            // SetField puts the Animator into the executor's field so animate calls reach it.
            EngineHost.SetField(Object.FindObjectOfType<ClaraFunctionExecutor>(), "avatarAnimator", avatar);

            Type("[[animate:name=Wave]] Look [[take_screenshot]] and [[dance]] here.");
            FinishTurn();
            // All three calls are removed from the echoed text, leaving "Look and here." with
            // single spaces.
            Assert.Contains("Clara: I have 0 earlier messages. You said: Look and here.", Shown);
            Manager.RestartConversation();

            // The restart sends the avatar back to Idle after the Wave trigger.
            Assert.Equal(new[] { "[Animator] SetTrigger Wave", "[Animator] SetTrigger Idle" }, Logs.Select(l => l.Text).Where(t => t.StartsWith("[Animator]")));
            // take_screenshot writes one PNG into the data folder's Screenshots directory.
            Assert.Single(Directory.GetFiles(Path.Combine(DataFolder, "Screenshots"), "*.png"));
            Assert.Contains("[ClaraFunctionExecutor] Unknown function 'dance'.", Warnings);
        }

        [Theory]
        [InlineData(false, ClaraScriptedContextLayers.Functions, "I have 0 earlier messages. You said: score=3", true)]
        [InlineData(true, ClaraScriptedContextLayers.Session | ClaraScriptedContextLayers.OwnHistory, "I have 2 earlier messages. You said: Grade the user.\n\nscore=3", false)]
        public void AScriptedSpeechIsAnsweredInTheChat(bool includeDefaultPrompt, ClaraScriptedContextLayers layers, string echo, bool instructionIsSystemPrompt)
        {
            BuildLab();
            holder.Activate();
            Type("Hi");
            FinishTurn();
            // Advancing time by bucket capacity times refill seconds refills the scripted-speech
            // token bucket, so Trigger is not throttled.
            EngineHost.Step(ClaraScriptedSpeech.BucketCapacity * ClaraScriptedSpeech.TokenRefillSeconds);
            var speech = Spawn<ClaraScriptedSpeech>("Grading", null, ("instruction", "Grade the user."), ("includeDefaultSystemPrompt", includeDefaultPrompt), ("layers", layers));
            speech.DynamicData = "score=3";

            speech.Trigger();
            Assert.True(Manager.IsConversationActive);
            FinishTurn();

            // Rebuilding with the same layers gives the runtime context whose length the reply
            // reports.
            var context = aggregator.BuildRuntimeContext(layers);
            var systemPrompt = instructionIsSystemPrompt ? "system_prompt (15 chars), " : "";
            Assert.Equal(new[] { $"Clara: {echo}", $"Clara: Context received: {systemPrompt}runtime_context ({context.Length} chars)." }, Shown.Skip(Shown.Count - 2));
            Assert.Equal(3, Ai.MessageCount);
        }

        [Fact]
        public void ScriptedSpeechesWaitForTheOpenTurnAndFollowInTheOrderTheyCame()
        {
            BuildLab();
            EngineHost.Step(ClaraScriptedSpeech.BucketCapacity * ClaraScriptedSpeech.TokenRefillSeconds);

            Type("Hi");
            // Both scripted speeches are triggered while the Hi turn is open, so they wait and run
            // after it in the order they were triggered.
            Spawn<ClaraScriptedSpeech>("First", null, ("instruction", "First.")).Trigger();
            Spawn<ClaraScriptedSpeech>("Second", null, ("instruction", "Second.")).Trigger();
            FinishTurn();

            Assert.Equal(new[] { "Hi", "First.", "Second." }, Shown.Where(s => s.Contains("You said: ")).Select(s => s.Split("You said: ")[1]));
            // No shown line is a bare "Clara: ".
            Assert.DoesNotContain("Clara: ", Shown);
        }
    }
}
