/*
 * Tests SpacesNPC alone in a SceneTest, with no manager and no gateway. The tests assign
 * ManualSpeechHandler and RestartConversationHandler directly or leave them null. They then check
 * how the component forwards speech requests, rejects bad input, trims and validates setter
 * values, and raises its talking and restart events.
 */
using System.Collections.Generic;
using Melritec.Spaces.ClaraContext;
using Melritec.Spaces.SDK.NPC;
using Xunit;

namespace Spaces.Tests.NPC
{
    public class SpacesNPCTests : SceneTest
    {
        [Fact]
        public void SayHandsTheTextToTheManualSpeechHandler()
        {
            var requests = new List<ClaraManualSpeechRequest>();
            var npc = Spawn<SpacesNPC>("Guide");
            // Captures each request instead of speaking it, so the test can read what Say builds.
            npc.ManualSpeechHandler = requests.Add;

            // Without a second argument Say sets AppendToHistory to true; the explicit false below
            // is passed through unchanged.
            npc.Say("Welcome to the lab.");
            npc.Say("Psst.", false);

            Assert.Equal(("Welcome to the lab.", true), (requests[0].Text, requests[0].AppendToHistory));
            Assert.Equal(("Psst.", false), (requests[1].Text, requests[1].AppendToHistory));
        }

        [Fact]
        public void EmptyTextOrNoHandlerReportsAnError()
        {
            var errors = new List<string>();
            var npc = Spawn<SpacesNPC>("Guide");

            // With no handler assigned, the request fails through its own OnError with "No manual
            // speech handler wired".
            npc.DeliverManualSpeech(new ClaraManualSpeechRequest { Text = "Hello", OnError = errors.Add });
            npc.ManualSpeechHandler = _ => errors.Add("spoken");
            // Whitespace-only text is rejected with "Text is empty" before the handler runs, so
            // "spoken" never appears.
            npc.DeliverManualSpeech(new ClaraManualSpeechRequest { Text = " ", OnError = errors.Add });
            // A null request adds nothing: there is no OnError to report to and the handler is not
            // called.
            npc.DeliverManualSpeech(null);

            Assert.Equal(new[] { "No manual speech handler wired", "Text is empty" }, errors);
        }

        [Fact]
        public void SettersTruncateAndCheckLanguageCodes()
        {
            var npc = Spawn<SpacesNPC>("Guide_Object");

            // A 120-character name is cut to 100.
            npc.SetNpcName(new string('n', 120));
            Assert.Equal(100, npc.NpcName.Length);
            // After a null name, SourceId equals the GameObject's name, "Guide_Object".
            npc.SetNpcName(null);
            Assert.Equal("Guide_Object", npc.SourceId);
            npc.SetPersonaDescription(new string('p', 300));
            // A 300-character persona is summarised as its first 240 characters plus an ellipsis.
            Assert.Equal(new string('p', 240) + "…", npc.PersonaSummary);

            npc.SetVoiceLanguageCode("en");
            // The language check is case-sensitive: "EN" is refused with a warning and the earlier
            // "en" stays. At this point the warning shows the NPC's name as ''.
            npc.SetVoiceLanguageCode("EN");
            Assert.Equal("en", npc.VoiceLanguageCode);
            Assert.Contains("[SpacesNPC] '': Unsupported voice language 'EN'. Use 'de' or 'en'.", Warnings);
        }

        [Fact]
        public void TalkingEventsFireOnlyOnAChange()
        {
            var talk = new List<string>();
            var npc = Spawn<SpacesNPC>("Guide");
            npc.OnTalkingStarted.AddListener(() => talk.Add("started"));
            npc.OnTalkingStopped.AddListener(() => talk.Add("stopped"));

            // Setting IsSpeaking to the value it already has raises nothing, so four assignments
            // give one start and one stop.
            npc.IsSpeaking = true;
            npc.IsSpeaking = true;
            npc.IsSpeaking = false;
            npc.IsSpeaking = false;

            Assert.Equal(new[] { "started", "stopped" }, talk);
        }

        [Fact]
        public void RestartConversationRunsTheHandlerThenTheEvent()
        {
            var calls = new List<string>();
            var npc = Spawn<SpacesNPC>("Guide");
            npc.OnConversationRestarted.AddListener(() => calls.Add("restarted"));

            // With no restart handler, RestartConversation does nothing and the event is not
            // raised.
            npc.RestartConversation();
            Assert.Empty(calls);

            npc.RestartConversationHandler = () => calls.Add("cleared");
            npc.RestartConversation();
            // The handler runs before OnConversationRestarted fires.
            Assert.Equal(new[] { "cleared", "restarted" }, calls);
        }
    }
}
