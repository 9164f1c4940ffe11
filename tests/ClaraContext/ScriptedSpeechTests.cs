/*
 * Tests ClaraScriptedSpeech, which builds a ClaraScriptedSpeechRequest from its instruction,
 * dynamic data, source position and context layers and hands it to the target SpacesNPC's
 * DeliverScriptedSpeechHandler. Delivery is limited by one global token bucket that refills with
 * game time. Because that bucket outlives a test, the constructor steps the clock far enough to
 * refill it. Another test checks the markdown block of NPC conversation transcripts, built from
 * NPCs chosen either by source ID or from the whole scene.
 */
using System.Collections.Generic;
using System.Linq;
using Melritec.Spaces.ClaraContext;
using Melritec.Spaces.SDK.NPC;
using UnityEngine;
using UnityEngine.Events;
using Xunit;

namespace Spaces.Tests.ClaraContext
{
    public class ScriptedSpeechTests : SceneTest
    {
        private readonly List<ClaraScriptedSpeechRequest> delivered = new();
        private readonly List<string> events = new();

        /// <summary>
        /// Capacity times the refill interval restores a bucket even from empty, so each test
        /// starts with every token available.
        /// </summary>
        public ScriptedSpeechTests() => EngineHost.Step(ClaraScriptedSpeech.BucketCapacity * ClaraScriptedSpeech.TokenRefillSeconds);

        private SpacesNPC Npc(string name, params ConversationHistoryMessage[] history)
        {
            // The persona text reappears under each NPC heading in the transcript test.
            var npc = Spawn<SpacesNPC>(name, null, ("npcName", name), ("personaDescription", $"{name} is a guide."));
            npc.ConversationHistoryProvider = () => history;
            npc.DeliverScriptedSpeechHandler = delivered.Add;
            return npc;
        }

        /// <summary>
        /// Every speech object is named "Evaluation", the name quoted in the warnings below. Caller
        /// fields come before the fixed ones in the array passed to Spawn.
        /// </summary>
        private ClaraScriptedSpeech Speech(string instruction, SpacesNPC target, params (string, object)[] fields)
        {
            var started = new UnityEvent();
            started.AddListener(() => events.Add("started"));
            var completed = new UnityEvent();
            completed.AddListener(() => events.Add("completed"));
            var speech = Spawn<ClaraScriptedSpeech>("Evaluation", null, fields.Concat(new (string, object)[]
            {
                ("instruction", instruction), ("targetNpc", target?.gameObject),
                ("onSpeechStarted", started), ("onSpeechCompleted", completed),
            }).ToArray());
            speech.transform.position = new Vector3(1f, 2f, 3f);
            return speech;
        }

        [Fact]
        public void TriggerDeliversTheRequestToTheTargetNpc()
        {
            var npc = Npc("Guide");
            var speech = Speech("Greet the visitor.", npc);
            speech.DynamicData = "score=3";

            speech.Trigger();

            var request = Assert.Single(delivered);
            Assert.Equal("Greet the visitor.", request.Instruction);
            Assert.Equal("score=3", request.DynamicData);
            // With no layers configured the request carries Session and Functions. With the
            // default NPC selection, no transcript block is attached.
            Assert.Equal(ClaraScriptedContextLayers.Session | ClaraScriptedContextLayers.Functions, request.Layers);
            Assert.Equal(new Vector3(1f, 2f, 3f), request.SourcePosition);
            Assert.Null(request.NpcConversationsContext);
            // Started comes before completed, and both have fired by the time Trigger returns.
            Assert.Equal(new[] { "started", "completed" }, events);
        }

        [Fact]
        public void TheSharedBucketLetsThreeThroughAndRefillsWithGameTime()
        {
            var npc = Npc("Guide");
            var first = Speech("Say hello.", npc);
            var second = Speech("Say goodbye.", npc);

            // Four triggers from two speech objects draw on one bucket: three get through and the
            // fourth is dropped with a warning.
            first.Trigger();
            second.Trigger();
            first.Trigger();
            second.Trigger();
            Assert.Equal(3, delivered.Count);
            Assert.Contains("[ClaraScriptedSpeech] 'Evaluation': dropped — global token bucket exhausted.", Warnings);

            // Half a refill interval does not yet restore a token, so this trigger is still
            // dropped; one more full interval lets the next one through.
            EngineHost.Step(ClaraScriptedSpeech.TokenRefillSeconds / 2f);
            first.Trigger();
            Assert.Equal(3, delivered.Count);

            EngineHost.Step(ClaraScriptedSpeech.TokenRefillSeconds);
            first.Trigger();
            Assert.Equal(4, delivered.Count);
        }

        [Fact]
        public void TranscriptsListTheChosenNpcsAndSurfaceEmptyOnes()
        {
            var target = Npc("Guide", new ConversationHistoryMessage { Role = "user", Content = "Where is the lab?" },
                new ConversationHistoryMessage { Role = "assistant", Content = "Upstairs." });
            var quiet = Npc("Porter");
            // Cook is inactive, yet it appears in the AllInScene transcript, so that mode also
            // includes inactive NPCs. It is missing from the BySourceId block only because its id
            // is not listed.
            Npc("Cook").gameObject.SetActive(false);

            Speech("Grade.", target, ("npcSelection", ClaraScriptedSpeech.NpcSelectionMode.BySourceId), ("npcSourceIds", new[] { "Guide", "Porter" })).Trigger();
            Speech("Grade all.", target, ("npcSelection", ClaraScriptedSpeech.NpcSelectionMode.AllInScene)).Trigger();

            var bySource = delivered[0].NpcConversationsContext;
            Assert.StartsWith("## NPC Conversations", bySource);
            // Carriage returns are stripped so line endings do not matter. Each section is a "###
            // name (id: id)" heading, the persona, a blank line, then one "- **role:** content"
            // line per message.
            Assert.Contains("### Guide (id: Guide)\nGuide is a guide.\n\n- **user:** Where is the lab?\n- **assistant:** Upstairs.", bySource.Replace("\r", ""));
            // An NPC with an empty history still gets a section, with a placeholder line in place
            // of messages.
            Assert.Contains("### Porter (id: Porter)\nPorter is a guide.\n\n_(no conversation — the user did not speak with this NPC)_", bySource.Replace("\r", ""));
            Assert.DoesNotContain("Cook", bySource);
            Assert.Contains("### Cook (id: Cook)", delivered[1].NpcConversationsContext);
        }

        [Fact]
        public void AnEmptyInstructionOrNoServiceSendsNothing()
        {
            // An all-whitespace instruction counts as empty. A null target means no delivery
            // service is found, and that warning is not tied to the speech's name. Neither case
            // fires started or completed.
            Speech("  ", Npc("Guide")).Trigger();
            Speech("Say hello.", null).Trigger();

            Assert.Empty(delivered);
            Assert.Empty(events);
            Assert.Contains("[ClaraScriptedSpeech] 'Evaluation': dropped — instruction is empty.", Warnings);
            Assert.Contains("[ClaraScriptedSpeech] No IClaraScriptedSpeechService available — scripted speech cannot be delivered.", Warnings);
        }
    }
}
