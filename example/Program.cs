// The engine's part for the program: builds the Clara scene in code, steps frames in real time,
// types each line of standard input into the chat field and presses send as a user would, and
// prints what the chat window shows as it changes and each sentence Clara starts to speak.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Melritec.Spaces.Clara;
using Melritec.Spaces.Clara.TTS;
using Melritec.Spaces.ClaraContext;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Melritec.Spaces.Example
{
    public static class Program
    {
        /// <summary>
        /// Each loop step advances the engine by this many seconds and then sleeps for the same
        /// time. The loop therefore runs at about 50 frames per wall-clock second, a bit slower by
        /// whatever time each frame's own work takes.
        /// </summary>
        private const float FrameSeconds = 0.02f;

        /// <summary>
        /// Holds the text last printed for each bubble, so PrintChanges can tell new bubbles from
        /// changed ones. Entries are never removed.
        /// </summary>
        private static readonly Dictionary<ClaraChatMessageUI, string> shown = new();
        /// <summary>
        /// The bubble whose text ends the current console line, so its later growth can be appended
        /// in place. It is null after any other line is printed.
        /// </summary>
        private static ClaraChatMessageUI openLine;
        /// <summary>
        /// True while the console cursor sits mid-line, so the next PrintLine, and the final exit,
        /// must write a newline first.
        /// </summary>
        private static bool lineOpen;

        public static int Main()
        {
            // Both settings fall back to a local gateway address and a development key when the
            // environment variables are unset.
            string gatewayUrl = Environment.GetEnvironmentVariable("CLARA_GATEWAY_URL") ?? "http://127.0.0.1:8765";
            string apiKey = Environment.GetEnvironmentVariable("CLARA_GATEWAY_API_KEY") ?? "dev-key";

            // Clara stays inactive until every field is set. Components added to an inactive
            // object only run Awake when it is activated, so ClaraChatUI sees its send button and
            // input field and hooks their listeners. Activating earlier would leave the send
            // button unwired.
            var clara = new GameObject("Clara");
            clara.SetActive(false);
            var window = new GameObject("Chat Window");
            window.transform.SetParent(clara.transform);
            var input = new GameObject("Input").AddComponent<TMP_InputField>();
            input.transform.SetParent(window.transform);
            var send = new GameObject("Send").AddComponent<Button>();
            send.transform.SetParent(window.transform);
            var messages = new GameObject("Messages").transform;
            messages.SetParent(window.transform);

            var config = clara.AddComponent<ClaraGatewayConfig>();
            EngineHost.SetField(config, "claraGatewayUrl", gatewayUrl);
            EngineHost.SetField(config, "claraGatewayApiKey", apiKey);
            var ai = clara.AddComponent<ClaraAIService>();
            var voice = clara.AddComponent<ClaraTTSService>();
            // Sentences go through PrintLine, so a reply still growing in its bubble is broken off
            // and resumes on a fresh line.
            voice.OnSentencePlaybackStarted += sentence => PrintLine($"(Clara speaks) {sentence}");
            var chatUI = clara.AddComponent<ClaraChatUI>();
            EngineHost.SetField(chatUI, "chatWindow", window);
            EngineHost.SetField(chatUI, "inputField", input);
            EngineHost.SetField(chatUI, "sendButton", send);
            EngineHost.SetField(chatUI, "messageContainer", messages);
            var manager = clara.AddComponent<ClaraChatManager>();
            EngineHost.SetField(manager, "chatUI", chatUI);
            EngineHost.SetField(manager, "aiService", ai);
            clara.AddComponent<ClaraFunctionExecutor>();
            clara.AddComponent<ClaraContextAggregator>();
            clara.AddComponent<ClaraStepTracker>();
            clara.SetActive(true);

            // The lab is built inactive for the same reason, so its components wake with their
            // fields already set.
            var lab = new GameObject("Lab");
            lab.SetActive(false);
            var lecture = new ClaraLectureContext();
            EngineHost.SetField(lecture, "title", "Titration");
            EngineHost.SetField(lecture, "description", "Measure an acid's concentration drop by drop.");
            var workspace = ScriptableObject.CreateInstance<ClaraWorkspaceContext>();
            EngineHost.SetField(workspace, "workspaceName", "Chemistry Lab");
            EngineHost.SetField(workspace, "workspaceDescription", "A lab with one bench and a light switch.");
            EngineHost.SetField(workspace, "lectures", new List<ClaraLectureContext> { lecture });
            var holder = lab.AddComponent<ClaraWorkspaceContextHolder>();
            EngineHost.SetField(holder, "workspaceContext", workspace);
            var bench = lab.AddComponent<ClaraContextProvider>();
            EngineHost.SetField(bench, "displayName", "Lab Bench");
            EngineHost.SetField(bench, "description", "A bench with a burette and a beaker.");
            var lightSwitch = lab.AddComponent<ClaraEventTrigger>();
            EngineHost.SetField(lightSwitch, "eventName", "Light Switch");
            EngineHost.SetField(lightSwitch, "description", "Turns the lab light on.");
            EngineHost.SetField(lightSwitch, "activeInContext", true);
            // The event is static, so this prints for any trigger in the scene, not only the light
            // switch.
            ClaraEventTrigger.OnEventTriggered += id => PrintLine($"(event fired) {id}");
            lab.SetActive(true);
            holder.Activate();

            // Console.ReadLine blocks, so input is read on its own thread and handed over through
            // this collection.
            var lines = new BlockingCollection<string>();
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null) lines.Add(line);
                // End of input marks the collection complete, so IsCompleted turns true once the
                // remaining lines are taken.
                lines.CompleteAdding();
            }) { IsBackground = true }.Start();

            Step();
            manager.OpenChat();
            while (true)
            {
                Step();
                PrintChanges(messages);
                // A new line is typed only when the send button is enabled and no conversation
                // turn is active, that is, after the previous reply has finished. Until then the
                // loop keeps stepping and printing.
                if (!send.interactable || manager.IsConversationActive) continue;
                // TryTake does not block. With no line ready and input not yet ended, the loop
                // simply steps another frame.
                if (lines.TryTake(out string next))
                {
                    input.text = next;
                    // Going through the button's click runs ClaraChatUI's submit path as a user
                    // would: the field is cleared and blank lines are dropped there.
                    send.onClick.Invoke();
                }
                else if (lines.IsCompleted)
                {
                    break;
                }
            }
            // Ends a partly written last line before exiting.
            if (lineOpen) Console.WriteLine();
            return 0;
        }

        /// <summary>
        /// One frame, then the rest of its time in real time.
        /// </summary>
        private static void Step()
        {
            EngineHost.Step(FrameSeconds);
            Thread.Sleep(TimeSpan.FromSeconds(FrameSeconds));
        }

        /// <summary>
        /// Starts a new line; a bubble still growing continues on it.
        /// </summary>
        private static void PrintLine(string text)
        {
            // Finishing the open line first keeps each new item on a line of its own.
            if (lineOpen) Console.WriteLine();
            Console.Write(text);
            lineOpen = true;
            // Clearing openLine makes the growing bubble's next change print as a full new line
            // instead of a bare fragment after this one.
            openLine = null;
        }

        /// <summary>
        /// Prints each new bubble on its own line and a growing bubble's new text as it arrives.
        /// </summary>
        private static void PrintChanges(Transform messages)
        {
            foreach (Transform child in messages)
            {
                var bubble = child.GetComponent<ClaraChatMessageUI>();
                // The bubble's text element is the one ClaraChatMessageUI.Setup creates as its
                // child.
                string text = bubble.GetComponentInChildren<TMP_Text>().text;
                bool known = shown.TryGetValue(bubble, out string before);
                if (known && text == before) continue;
                // Only the bubble ending the current line, and only when its text extends what was
                // printed, is continued. For example, with "Hel" printed and "Hello" now shown,
                // just "lo" is written. A rewrite such as trimming "Hello " to "Hello" fails
                // StartsWith and is reprinted whole.
                if (known && bubble == openLine && text.StartsWith(before))
                {
                    Console.Write(text.Substring(before.Length));
                }
                else
                {
                    // The label comes from the object name ClaraChatUI.AddMessage gives the
                    // bubble. Only "User Message" reads as You, so speech-clip bubbles are
                    // labelled Clara too.
                    PrintLine($"{(bubble.name == "User Message" ? "You" : "Clara")}: {text}");
                    openLine = bubble;
                }
                shown[bubble] = text;
            }
        }
    }
}
