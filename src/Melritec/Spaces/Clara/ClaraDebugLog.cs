/*
 * Records opt-in debug transcripts of the Clara chat as text files in a subfolder of the app's
 * persistent data path. While Active, a turn is opened by BeginTurn or implicitly by
 * RecordRequest. Requests and answers accumulate in a StringBuilder, and each record rewrites the
 * whole turn file, prunes old files and, once per switch of Active, opens the folder. Any change
 * of Active, including the one forced by a scene change, drops the open turn. DumpChat ignores
 * Active and writes a one-off file of the complete message list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Melritec.Spaces.Clara
{
    /// <summary>
    /// Debug-Protokoll des Clara-Chats (Standard: aus). Vom Chat aufgerufen:
    ///  - <see cref="BeginTurn"/> pro Nutzer-Sendung,
    ///  - <see cref="RecordRequest"/> direkt vor dem Abschicken der Anfrage,
    ///  - <see cref="RecordAnswer"/> für die erhaltene Antwort.
    /// Der gesamte Chat-Verlauf lässt sich zusätzlich mit <see cref="DumpChat"/> speichern.
    /// </summary>
    public static class ClaraDebugLog
    {
        public const string ChatCommand = "/debuglog";
        public const string DumpChatCommand = "/dumpchat";

        private const string Subfolder = "ClaraDebug";
        /// <summary>
        /// Upper bound on files kept in the folder. Prune counts every file there, so turn logs and
        /// chat dumps share this limit.
        /// </summary>
        private const int MaxFiles = 200;

        /// <summary>
        /// Keeps the scene-change handler from being subscribed more than once, however often
        /// recording is switched on.
        /// </summary>
        private static bool sceneHookInstalled;
        private static bool folderRevealed;

        // ---------------------------------------------------------------- State

        private static int turnCounter;                    // laufende Dateinummer
        private static StringBuilder turnLog;              // null = aktuell kein Dump-Lauf
        private static string turnFile;
        private static bool turnExplicit;                  // true = mit BeginTurn geöffnet (explizit)
        /// <summary>
        /// Numbers the ANFRAGE and ANTWORT sections within one turn file. StartTurn resets both to
        /// zero.
        /// </summary>
        private static int requestCount;
        private static int answerCount;

        public static bool Active { get; private set; }

        public static string OutputFolder =>
            Path.Combine(Application.persistentDataPath, Subfolder);

        /// <summary>Erkennt den Chat-Befehl — Groß-/Kleinschreibung egal, umgebender Leerraum wird ignoriert.</summary>
        public static bool IsCommand(string message) => Matches(message, ChatCommand);
        public static bool IsDumpChatCommand(string message) => Matches(message, DumpChatCommand);

        static bool Matches(string message, string command)
        {
            // A null or empty message never matches. " /DebugLog " matches after trimming and
            // case-insensitive comparison.
            return !string.IsNullOrEmpty(message)
                && string.Equals(message.Trim(), command, StringComparison.OrdinalIgnoreCase);
        }

        // ------------------------------------------------------------- Schalten

        /// <summary>Schaltet die Aufzeichnung um. Gibt den neuen Zustand zurück.</summary>
        public static bool Toggle()
        {
            SetActive(!Active);
            return Active;
        }

        /// <summary>
        /// Schaltet die Aufzeichnung ein oder aus. Jeder Wechsel beendet den
        /// laufenden Dump-Lauf.
        /// </summary>
        public static void SetActive(bool value)
        {
            // Setting the current value again changes nothing, so an open turn stays open and
            // folderRevealed is not reset.
            if (Active == value) return;
            Active = value;
            folderRevealed = false;           // beim nächsten Dump neu zeigen

            // The buffer is discarded without writing. This loses nothing, because every record
            // has already been flushed to disk.
            CloseTurn();

            if (Active && !sceneHookInstalled)
            {
                sceneHookInstalled = true;
                SceneManager.activeSceneChanged += HandleSceneChanged;
            }

            Debug.Log("[ClaraDebugLog] " + (Active ? "aktiviert" : "deaktiviert") + " — Ordner: " + OutputFolder);
        }

        /// <summary>Beim Wechsel in eine andere Szene schaltet die Aufzeichnung ab.</summary>
        static void HandleSceneChanged(Scene from, Scene to)
        {
            // The handler stays subscribed after recording is switched off, so the check keeps a
            // scene change while inactive from doing anything.
            if (Active) SetActive(false);
        }

        // ---------------------------------------------------------- Aufzeichnen

        /// <summary>Wird aufgerufen, wenn der Nutzer Clara eine Nachricht schickt.</summary>
        public static void BeginTurn()
        {
            if (!Active) return;
            StartTurn(explicitTurn: true);
        }

        /// <summary>
        /// Wird direkt vor dem Abschicken einer Anfrage an Clara aufgerufen, mit genau
        /// dem, was an sie geht: die Nutzer-Nachricht, "world", "situation" und der Verlauf.
        /// </summary>
        public static void RecordRequest(string userMessage, IList<KeyValuePair<string, string>> history,
                                          string world, string situation)
        {
            if (!Active) return;
            // An explicit turn collects every request until the next BeginTurn or close. An
            // implicit turn is replaced on each request. Example: BeginTurn, request, request
            // gives one file with ANFRAGE 1 and 2. Two requests without BeginTurn give two files,
            // each with ANFRAGE 1.
            if (turnLog == null || !turnExplicit) StartTurn(explicitTurn: false);
            // StartTurn leaves turnLog null if the folder cannot be created, and the request is
            // then silently skipped.
            if (turnLog == null) return;

            requestCount++;
            turnLog.AppendLine();
            turnLog.AppendLine(Section($"ANFRAGE {requestCount} — {DateTime.Now:HH:mm:ss}"));
            turnLog.AppendLine();

            turnLog.AppendLine(Sub("NACHRICHT DES NUTZERS"));
            // A null user message is written as an empty line, so the heading still appears.
            turnLog.AppendLine(userMessage ?? string.Empty);

            AppendBlock(turnLog, "WELT (world)", world);
            AppendBlock(turnLog, "SITUATION (situation)", situation);

            if (history != null && history.Count > 0)
            {
                turnLog.AppendLine();
                turnLog.AppendLine(Sub($"VERLAUF ({history.Count} Nachrichten, mitgesendet)"));
                foreach (KeyValuePair<string, string> msg in history)
                {
                    turnLog.AppendLine($"--- {msg.Key} ---");
                    turnLog.AppendLine(msg.Value);
                }
            }

            Flush();
        }

        /// <summary>Hält die Rohantwort von Clara mit ihrem Empfangszeitpunkt fest.</summary>
        public static void RecordAnswer(string rawAnswer, DateTime receivedAt)
        {
            // Answers never open a turn. An answer that is null or empty, or that arrives with no
            // open turn, is dropped. Otherwise it joins whichever turn is currently open.
            if (!Active || turnLog == null || string.IsNullOrEmpty(rawAnswer)) return;

            answerCount++;
            turnLog.AppendLine();
            turnLog.AppendLine(Section($"ANTWORT {answerCount} — {receivedAt:HH:mm:ss}"));
            turnLog.AppendLine(rawAnswer);

            Flush();
        }

        // ------------------------------------------------------------ Chat-Dump

        /// <summary>
        /// Schreibt den gesamten Chat-Verlauf in eine eigene Datei, je Eintrag den
        /// Rohtext (RawContent, sonst Content). Unabhängig vom Debug-Schalter.
        /// Gibt den Dateipfad zurück oder null bei einem Fehler.
        /// </summary>
        public static string DumpChat(IList<ClaraChatMessage> messages)
        {
            try
            {
                string folder = OutputFolder;
                Directory.CreateDirectory(folder);

                // The name has one-second resolution, so a second dump within the same second
                // overwrites the first.
                string file = Path.Combine(folder, $"{DateTime.Now:yyyyMMdd_HHmmss}_chat.txt");

                StringBuilder sb = new StringBuilder();
                AppendHeader(sb, "Clara Chat-Verlauf");

                if (messages == null || messages.Count == 0)
                {
                    sb.AppendLine();
                    sb.AppendLine("(Der Verlauf ist leer.)");
                }
                else
                {
                    foreach (ClaraChatMessage msg in messages)
                    {
                        sb.AppendLine();
                        sb.AppendLine(Section($"{SenderLabel(msg)} — {msg.Timestamp:HH:mm:ss}"));
                        // Uses the raw text when present and falls back to Content. If both are
                        // null, an empty line is written.
                        sb.AppendLine(msg.RawContent ?? msg.Content ?? string.Empty);
                    }
                }

                File.WriteAllText(file, sb.ToString(), Encoding.UTF8);

                // Errors from pruning or opening the folder also reach the catch, so null can be
                // returned after the file was already written.
                Prune(folder);
                RevealFolderOnce(folder);

                Debug.Log("[ClaraDebugLog] Chat-Verlauf gespeichert → " + file);
                return file;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[ClaraDebugLog] Chat-Dump fehlgeschlagen: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Senders other than User and ClaraSpeechClip are labelled "CLARA". A user with SenderName
        /// "X" becomes "NUTZER (X)".
        /// </summary>
        static string SenderLabel(ClaraChatMessage msg)
        {
            switch (msg.MessageSender)
            {
                case ClaraChatMessage.Sender.User:
                    return string.IsNullOrEmpty(msg.SenderName) ? "NUTZER" : "NUTZER (" + msg.SenderName + ")";
                case ClaraChatMessage.Sender.ClaraSpeechClip:
                    return "CLARA (Speech-Clip)";
                default:
                    return "CLARA";
            }
        }

        // --------------------------------------------------------------- Intern

        static void StartTurn(bool explicitTurn)
        {
            CloseTurn();
            try
            {
                string folder = OutputFolder;
                Directory.CreateDirectory(folder);

                // The counter is never reset, so turn files from the same second still get
                // distinct names. Example: 7 becomes "007", and past 999 the number just grows
                // wider.
                turnCounter++;
                turnFile = Path.Combine(folder,
                    $"{DateTime.Now:yyyyMMdd_HHmmss}_{turnCounter:000}_turn.txt");
                turnExplicit = explicitTurn;
                requestCount = 0;
                answerCount = 0;

                turnLog = new StringBuilder();
                AppendHeader(turnLog, "Clara Debug Log");
                turnLog.AppendLine("(Nur inhaltlicher Kontext — App-interne Funktionsdefinitionen, System-Prompt und Header sind nicht enthalten.)");
            }
            catch (Exception e)
            {
                turnLog = null;
                Debug.LogWarning("[ClaraDebugLog] Dump fehlgeschlagen: " + e.Message);
            }
        }

        /// <summary>Beendet den aktuellen Dump-Lauf.</summary>
        static void CloseTurn()
        {
            turnLog = null;
            turnFile = null;
            turnExplicit = false;
        }

        static void Flush()
        {
            try
            {
                // Rewrites the full buffer on every call, so the file always holds the whole turn
                // so far.
                File.WriteAllText(turnFile, turnLog.ToString(), Encoding.UTF8);
                string folder = OutputFolder;
                Prune(folder);
                RevealFolderOnce(folder);
                Debug.Log("[ClaraDebugLog] Gespeichert → " + turnFile);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[ClaraDebugLog] Dump fehlgeschlagen: " + e.Message);
            }
        }

        static void AppendHeader(StringBuilder sb, string title)
        {
            sb.AppendLine($"{title} — {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            // Records the active scene name, which matters because a scene change ends recording.
            sb.AppendLine("Szene: " + SceneManager.GetActiveScene().name);
        }

        static void AppendBlock(StringBuilder sb, string title, string body)
        {
            // Null or empty bodies are skipped entirely, heading included, so an empty world or
            // situation leaves no trace.
            if (string.IsNullOrEmpty(body)) return;
            sb.AppendLine();
            sb.AppendLine(Sub(title));
            sb.AppendLine(body);
        }

        static string Section(string title) => "==================== " + title + " ====================";
        static string Sub(string title) => "----- " + title + " -----";

        /// <summary>Löscht die ältesten Protokolle, falls mehr als MaxFiles vorhanden sind.</summary>
        static void Prune(string folder)
        {
            string[] files = Directory.GetFiles(folder);
            if (files.Length <= MaxFiles) return;

            Array.Sort(files, StringComparer.Ordinal); // Zeitstempel im Namen → lexikografisch = zeitlich
            // With 203 files, indices 0 to 2 are deleted. The current turn file is skipped even if
            // it is among the oldest, and failed deletions are ignored, so the count can stay
            // above MaxFiles.
            for (int i = 0; i < files.Length - MaxFiles; i++)
            {
                if (files[i] == turnFile) continue;
                try { File.Delete(files[i]); } catch { }
            }
        }

        /// <summary>Beim ersten Dump nach dem Umschalten den Ordner im Dateimanager öffnen.</summary>
        static void RevealFolderOnce(string folder)
        {
            if (folderRevealed) return;
            folderRevealed = true;
            try
            {
                // Turns the absolute folder path into a file URI so OpenURL hands it to the
                // platform's file manager. The flag is set before this attempt, so a failure is
                // not retried until Active changes again.
                Application.OpenURL(new Uri(Path.GetFullPath(folder)).AbsoluteUri);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[ClaraDebugLog] Ordner konnte nicht geöffnet werden: " + e.Message);
            }
        }
    }
}
