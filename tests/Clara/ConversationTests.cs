/*
 * Exercises conversation control in the Clara chat. It covers restarting through the popup or
 * mid-reply, rebuilding bubbles from history, streaming a reply that comes from another
 * participant, suppressing AI processing, and the gate that stops a guest outside a stationary
 * zone from starting a turn. Tests that expect nothing to be sent run frames for half a second
 * rather than waiting for a turn end that may never come.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Melritec.Spaces.Clara;
using Melritec.Spaces.Clara.TTS;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Spaces.Tests.Clara
{
    public class ConversationTests : ClaraScene
    {
        /// <summary>Long enough for the gateway to have answered a request, had one gone out.</summary>
        private static void RunForAReply()
        {
            var clock = Stopwatch.StartNew();
            // RunUntil serves only as a timed frame loop here; it keeps stepping the engine.
            RunUntil(() => clock.Elapsed.TotalSeconds > 0.5);
        }

        [Fact]
        public void RestartThroughThePopupClearsTheChatAndTheHistory()
        {
            StartGateway();
            var confirm = new GameObject("Confirm").AddComponent<Button>();
            var restart = new GameObject("Restart").AddComponent<Button>();
            var popup = Spawn<ClaraRestartPopup>("Popup", null, ("popupPanel", new GameObject("Panel")), ("confirmRestartButton", confirm),
                ("cancelButton", new GameObject("Cancel").AddComponent<Button>()));
            BuildClara(null, ApiKey, ("restartButton", restart), ("restartPopup", popup));
            Type("Hello");
            FinishTurn();

            restart.onClick.Invoke();
            Assert.True(popup.IsVisible);
            // Welcome, user line and reply are still shown while the popup is open.
            Assert.Equal(3, Shown.Count);
            confirm.onClick.Invoke();
            // One frame lets the cleared chat show the welcome again.
            Frames(1);

            Assert.Equal(new[] { $"Clara: {Welcome}" }, Shown);
            Assert.Equal(0, Ai.MessageCount);
            Assert.False(popup.IsVisible);
        }

        [Fact]
        public void ARestartMidReplyDropsTheReplyAndItsSpeechAndFreesTheSendButton()
        {
            StartGateway();
            var spoken = new List<string>();
            Spawn<ClaraTTSService>("Voice").OnSentencePlaybackStarted += spoken.Add;
            BuildClara();
            Type("Tell me about the lab");
            // Waits until the reply bubble has text, so the restart lands mid-stream.
            RunUntil(() => Shown.Last() != "Clara: ");

            Manager.RestartConversation();
            RunForAReply();
            Assert.Equal(new[] { $"Clara: {Welcome}" }, Shown);
            // No sentence of the dropped reply starts playback.
            Assert.Empty(spoken);
            Assert.True(Send.interactable);

            Type("Again");
            FinishTurn();
            // The history is empty again, so the gateway counts 0 earlier messages.
            Assert.Equal("Clara: I have 0 earlier messages. You said: Again", Shown[2]);
        }

        [Fact]
        public void RebuildReplaysTheLoggedHistoryWithCallsStripped()
        {
            StartGateway();
            BuildClara();
            Ai.AddUserMessage("Where is the lamp?");
            Ai.AddAssistantMessage("Over there [[point:target=Lamp]] by the door.");

            Manager.RebuildChatFromHistory();
            Frames(1);

            // The assistant bubble drops the [[...]] call for display, while RawContent keeps the
            // full text.
            Assert.Equal(new[] { $"Clara: {Welcome}", "User: Where is the lamp?", "Clara: Over there by the door." }, Shown);
            Assert.Equal("Over there [[point:target=Lamp]] by the door.", Manager.GetConversationHistory().Last().RawContent);
        }

        [Fact]
        public void RemoteMessagesStreamIntoTheirOwnBubble()
        {
            StartGateway();
            BuildClara();

            // The remote user's name is put before the text in the user bubble.
            Manager.AddRemoteUserMessage("Ana", "Hi Clara");
            Manager.StartRemoteStreamingMessage();
            // A remote stream locks local sending until it is finalized.
            Assert.False(Send.interactable);
            Manager.AppendToRemoteStreamingMessage("Hel");
            Manager.AppendToRemoteStreamingMessage("lo");
            Assert.Equal("Clara: Hello", Shown.Last());
            // The final text replaces the streamed text in the bubble and becomes the history
            // entry.
            Manager.FinalizeRemoteStreamingMessage("Hello Ana!");

            Assert.Equal(new[] { "User: Ana: Hi Clara", "Clara: Hello Ana!" }, Shown.Skip(1));
            Assert.True(Send.interactable);
            Assert.Equal("Hello Ana!", Manager.GetConversationHistory().Last().Content);
        }

        [Fact]
        public void WithAIProcessingSuppressedTheMessageIsKeptAndNothingIsSent()
        {
            // A limit of 0 refuses every request, so any request that did go out would end in a
            // limit message.
            StartGateway(usageLimit: 0);
            BuildClara();
            Manager.SuppressAIProcessing = true;

            Type("Hello");
            RunForAReply();

            Assert.Equal(new[] { $"Clara: {Welcome}", "User: Hello" }, Shown);
            Assert.True(Manager.IsConversationActive);
            // Welcome plus the user line make 2 messages, and the turn stays open.
            Assert.Equal(2, Manager.MessageCount);
        }

        [Fact]
        public void ALimitWhileSuppressedLeavesALaterErrorShown()
        {
            StartGateway(usageLimit: 0);
            BuildClara();
            Type("Hello");
            // Suppression starts after the request has gone out, so the refusal arrives while
            // suppressed; the send button still comes back.
            Manager.SuppressAIProcessing = true;
            RunUntil(() => Send.interactable);

            Manager.SuppressAIProcessing = false;
            // Stopping the gateway makes the next turn fail with a connection error, which must
            // still be shown.
            Gateway.Stop();
            Type("Again");
            FinishTurn();

            Assert.StartsWith("Clara: Sorry, I encountered an error: ", Shown.Last());
            Assert.True(Send.interactable);
        }

        [Fact]
        public void AGuestOutsideAStationaryZoneGetsNoTurn()
        {
            StartGateway();
            BuildClara();
            // Both gate checks are delegates the test replaces; the ClaraScene constructor resets
            // them to null.
            ClaraGuestGate.IsLocalUserGuest = () => true;
            ClaraGuestGate.IsLocalUserInStationaryZone = () => false;

            Type("Hello");
            RunForAReply();
            Assert.Equal(new[] { $"Clara: {Welcome}" }, Shown);
            Assert.False(Manager.IsConversationActive);

            ClaraGuestGate.IsLocalUserInStationaryZone = () => true;
            Type("Hello");
            FinishTurn();
            // Once inside a zone, the guest gets a full turn: welcome, user line and reply.
            Assert.Equal(3, Shown.Count);
        }
    }
}
