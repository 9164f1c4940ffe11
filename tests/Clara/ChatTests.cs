/*
 * Drives the Clara chat through its UI against a gateway started in-process. Each test types a
 * line, steps frames until the turn ends, and then reads the bubbles the window shows and the AI
 * service's history. The cases cover streamed replies, a reply split into two bubbles when runtime
 * context exists, usage-limit and connection errors, and a UTF-8 character split across HTTP
 * chunks. They also cover errors raised by a speech source or reported for an NPC.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Melritec.Spaces.Clara;
using Melritec.Spaces.ClaraContext;
using UnityEngine;
using Xunit;

namespace Spaces.Tests.Clara
{
    public class ChatTests : ClaraScene
    {
        /// <summary>Runtime context from the scene, so the gateway answers with a second message.</summary>
        private class WorldContext : MonoBehaviour, IClaraContextAggregator
        {
            public void RegisterContextProvider(ClaraContextProvider provider) { }
            public void UnregisterContextProvider(ClaraContextProvider provider) { }
            public string BuildRuntimeContext() => "the lab";
            public RuntimeContextParts BuildRuntimeContextParts() => new RuntimeContextParts { World = "the lab" };
            public ContextSlices GetContextSlices() => null;
        }

        [Fact]
        public void ATypedLineGetsAStreamedReplyWithTheKeptHistory()
        {
            StartGateway();
            BuildClara();
            var seen = new List<string>();

            Type("Hello Clara");
            // Both controls lock while the turn is open and unlock when it ends.
            Assert.False(Send.interactable);
            Assert.False(Input.interactable);
            // The last bubble is sampled every frame, so partial streamed text is captured before
            // the final text.
            RunUntil(() =>
            {
                seen.Add(Shown.Last());
                return !Manager.IsConversationActive;
            });

            Assert.Equal(new[] { $"Clara: {Welcome}", "User: Hello Clara", "Clara: I have 0 earlier messages. You said: Hello Clara" }, Shown);
            Assert.Contains(seen, s => s.StartsWith("Clara: I have") && s.Length < Shown.Last().Length);
            Assert.True(Send.interactable);
            Assert.Equal("", Input.text);

            Type("And again");
            FinishTurn();
            // After the first turn the history holds the user line and the reply, so the gateway
            // counts 2 earlier messages. After this turn the count is 4.
            Assert.Equal("Clara: I have 2 earlier messages. You said: And again", Shown.Last());
            Assert.Equal(4, Ai.MessageCount);
        }

        [Fact]
        public void AMessageEndOpensAContinuationBubbleAndTheHistoryKeepsBothParts()
        {
            StartGateway();
            new GameObject("Context").AddComponent<WorldContext>();
            BuildClara();

            Type("Where am I?");
            FinishTurn();

            // "the lab" has seven characters, which is the count the gateway reports in its second
            // message.
            Assert.Equal(new[] { "Clara: I have 0 earlier messages. You said: Where am I?", "Clara: Context received: world (7 chars)." }, Shown.Skip(2));
            Assert.Equal(new[] { "I have 0 earlier messages. You said: Where am I?", "Context received: world (7 chars)." },
                Manager.GetConversationHistory().Skip(2).Select(m => m.Content));
            // For the API, the two parts are joined with no separator into a single assistant
            // message.
            Assert.Equal("I have 0 earlier messages. You said: Where am I?Context received: world (7 chars).", Ai.GetMessagesForAPI().Last().Content);
        }

        [Fact]
        public void AUsageLimitReplacesThePartialReplyWithItsRetryTime()
        {
            // With a limit of 1, the first request passes and the second is refused, with a retry
            // time shown as 1 hour.
            StartGateway(usageLimit: 1);
            BuildClara();
            Type("One");
            FinishTurn();

            Type("Two");
            FinishTurn();

            // Skip(3) passes over the welcome, "One" and its reply. The partial reply to "Two"
            // gives way to the limit text, and only the first exchange stays in history (2
            // messages).
            Assert.Equal(new[] { "User: Two", "Clara: You have reached your usage limit. Please try again in 1 hour." }, Shown.Skip(3));
            Assert.True(Send.interactable);
            Assert.Equal(2, Ai.MessageCount);
        }

        [Fact]
        public void AWrongKeyOrAnUnreachableGatewayShowsTheError()
        {
            StartGateway();
            BuildClara(apiKey: "wrong");
            Type("Hello");
            FinishTurn();
            Assert.Equal("Clara: Sorry, I encountered an error: Invalid API key", Shown.Last());

            var url = Gateway.Url;
            Gateway.Stop();
            // Reset clears the scene so a new chat can be built against the address that no longer
            // answers.
            EngineHost.Reset();
            BuildClara(url);
            Type("Hello");
            FinishTurn();
            Assert.StartsWith("Clara: Sorry, I encountered an error: ", Shown.Last());
            // Welcome, user line and error make 3 bubbles, so the error takes the reply's place
            // instead of adding one.
            Assert.Equal(3, Shown.Count);
        }

        [Fact]
        public void ACharacterCutBetweenTwoNetworkChunksArrivesWhole()
        {
            // Port 0 lets the OS pick a free port. The listener is stopped at once so HttpListener
            // can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            using var server = new HttpListener();
            server.Prefixes.Add(url);
            server.Start();
            _ = Task.Run(async () =>
            {
                var context = await server.GetContextAsync();
                var body = Encoding.UTF8.GetBytes("event: chunk\ndata: {\"content\":\"Grüße\"}\n\n");
                // The cut falls just after 0xC3, the lead byte of the two-byte UTF-8 "ü", so the
                // first chunk ends mid-character.
                var cut = Array.IndexOf(body, (byte)0xC3) + 1;
                context.Response.SendChunked = true;
                await context.Response.OutputStream.WriteAsync(body, 0, cut);
                await context.Response.OutputStream.FlushAsync();
                // The pause makes the two halves arrive as separate reads.
                await Task.Delay(200);
                await context.Response.OutputStream.WriteAsync(body, cut, body.Length - cut);
                context.Response.Close();
            });
            BuildClara(url);

            Type("Hello");
            FinishTurn();

            // Holds only if the incomplete byte is held back until the rest arrives, rather than
            // each chunk being decoded alone.
            Assert.Equal("Clara: Grüße", Shown.Last());
        }

        private class Microphone : MonoBehaviour, IClaraSTTEventSource
        {
            public event System.Action<string> OnError;
            public event System.Action<ClaraGatewayClient.GatewayLimitError> OnLimitReached;
            public void Fail(string error) => OnError?.Invoke(error);
            public void Limit(ClaraGatewayClient.GatewayLimitError limit) => OnLimitReached?.Invoke(limit);
        }

        [Fact]
        public void SpeechInputAndNpcFailuresArePostedInTheChat()
        {
            StartGateway();
            var microphone = new GameObject("Microphone").AddComponent<Microphone>();
            BuildClara();
            // 90 seconds is later shown as "2 minutes".
            var orgLimit = new ClaraGatewayClient.GatewayLimitError { type = "client_limit", retry_after_seconds = 90 };

            microphone.Fail("no input");
            microphone.Limit(new ClaraGatewayClient.GatewayLimitError { type = "user_limit", retry_after_seconds = 1 });
            // Reported after a limit, this error adds no bubble; neither does the empty NPC error
            // below.
            microphone.Fail("swallowed after the limit");
            Manager.ShowNpcLimitMessage("Guide", orgLimit);
            Manager.ShowNpcErrorMessage("Guide", "TTS failed");
            Manager.ShowNpcErrorMessage("Guide", "");

            Assert.Equal(new[]
            {
                "Clara: Voice input failed: no input",
                "Clara: You have reached your usage limit. Please try again in 1 second.",
                "Clara: [Guide] The organization's usage limit has been reached. Please try again in 2 minutes.",
                "Clara: [Guide] TTS failed",
            }, Shown.Skip(1));
        }
    }
}
