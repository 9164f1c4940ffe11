/*
 * Checks the chat's slash commands for debugging. /debuglog toggles a per-turn log under the
 * ClaraDebug folder of the persistent data path, and /dumpchat writes the history to a file whose
 * path the reply bubble shows. Commands are answered without opening a turn and are not shown as
 * user bubbles.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Melritec.Spaces.Clara;
using UnityEngine;
using Xunit;

namespace Spaces.Tests.Clara
{
    public class DebugLogTests : ClaraScene
    {
        private string DebugFolder => Path.Combine(DataFolder, "ClaraDebug");

        /// <summary>
        /// Empty when the folder was never created, as happens while logging stays off.
        /// </summary>
        private string[] TurnFiles => Directory.Exists(DebugFolder)
            ? Directory.GetFiles(DebugFolder, "*_turn.txt").OrderBy(f => f, System.StringComparer.Ordinal).ToArray()
            : new string[0];

        [Fact]
        public void TheDebugLogCommandRecordsEachTurnUntilTheSceneChanges()
        {
            StartGateway();
            BuildClara();
            Frames(2); // the string table arrives; a welcome swap would also clear the command's bubble

            Type("/debuglog");
            Frames(3);
            Assert.False(Manager.IsConversationActive);
            // Welcome plus the confirmation; the command itself gets no user bubble.
            Assert.Equal(2, Shown.Count);
            Assert.StartsWith("Clara: Debug-Log aktiviert.", Shown[1]);
            Assert.Contains(DebugFolder, Shown[1]);

            Type("Hello Clara");
            FinishTurn();
            Type("And again");
            FinishTurn();

            Assert.Equal(2, TurnFiles.Length);
            var turn = File.ReadAllText(TurnFiles[1]).Replace("\r\n", "\n");
            Assert.Contains("----- NACHRICHT DES NUTZERS -----\nAnd again\n", turn);
            // The second turn's file lists the two earlier messages that were sent with the
            // request.
            Assert.Contains("----- VERLAUF (2 Nachrichten, mitgesendet) -----\n--- user ---\nHello Clara\n--- assistant ---\nI have 0 earlier messages. You said: Hello Clara\n", turn);
            Assert.Contains("ANTWORT 1", turn);
            Assert.Contains("I have 2 earlier messages. You said: And again", turn);
            // Turning logging on opens a URL exactly once.
            Assert.Single(Logs, l => l.Text.StartsWith("[Application] OpenURL"));

            // Resetting the engine counts as a scene change and ends logging.
            EngineHost.Reset();
            Assert.False(ClaraDebugLog.Active);
        }

        [Fact]
        public void TheCommandAgainInAnyCaseTurnsItOffAndTurnsWriteNothing()
        {
            StartGateway();
            BuildClara();
            Frames(2);
            Type("/debuglog");

            // Surrounding spaces and letter case are ignored, so this second command turns logging
            // off.
            Type("  /DebugLog ");
            Type("Hello Clara");
            FinishTurn();

            Assert.Equal("Clara: Debug-Log deaktiviert.", Shown[2]);
            Assert.Equal("User: Hello Clara", Shown[3]);
            Assert.False(ClaraDebugLog.Active);
            // Nothing is written, because logging was off before the turn began.
            Assert.Empty(TurnFiles);
        }

        [Fact]
        public void DumpChatWritesTheHistoryToTheFileTheBubbleNames()
        {
            StartGateway();
            BuildClara();
            Type("Hello Clara");
            FinishTurn();

            Type("/dumpchat");
            Frames(3);

            Assert.False(Manager.IsConversationActive);
            Assert.Equal(4, Shown.Count);
            Assert.StartsWith("Clara: Chat-Verlauf gespeichert:\n", Shown[3]);
            // The path is the rest of the bubble text after the fixed prefix and its newline.
            var path = Shown[3].Substring("Clara: Chat-Verlauf gespeichert:\n".Length);
            Assert.StartsWith(DebugFolder, path);
            var dump = File.ReadAllText(path).Replace("\r\n", "\n");
            Assert.Matches(@"CLARA — [0-9:]+ =+\n" + Regex.Escape(Welcome) + "\n", dump);
            Assert.Matches(@"NUTZER — [0-9:]+ =+\nHello Clara\n", dump);
            Assert.Matches(@"CLARA — [0-9:]+ =+\nI have 0 earlier messages\. You said: Hello Clara\n", dump);
            // The command line itself is not part of the dumped history.
            Assert.DoesNotContain("/dumpchat", dump);
            Assert.False(ClaraDebugLog.Active);
        }
    }
}
