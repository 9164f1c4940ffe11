/*
 * Tests a SpacesNPC working through the NPC manager inside a full Clara scene. BuildGuide starts
 * the gateway with a usage limit, spawns the guide with its persona, voice and speaker, and
 * records talking events into the shared talk list. It then adds the manager, builds Clara's chat
 * and steps the engine, so every test must call it before touching guide or History. Each test
 * starts speech through Say, DeliverManualSpeech or a ClaraScriptedSpeech and runs the scene until
 * a count is reached. It then compares talk events, the guide's history as "role: content" lines
 * and the lines Clara has shown.
 */
using System.Collections.Generic;
using System.Linq;
using Melritec.Spaces.ClaraContext;
using Melritec.Spaces.SDK.NPC;
using Spaces.Tests.Clara;
using UnityEngine;
using Xunit;

namespace Spaces.Tests.NPC
{
    public class SpacesNPCManagerTests : ClaraScene
    {
        /// <summary>
        /// Filled by the guide's talking listeners in firing order, so each spoken line adds two
        /// entries, "started" then "stopped".
        /// </summary>
        private readonly List<string> talk = new();
        private SpacesNPC guide;

        /// <summary>Clara's chat, a guide NPC with its own speaker, and the manager wiring it.</summary>
        private void BuildGuide(int usageLimit = 100, string apiKey = ApiKey)
        {
            StartGateway(usageLimit);
            var speaker = new GameObject("Speaker").AddComponent<AudioSource>();
            guide = Spawn<SpacesNPC>("Guide", null, ("npcName", "Guide"), ("personaDescription", "You are the lab guide."),
                ("voicePreset", "Kore"), ("voiceLanguage", NPCVoiceLanguage.English), ("audioSource", speaker));
            guide.OnTalkingStarted.AddListener(() => talk.Add("started"));
            guide.OnTalkingStopped.AddListener(() => talk.Add("stopped"));
            new GameObject("NPCs").AddComponent<SpacesNPCManager>();
            BuildClara(null, apiKey);
            // Advances the engine by BucketCapacity times TokenRefillSeconds once everything is
            // wired, so each test starts after that much simulated time.
            EngineHost.Step(ClaraScriptedSpeech.BucketCapacity * ClaraScriptedSpeech.TokenRefillSeconds);
        }

        /// <summary>
        /// Renders each stored message as role and content, e.g. "assistant: Welcome to the lab.",
        /// so whole histories can be compared as arrays.
        /// </summary>
        private string[] History => guide.GetConversationHistory().Select(m => $"{m.Role}: {m.Content}").ToArray();

        [Fact]
        public void SayIsSpokenInTheNpcsVoiceAndKeptWhenAsked()
        {
            BuildGuide();

            // A plain Say is kept: history gains a "(Say your line.)" user turn followed by the
            // spoken text.
            guide.Say("Welcome to the lab.");
            RunUntil(() => talk.Count == 2);
            // Passing false still speaks, adding a second started/stopped pair, but leaves the
            // history at two entries.
            guide.Say("Psst.", false);
            RunUntil(() => talk.Count == 4);

            Assert.Equal(new[] { "started", "stopped", "started", "stopped" }, talk);
            Assert.Equal(new[] { "user: (Say your line.)", "assistant: Welcome to the lab." }, History);
            Assert.True(guide.HasConversation);
        }

        [Fact]
        public void ATtsFailureOrLimitReachesOnError()
        {
            // A usage limit of 0 makes the gateway refuse, so the OnError callback, not the
            // talking events, receives the outcome.
            BuildGuide(usageLimit: 0);
            var errors = new List<string>();

            guide.DeliverManualSpeech(new ClaraManualSpeechRequest { Text = "Hello", OnError = errors.Add });
            RunUntil(() => errors.Count == 1);

            Assert.Equal(new[] { "Usage limit reached" }, errors);
            // Clara's chat posts the limit message tagged with the NPC's name in brackets.
            Assert.Equal("Clara: [Guide] You have reached your usage limit. Please try again in 1 hour.", Shown.Last());
            Assert.Empty(History);
            Assert.Empty(talk);
        }

        [Fact]
        public void AScriptedSpeechGoesToTheNpcsOwnSession()
        {
            BuildGuide();
            // Aimed at the guide's GameObject, so the instruction and reply land in the guide's
            // history rather than Clara's chat.
            var speech = Spawn<ClaraScriptedSpeech>("Greeting", null, ("instruction", "Greet the visitor."), ("targetNpc", guide.gameObject));

            speech.Trigger();
            RunUntil(() => talk.Count == 2);

            Assert.Equal(new[]
            {
                "user: Greet the visitor.",
                "assistant: I have 0 earlier messages. You said: Greet the visitor.Context received: system_prompt (22 chars).",
            }, History);
            // Only Clara's welcome is shown; the scripted reply is not posted to the chat.
            Assert.Single(Shown);
        }

        [Theory]
        [InlineData(0, ApiKey, "Clara: [Guide] You have reached your usage limit. Please try again in 1 hour.")]
        [InlineData(100, "wrong", "Clara: [Guide] Invalid API key")]
        public void AScriptedSpeechLimitOrErrorIsPostedInClarasChat(int usageLimit, string apiKey, string shown)
        {
            BuildGuide(usageLimit, apiKey);
            var speech = Spawn<ClaraScriptedSpeech>("Greeting", null, ("instruction", "Greet the visitor."), ("targetNpc", guide.gameObject));

            speech.Trigger();
            RunUntil(() => Shown.Count == 2);
            // One more short step after the second line appears would let any late extra chat line
            // show up before the exact comparison.
            EngineHost.Step(0.02f);

            Assert.Equal(new[] { $"Clara: {Welcome}", shown }, Shown);
            // A refused speech leaves the guide with no conversation.
            Assert.False(guide.HasConversation);
        }

        [Fact]
        public void RestartClearsTheHistoryAndTranscriptsListTheNpc()
        {
            BuildGuide();
            var restarted = 0;
            guide.OnConversationRestarted.AddListener(() => restarted++);
            guide.Say("Welcome to the lab.");
            RunUntil(() => guide.HasConversation);
            // Selects NPCs by source id; "Guide" matches the guide spawned in BuildGuide.
            var grading = Spawn<ClaraScriptedSpeech>("Grading", null, ("instruction", "Grade."),
                ("npcSelection", ClaraScriptedSpeech.NpcSelectionMode.BySourceId), ("npcSourceIds", new[] { "Guide" }));

            grading.Trigger();
            FinishTurn();
            // The grading transcript lists the guide's lines as markdown bullets under an "NPC
            // Conversations" heading.
            Assert.Contains("- **assistant:** Welcome to the lab.", Shown.Single(s => s.Contains("NPC Conversations")));

            // Restarting clears the history and raises OnConversationRestarted exactly once.
            guide.RestartConversation();
            Assert.False(guide.HasConversation);
            Assert.Equal(1, restarted);
        }
    }
}
