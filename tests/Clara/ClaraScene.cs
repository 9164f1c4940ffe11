using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Melritec.Spaces.Clara;
using Melritec.Spaces.Gateway;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;
using Xunit;

namespace Spaces.Tests.Clara
{
    /// <summary>
    /// The Clara scene as the example builds it, talking to the stand-in gateway started in-process
    /// on a free loopback port, with persistent data in a temporary folder.
    /// </summary>
    public abstract class ClaraScene : SceneTest
    {
        protected const string ApiKey = "test-key";
        protected const string Welcome = "Hello! I'm Clara, your AI assistant. How can I help you today?";

        private readonly string dataFolder = Path.Combine(Path.GetTempPath(), "spaces-tests-" + Guid.NewGuid().ToString("N"));
        protected GatewayServer Gateway;
        protected ClaraChatManager Manager;
        protected ClaraAIService Ai;
        protected ClaraChatUI ChatUI;
        protected TMP_InputField Input;
        protected Button Send;
        protected Transform Messages;

        protected ClaraScene()
        {
            Environment.SetEnvironmentVariable("SPACES_PERSISTENT_DATA_PATH", dataFolder);
            ClaraGatewayClient.ClearCachedAggregator();
            ClaraGuestGate.IsLocalUserGuest = null;
            ClaraGuestGate.IsLocalUserInStationaryZone = null;
        }

        public override void Dispose()
        {
            base.Dispose();
            Gateway?.Dispose();
            LocalizationSettings.SelectedLocale = Locale.CreateLocale("en");
            Frames(2);
            if (Directory.Exists(dataFolder)) Directory.Delete(dataFolder, true);
        }

        protected string DataFolder => dataFolder;

        protected void StartGateway(int usageLimit = 100)
        {
            Gateway = new GatewayServer(0, ApiKey, usageLimit, 3600);
            Gateway.Start();
        }

        /// <summary>Builds the chat: fields set before Awake, as a loaded scene does; Start runs on the first frame.</summary>
        protected GameObject BuildClara(string url = null, string apiKey = ApiKey, params (string Field, object Value)[] chatUIFields)
        {
            var clara = new GameObject("Clara");
            clara.SetActive(false);
            var window = new GameObject("Chat Window");
            window.transform.SetParent(clara.transform);
            Input = new GameObject("Input").AddComponent<TMP_InputField>();
            Send = new GameObject("Send").AddComponent<Button>();
            Messages = new GameObject("Messages").transform;
            Messages.SetParent(window.transform);

            With(clara.AddComponent<ClaraGatewayConfig>(), ("claraGatewayUrl", url ?? Gateway.Url), ("claraGatewayApiKey", apiKey));
            Ai = clara.AddComponent<ClaraAIService>();
            ChatUI = With(clara.AddComponent<ClaraChatUI>(), chatUIFields.Concat(new (string, object)[]
            {
                ("chatWindow", window), ("inputField", Input), ("sendButton", Send), ("messageContainer", Messages),
            }).ToArray());
            Manager = With(clara.AddComponent<ClaraChatManager>(), ("chatUI", ChatUI), ("aiService", Ai));
            clara.SetActive(true);
            EngineHost.Step(0.02f);
            return clara;
        }

        /// <summary>Types the line into the field and presses send, as a user does.</summary>
        protected void Type(string line)
        {
            Input.text = line;
            Send.onClick.Invoke();
        }

        /// <summary>Steps frames in real time until the condition holds.</summary>
        protected static void RunUntil(Func<bool> condition, double timeoutSeconds = 10)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(clock.Elapsed.TotalSeconds < timeoutSeconds, "timed out waiting for the scene");
                EngineHost.Step(0.02f);
                Thread.Sleep(2);
            }
        }

        /// <summary>Runs frames until the open turn has ended.</summary>
        protected void FinishTurn() => RunUntil(() => !Manager.IsConversationActive);

        /// <summary>What the chat window shows: each bubble's kind and text.</summary>
        protected List<string> Shown => Messages.Cast<Transform>()
            .Where(t => t.gameObject)
            .Select(t => $"{t.name.Replace(" Message", "")}: {t.GetComponentInChildren<TMP_Text>(true).text}")
            .ToList();
    }
}
