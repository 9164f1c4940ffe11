/*
 * A Unity component that connects the chat UI, the AI service and the optional speech and function
 * services, keeps the local list of chat messages and raises events as a conversation moves on.
 * Start finds the optional services, builds the streaming, turn, error and remote helpers,
 * subscribes to every source and posts the welcome message. A local user message is recorded,
 * opens a turn and an empty streamed bubble, and goes to the AI service; tokens, segment ends,
 * completion, errors and speech end then fill that bubble and close the turn. Scripted speeches
 * wait in a queue while a turn is open and start one at a time when a turn ends.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Melritec.Spaces.ClaraContext;

namespace Melritec.Spaces.Clara {
	/// <summary>
	/// Besides its public members, it implements three interfaces; the explicit members at the end
	/// of the class discard the UI bubble that the public versions return.
	/// </summary>
	public class ClaraChatManager : MonoBehaviour, IClaraChatDisplay, IClaraConversationState, IClaraScriptedSpeechService {
		[Header("Welcome Message")]
		[SerializeField] private bool showWelcomeMessage = true;

		[Tooltip("Optional per-scene override for the welcome message. Leave empty to use the localized default.")]
		[SerializeField, TextArea(2, 4)] private string welcomeMessage = "";

		[Header("References")]
		[SerializeField] private ClaraChatUI chatUI;
		[SerializeField] private ClaraAIService aiService;

		[Header("Debug")]
		[SerializeField] private bool debugMode = false;

		/// <summary>
		/// The same list instance is handed to the remote handler in BuildHelpers, so remote
		/// messages and the clearing done here act on one shared history.
		/// </summary>
		private readonly List<ClaraChatMessage> conversationHistory = new List<ClaraChatMessage>();
		/// <summary>
		/// Holds one removal action per Subscribe call; UnsubscribeAll runs them in reverse order
		/// and then empties the list.
		/// </summary>
		private readonly List<Action> unsubscribers = new List<Action>();
		/// <summary>
		/// First in, first out: each turn end takes at most one request through SpeakNextPending.
		/// </summary>
		private readonly Queue<ClaraScriptedSpeechRequest> pendingSpeeches = new Queue<ClaraScriptedSpeechRequest>();
		private IClaraTTSService ttsService;
		private IClaraSTTEventSource sttService;
		private IClaraFunctionExecutor functionExecutor;
		private ClaraStreamingMessageHandler streaming;
		private ClaraConversationTurn turn;
		private ClaraGatewayErrorReporter errorReporter;
		private ClaraRemoteMessageHandler remote;

		public event Action<ClaraChatMessage> OnUserMessageSent;
		public event Action<ClaraChatMessage> OnClaraMessageSent;
		public event Action<ClaraChatMessage> OnRemoteUserMessageReceived;
		public event Action OnConversationRestarted;
		public event Action OnConversationTurnStarted;
		public event Action OnConversationTurnEnded;
		public event Action OnClaraStreamingStarted;
		public event Action<string> OnClaraStreamingToken;
		public event Action OnChatOpened;
		public event Action OnChatClosed;
		public event Action OnClaraStreamingSegmentEnded;

		/// <summary>
		/// When true, a user message is still recorded, shown and announced through
		/// OnUserMessageSent, but it is not sent to the AI service, and the AI handlers only wind
		/// down the stream, input and turn.
		/// </summary>
		public bool SuppressAIProcessing { get; set; } = false;
		public ClaraRequestOrigin RequestOrigin { get; set; }

		public string LocalSenderName { get; set; }

		/// <summary>
		/// Reads false until BuildHelpers has created the helpers in Start.
		/// </summary>
		public bool IsStreaming => streaming != null && streaming.IsStreaming;
		public bool IsConversationActive => turn != null && turn.IsActive;
		public bool IsChatOpen => chatUI != null && chatUI.IsChatOpen;
		public int MessageCount => conversationHistory.Count;

		/// <summary>
		/// References are resolved in Awake so that they exist before Start builds helpers around
		/// them.
		/// </summary>
		private void Awake() {
			ValidateReferences();
		}

		/// <summary>
		/// The order matters: the function executor found first is passed into the streaming
		/// helper, the TTS subscriptions need that helper, and the chat is closed last with the
		/// welcome message already in it.
		/// </summary>
		private void Start() {
			DiscoverServices();
			BuildHelpers();
			SubscribeAll();
			SeedWelcomeMessage();
			CloseChat();
		}

		private void OnDestroy() {
			UnsubscribeAll();
		}

		private void ValidateReferences() {
			chatUI = EnsureReference(chatUI, nameof(ClaraChatUI));
			aiService = EnsureReference(aiService, nameof(ClaraAIService));
		}

		/// <summary>
		/// Returns the assigned reference, otherwise a component of that type on the same
		/// GameObject; if neither exists it logs an error and returns null.
		/// </summary>
		private T EnsureReference<T>(T existing, string typeName) where T : Component {
			if (existing != null) {
				return existing;
			}

			T found = GetComponent<T>();
			if (found == null) {
				Debug.LogError($"[ClaraChatManager] {typeName} reference is not assigned and could not be found on this GameObject!");
			}

			return found;
		}

		/// <summary>
		/// All three services are optional; a missing one is only noted in the debug log, and a
		/// missing STT source is not noted at all.
		/// </summary>
		private void DiscoverServices() {
			ttsService = ClaraServiceLocator.FindByInterface<IClaraTTSService>();
			sttService = ClaraServiceLocator.FindByInterface<IClaraSTTEventSource>();
			functionExecutor = ClaraServiceLocator.FindByInterface<IClaraFunctionExecutor>();

			if (ttsService == null) {
				Log("TTS service not found - functions will not be synchronized with speech");
			}
			if (functionExecutor == null) {
				Log("IClaraFunctionExecutor not found. Function calls will be parsed but not executed.");
			}
		}

		/// <summary>
		/// OnEnded gets two handlers: the relay is added first, so listeners to
		/// OnConversationTurnEnded hear the end before SpeakNextPending may start a queued speech,
		/// since delegates run in the order they were added.
		/// </summary>
		private void BuildHelpers() {
			streaming = new ClaraStreamingMessageHandler(chatUI, functionExecutor, debugMode);

			turn = new ClaraConversationTurn();
			turn.OnStarted += () => OnConversationTurnStarted?.Invoke();
			turn.OnEnded += () => OnConversationTurnEnded?.Invoke();
			turn.OnEnded += SpeakNextPending;

			// The reporter receives a callback that posts its text as a Clara message, so error
			// notices enter the history and the UI and raise OnClaraMessageSent.
			errorReporter = new ClaraGatewayErrorReporter(
				streaming,
				content => AddClaraMessage(content));

			// The callbacks raise this class's own events, so streaming driven by remote input is
			// announced the same way as local streaming.
			remote = new ClaraRemoteMessageHandler(
				chatUI,
				streaming,
				conversationHistory,
				msg => OnRemoteUserMessageReceived?.Invoke(msg),
				enabled => SetInputEnabled(enabled),
				() => OnClaraStreamingStarted?.Invoke(),
				token => OnClaraStreamingToken?.Invoke(token),
				msg => OnClaraMessageSent?.Invoke(msg));
		}

		/// <summary>
		/// Each source is subscribed only if it was found; the static strings-changed event is
		/// always subscribed.
		/// </summary>
		private void SubscribeAll() {
			if (chatUI != null) {
				Subscribe<string>(h => chatUI.OnMessageSubmitted += h, h => chatUI.OnMessageSubmitted -= h, HandleUserMessage);
				Subscribe(h => chatUI.OnRestartRequested += h, h => chatUI.OnRestartRequested -= h, HandleRestartRequest);
				Subscribe(h => chatUI.OnChatOpened += h, h => chatUI.OnChatOpened -= h, HandleChatOpened);
				Subscribe(h => chatUI.OnChatClosed += h, h => chatUI.OnChatClosed -= h, HandleChatClosed);
			}

			if (aiService != null) {
				Subscribe<string>(h => aiService.OnTokenReceived += h, h => aiService.OnTokenReceived -= h, HandleAIToken);
				Subscribe<string>(h => aiService.OnResponseComplete += h, h => aiService.OnResponseComplete -= h, HandleAIResponseComplete);
				Subscribe<string>(h => aiService.OnError += h, h => aiService.OnError -= h, HandleAIError);
				Subscribe<ClaraGatewayClient.GatewayLimitError>(h => aiService.OnLimitReached += h, h => aiService.OnLimitReached -= h, HandleAILimitReached);
				Subscribe(h => aiService.OnMessageEnd += h, h => aiService.OnMessageEnd -= h, HandleAIMessageEnd);
			}

			if (sttService != null) {
				Subscribe<string>(h => sttService.OnError += h, h => sttService.OnError -= h, HandleSTTError);
				Subscribe<ClaraGatewayClient.GatewayLimitError>(h => sttService.OnLimitReached += h, h => sttService.OnLimitReached -= h, HandleSTTLimitReached);
				Log("Subscribed to STT events for chat error display");
			}

			if (ttsService != null) {
				Subscribe(h => ttsService.OnSpeechComplete += h, h => ttsService.OnSpeechComplete -= h, HandleSpeechComplete);
				Subscribe<string>(h => ttsService.OnSpeechSyncedCallScheduled += h, h => ttsService.OnSpeechSyncedCallScheduled -= h, rawCall => streaming?.OnSpeechSyncedCallScheduled(rawCall));
				Subscribe<string>(h => ttsService.OnSpeechSyncedCallReady += h, h => ttsService.OnSpeechSyncedCallReady -= h, rawCall => streaming?.DispatchSpeechSyncedCall(rawCall));
				Log("Subscribed to TTS events for conversation state tracking");
			}

			Subscribe(h => ClaraStrings.OnStringsChanged += h, h => ClaraStrings.OnStringsChanged -= h, HandleStringsChanged);
		}

		private void UnsubscribeAll() {
			for (int i = unsubscribers.Count - 1; i >= 0; i--) {
				unsubscribers[i]();
			}
			unsubscribers.Clear();
		}

		/// <summary>
		/// The removal closure captures the same handler delegate that was added, so the later
		/// removal detaches exactly that handler.
		/// </summary>
		private void Subscribe(Action<Action> add, Action<Action> remove, Action handler) {
			add(handler);
			unsubscribers.Add(() => remove(handler));
		}

		private void Subscribe<T>(Action<Action<T>> add, Action<Action<T>> remove, Action<T> handler) {
			add(handler);
			unsubscribers.Add(() => remove(handler));
		}

		private void SeedWelcomeMessage() {
			TryAddWelcomeMessage();
		}

		private void TryAddWelcomeMessage() {
			if (!showWelcomeMessage) {
				return;
			}

			// A non-empty inspector text wins; otherwise the localized default is used.
			string welcome = string.IsNullOrEmpty(welcomeMessage)
				? ClaraStrings.Get(ClaraStrings.ChatWelcome)
				: welcomeMessage;
			AddClaraMessage(welcome);
		}

		/// <summary>
		/// The welcome text is re-localized only while it is the whole chat: no override, nothing
		/// streaming, and exactly one entry from Sender.Clara. After a user message the history has
		/// at least two entries, so nothing changes.
		/// </summary>
		private void HandleStringsChanged() {
			if (!showWelcomeMessage || !string.IsNullOrEmpty(welcomeMessage)) {
				return;
			}
			if (IsStreaming) {
				return;
			}
			if (conversationHistory.Count != 1) {
				return;
			}
			if (conversationHistory[0].MessageSender != ClaraChatMessage.Sender.Clara) {
				return;
			}

			conversationHistory.Clear();
			chatUI.ClearAllMessages();
			// PostHistoryMessage is used so that OnClaraMessageSent is not raised a second time
			// for the same welcome.
			PostHistoryMessage(new ClaraChatMessage(ClaraChatMessage.Sender.Clara, ClaraStrings.Get(ClaraStrings.ChatWelcome)));
		}

		/// <summary>
		/// RebuildChatFromHistory passes false so that the current turn stays as it is while the
		/// chat is refilled.
		/// </summary>
		private void ClearLocalState(bool endTurn) {
			streaming.Reset();
			if (endTurn) {
				turn.ResetSilently();
			}
			functionExecutor?.StopAll();
			conversationHistory.Clear();
			chatUI.ClearAllMessages();
		}

		/// <summary>
		/// Gates run in this order: blank input, the two debug commands, the guest gate; only after
		/// these does a turn start.
		/// </summary>
		private void HandleUserMessage(string messageContent) {
			if (string.IsNullOrWhiteSpace(messageContent)) {
				return;
			}

			// Local debug-log toggle (not gated by SuppressAIProcessing).
			if (ClaraDebugLog.IsCommand(messageContent)) {
				bool debugLogEnabled = ClaraDebugLog.Toggle();
				// Debug replies go to the UI only: they never enter conversationHistory and raise
				// no event.
				chatUI.AddMessage(new ClaraChatMessage(ClaraChatMessage.Sender.Clara,
					debugLogEnabled
						? "Debug-Log aktiviert. Ab jetzt wird pro Anfrage eine Datei mit Anfrage und allen Antworten gespeichert unter:\n" + ClaraDebugLog.OutputFolder + "\n(Deaktiviert sich bei Raumwechsel und Neustart automatisch; erneut /debuglog senden zum Ausschalten.)"
						: "Debug-Log deaktiviert."));
				return;
			}

			// One-shot dump of the current local conversation (everything Clara currently "knows").
			if (ClaraDebugLog.IsDumpChatCommand(messageContent)) {
				string dumpedPath = ClaraDebugLog.DumpChat(conversationHistory);
				chatUI.AddMessage(new ClaraChatMessage(ClaraChatMessage.Sender.Clara,
					dumpedPath != null
						? "Chat-Verlauf gespeichert:\n" + dumpedPath
						: "Chat-Verlauf konnte nicht gespeichert werden."));
				return;
			}

			if (ClaraGuestGate.IsPersonalClaraBlocked()) {
				Log("User message ignored - guest user without an active stationary Clara");
				return;
			}

			Log($"User message received: {messageContent}");
			// The turn opens before the message is recorded, so OnConversationTurnStarted fires
			// ahead of OnUserMessageSent.
			turn.Start();

			ClaraChatMessage userMsg = new ClaraChatMessage(ClaraChatMessage.Sender.User, messageContent);
			if (!string.IsNullOrEmpty(LocalSenderName)) {
				userMsg.SenderName = LocalSenderName;
			}

			conversationHistory.Add(userMsg);
			chatUI.AddMessage(userMsg);
			OnUserMessageSent?.Invoke(userMsg);

			if (SuppressAIProcessing) {
				Log("AI processing suppressed - network bridge will handle");
				return;
			}

			if (aiService != null) {
				// Input stays off until the completion, error or limit handler turns it back on.
				SetInputEnabled(false);
				StartClaraStreamingMessage();
				aiService.ProcessMessage(messageContent, RequestOrigin);
			} else {
				Debug.LogWarning("[ClaraChatManager] No ClaraAIService assigned; replying with unavailable notice.");
				// With no AI service the notice answers at once and the turn ends, which also lets
				// a queued speech start.
				AddClaraMessage(ClaraStrings.Get(ClaraStrings.ChatNoAiService));
				turn.End();
			}
		}

		/// <summary>
		/// Programmatic entry into the same path that submissions from the UI take.
		/// </summary>
		public void SubmitMessage(string message) {
			if (string.IsNullOrWhiteSpace(message)) {
				return;
			}
			HandleUserMessage(message);
		}

		public ClaraChatMessageUI AddClaraMessage(string content) {
			return PostClaraMessage(new ClaraChatMessage(ClaraChatMessage.Sender.Clara, content), "Clara message sent");
		}

		public ClaraChatMessageUI AddSpeechClipMessage(string content, bool isForStationaryClara = false) {
			ClaraChatMessage message = new ClaraChatMessage(ClaraChatMessage.Sender.ClaraSpeechClip, content) {
				IsForStationaryClara = isForStationaryClara
			};
			return PostClaraMessage(message, $"SpeechClip message sent (stationary={isForStationaryClara})");
		}

		/// <summary>
		/// Order per message: history, UI bubble, OnClaraMessageSent, debug log; the bubble is
		/// returned so callers can attach to it.
		/// </summary>
		private ClaraChatMessageUI PostClaraMessage(ClaraChatMessage message, string logPrefix) {
			conversationHistory.Add(message);
			ClaraChatMessageUI ui = chatUI.AddMessage(message);
			OnClaraMessageSent?.Invoke(message);
			Log($"{logPrefix}: {message.Content}");
			return ui;
		}

		/// <summary>
		/// The empty Clara entry added here is the slot that ReplaceLastClaraInHistory later
		/// overwrites with the streamed text; OnClaraMessageSent therefore fires first with empty
		/// content.
		/// </summary>
		public ClaraChatMessageUI StartClaraStreamingMessage() {
			streaming.BeginStream();
			OnClaraStreamingStarted?.Invoke();

			ClaraChatMessageUI ui = AddClaraMessage(string.Empty);
			streaming.AttachBubble(ui);
			return ui;
		}

		/// <summary>
		/// A scripted speech is a turn of its own: Clara answers the instruction in a streamed
		/// message, as she answers a user message. One that comes while a turn is open waits for
		/// its end; waiting ones run in the order they came.
		/// </summary>
		public void Speak(ClaraScriptedSpeechRequest request) {
			// Without an AI service the request is dropped, not queued.
			if (aiService == null) {
				Debug.LogWarning("[ClaraChatManager] No ClaraAIService assigned; scripted speech dropped.");
				return;
			}
			if (IsConversationActive) {
				pendingSpeeches.Enqueue(request);
				return;
			}

			turn.Start();
			SetInputEnabled(false);
			StartClaraStreamingMessage();
			aiService.ProcessScriptedSpeech(request);
		}

		private void SpeakNextPending() {
			if (pendingSpeeches.Count > 0) {
				Speak(pendingSpeeches.Dequeue());
			}
		}

		public void ShowNpcLimitMessage(string npcName, ClaraGatewayClient.GatewayLimitError limitError) {
			errorReporter.ShowNpcLimit(npcName, limitError);
		}

		public void ShowNpcErrorMessage(string npcName, string error) {
			errorReporter.ShowNpcError(npcName, error);
		}

		/// <summary>
		/// The streaming helper decides what to emit for each token; the event fires only for
		/// non-empty output.
		/// </summary>
		private void HandleAIToken(string token) {
			if (SuppressAIProcessing) {
				return;
			}

			string emitted = streaming.AppendLocalToken(token);
			if (!string.IsNullOrEmpty(emitted)) {
				OnClaraStreamingToken?.Invoke(emitted);
			}
		}

		/// <summary>
		/// Closes the current segment: the latest Clara entry takes the flushed segment, then a
		/// fresh empty bubble receives the next one. A reply with two segments thus leaves two
		/// Clara entries in the history.
		/// </summary>
		private void HandleAIMessageEnd() {
			if (SuppressAIProcessing) {
				return;
			}

			Log("Message end - starting new message bubble for thinking continuation");

			ReplaceLastClaraInHistory(streaming.FlushAndResetForContinuation());

			ClaraChatMessageUI ui = AddClaraMessage(string.Empty);
			streaming.AttachBubble(ui);
			OnClaraStreamingSegmentEnded?.Invoke();
		}

		/// <summary>
		/// In suppressed mode the stream is reset and the turn closed without touching the history.
		/// </summary>
		private void HandleAIResponseComplete(string fullResponse) {
			if (SuppressAIProcessing) {
				streaming.Reset();
				SetInputEnabled(true);
				turn.End();
				return;
			}

			Log($"AI response complete: {fullResponse.Length} chars");

			string finalContent = streaming.FinalizeLocalResponse(fullResponse);

			// The history gets only the current segment, while the event below carries the text
			// returned by FinalizeLocalResponse.
			ReplaceLastClaraInHistory(streaming.CurrentSegment);

			SetInputEnabled(true);
			OnClaraMessageSent?.Invoke(new ClaraChatMessage(ClaraChatMessage.Sender.Clara, finalContent));

			// If speech is still playing, the end-of-speech calls and the turn end wait for
			// HandleSpeechComplete.
			if (ttsService == null || !ttsService.IsPlaying) {
				streaming?.FlushEndOfSpeechCalls();
				turn.End();
			}
		}

		/// <summary>
		/// After a limit event the reporter is marked to swallow one error. Example: limit reached,
		/// then an error arrives; the error is consumed and the method returns, since the limit
		/// handler already finished the lifecycle.
		/// </summary>
		private void HandleAIError(string error) {
			if (SuppressAIProcessing) {
				errorReporter.TryConsumeAIErrorSuppression();
				FinishAILifecycle();
				return;
			}

			if (errorReporter.TryConsumeAIErrorSuppression()) {
				return;
			}

			errorReporter.ShowAIError(error);
			FinishAILifecycle();
		}

		/// <summary>
		/// FinishAILifecycle runs before the mark, so any speech it starts through the turn end
		/// happens before the next error is to be suppressed.
		/// </summary>
		private void HandleAILimitReached(ClaraGatewayClient.GatewayLimitError limitError) {
			if (SuppressAIProcessing) {
				FinishAILifecycle();
				errorReporter.MarkSuppressNextAIError();
				return;
			}

			errorReporter.ShowAILimit(limitError);
			FinishAILifecycle();
			errorReporter.MarkSuppressNextAIError();
		}

		/// <summary>
		/// Ending the turn can start a queued speech, so input may be disabled again right after it
		/// is enabled here.
		/// </summary>
		private void FinishAILifecycle() {
			streaming.EndStream();
			SetInputEnabled(true);
			turn.End();
		}

		/// <summary>
		/// STT problems are only shown; they do not touch the stream, the input or the turn.
		/// </summary>
		private void HandleSTTError(string error) {
			errorReporter.ShowSTTError(error);
		}

		private void HandleSTTLimitReached(ClaraGatewayClient.GatewayLimitError limitError) {
			errorReporter.ShowSTTLimit(limitError);
		}

		/// <summary>
		/// The turn ends only if no stream is running, so speech ending while a new answer streams
		/// leaves that turn open.
		/// </summary>
		private void HandleSpeechComplete() {
			streaming?.FlushEndOfSpeechCalls();
			if (!streaming.IsStreaming) {
				turn.End();
			}
		}

		/// <summary>
		/// The segment's start time becomes the timestamp of the replacement entry.
		/// </summary>
		private void ReplaceLastClaraInHistory(ClaraAnswerSegment segment) {
			ClaraChatMessage.ReplaceLastClaraEntry(conversationHistory, segment.Display, segment.Raw, segment.StartedAt);
		}

		/// <summary>
		/// The remote members only forward to the remote handler, which writes into the shared
		/// history list.
		/// </summary>
		public void AddRemoteUserMessage(string senderName, string content) {
			remote.AddUserMessage(senderName, content);
		}

		public void StartRemoteStreamingMessage() {
			Log("Starting remote streaming message");
			remote.StartStreamingMessage();
		}

		public void AppendToRemoteStreamingMessage(string token) {
			remote.AppendToken(token);
		}

		public void FinalizeRemoteStreamingMessage(string fullResponse) {
			Log($"Finalizing remote streaming message: {fullResponse?.Length ?? 0} chars");
			remote.FinalizeStreamingMessage(fullResponse);
		}

		private void HandleRestartRequest() {
			Log("Conversation restart requested");
			RestartConversation();
		}

		public void RestartConversation() {
			RestartConversation(true);
		}

		/// <summary>
		/// pendingSpeeches is not cleared; a queued speech starts last, after the new chat is set
		/// up and OnConversationRestarted has been raised.
		/// </summary>
		public void RestartConversation(bool showWelcome) {
			ClearLocalState(true);
			aiService?.ClearHistory();
			SetInputEnabled(true);

			if (showWelcome) {
				TryAddWelcomeMessage();
			}
			OnConversationRestarted?.Invoke();
			Log("Conversation restarted");
			SpeakNextPending();
		}

		/// <summary>
		/// A copy of the list, so callers cannot change the internal history; the message objects
		/// themselves are shared.
		/// </summary>
		public List<ClaraChatMessage> GetConversationHistory() {
			return new List<ClaraChatMessage>(conversationHistory);
		}

		/// <summary>
		/// Clears the local chat and the turn but leaves the AI service's history untouched.
		/// </summary>
		public void ClearForRebuild() {
			ClearLocalState(true);
			Log("Chat cleared for rebuild (AI history preserved)");
		}

		/// <summary>
		/// The welcome comes first, then the logged messages. Without a logger it stops after the
		/// welcome and raises no restart event.
		/// </summary>
		public void RebuildChatFromHistory() {
			ClearLocalState(false);
			TryAddWelcomeMessage();

			IClaraConversationLogger logger = ClaraServiceLocator.FindByInterface<IClaraConversationLogger>();
			if (logger == null) {
				Log("Cannot rebuild chat - no conversation logger found");
				return;
			}

			foreach (var historyMsg in logger.GetMessagesForAPI()) {
				// Only the role "user" maps to User; every other role becomes Clara.
				ClaraChatMessage.Sender sender = historyMsg.Role == "user"
					? ClaraChatMessage.Sender.User
					: ClaraChatMessage.Sender.Clara;

				// Clara text is shown with function calls stripped, while RawContent keeps the
				// logged original.
				string content = sender == ClaraChatMessage.Sender.Clara
					? streaming.StripFunctionCalls(historyMsg.Content)
					: historyMsg.Content;

				PostHistoryMessage(new ClaraChatMessage(sender, content) {
					RawContent = historyMsg.Content,
				});
			}

			OnConversationRestarted?.Invoke();
			Log("Chat UI rebuilt from conversation history");
		}

		/// <summary>
		/// Adds to history and UI without raising events or logging, unlike PostClaraMessage.
		/// </summary>
		private void PostHistoryMessage(ClaraChatMessage message) {
			conversationHistory.Add(message);
			chatUI.AddMessage(message);
		}

		public void OpenChat(bool focusInput = true) {
			chatUI?.OpenChat(focusInput);
		}

		public void CloseChat() {
			chatUI?.CloseChat();
		}

		public void ToggleChat() {
			chatUI?.ToggleChat();
		}

		/// <summary>
		/// All four UI wrappers do nothing if chatUI is null.
		/// </summary>
		public void SetInputEnabled(bool enabled) {
			chatUI?.SetInputEnabled(enabled);
		}

		private void HandleChatOpened() {
			Log("Chat opened");
			OnChatOpened?.Invoke();
		}

		private void HandleChatClosed() {
			Log("Chat closed");
			OnChatClosed?.Invoke();
		}

		void IClaraChatDisplay.AddClaraMessage(string content) => AddClaraMessage(content);
		void IClaraChatDisplay.AddSpeechClipMessage(string content, bool isForStationaryClara) => AddSpeechClipMessage(content, isForStationaryClara);
		void IClaraChatDisplay.OpenChat() => OpenChat();
		bool IClaraChatDisplay.IsChatOpen => IsChatOpen;

		/// <summary>
		/// The message string is built by the caller before this check, even when debugMode is off.
		/// </summary>
		private void Log(string message) {
			if (debugMode) {
				Debug.Log($"[ClaraChatManager] {message}");
			}
		}
	}

	/// <summary>
	/// One chat entry: sender, text and time are fixed at construction, while raw text, sender name
	/// and the stationary flag can be set later.
	/// </summary>
	[System.Serializable]
	public class ClaraChatMessage {
		public enum Sender {
			User,
			Clara,
			ClaraSpeechClip
		}

		public Sender MessageSender { get; }
		public string Content { get; }
		public DateTime Timestamp { get; }
		public string RawContent { get; set; }
		public string SenderName { get; set; }

		public ClaraChatMessage(Sender sender, string content, DateTime? timestamp = null) {
			MessageSender = sender;
			Content = content;
			// Without a timestamp the entry takes the local time at construction.
			Timestamp = timestamp ?? DateTime.Now;
		}

		public bool IsForStationaryClara { get; set; }
		public bool IsFromUser => MessageSender == Sender.User;
		/// <summary>
		/// Speech clips count as Clara messages here, which decides what ReplaceLastClaraEntry may
		/// overwrite.
		/// </summary>
		public bool IsFromClara => MessageSender == Sender.Clara || MessageSender == Sender.ClaraSpeechClip;
		public bool IsSpeechClip => MessageSender == Sender.ClaraSpeechClip;

		/// <summary>
		/// Searches backward for the latest Clara or speech-clip entry and replaces it with a new
		/// plain Clara entry, dropping SenderName and IsForStationaryClara; with none present it
		/// does nothing. Example: [Clara welcome, User, Clara ""] replaces index 2.
		/// </summary>
		public static void ReplaceLastClaraEntry(List<ClaraChatMessage> history, string content, string rawContent = null, DateTime? timestamp = null) {
			for (int i = history.Count - 1; i >= 0; i--) {
				if (history[i].IsFromClara) {
					history[i] = new ClaraChatMessage(Sender.Clara, content, timestamp) { RawContent = rawContent };
					return;
				}
			}
		}
	}
}
