/*
 * Ties the chat window's controls to events. The send button and the input field's submit both run
 * SubmitInput, which raises OnMessageSubmitted with the field's text. The restart button goes
 * through the popup when one is assigned. Listeners are added in Awake and removed in OnDestroy,
 * so the serialized references must be set before the component wakes. Callers add bubbles with
 * AddMessage, name them by sender, and open, close or lock the window and its input.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Melritec.Spaces.Clara
{
    /// <summary>
    /// The chat window: the message list, the input field with its send button, and the restart
    /// button (confirmed through the restart popup when one is assigned).
    /// </summary>
    public class ClaraChatUI : MonoBehaviour
    {
        [Header("Window")]
        [SerializeField] private GameObject chatWindow;

        [Header("Input")]
        [SerializeField] private TMP_InputField inputField;
        [SerializeField] private Button sendButton;

        [Header("Restart")]
        [SerializeField] private Button restartButton;
        [SerializeField] private ClaraRestartPopup restartPopup;

        [Header("Messages")]
        [SerializeField] private Transform messageContainer;
        [SerializeField] private ScrollRect scrollRect;

        public event Action<string> OnMessageSubmitted;
        public event Action OnRestartRequested;
        public event Action OnChatOpened;
        public event Action OnChatClosed;

        public bool IsChatOpen => chatWindow != null && chatWindow.activeSelf;

        private void Awake()
        {
            if (sendButton != null)
            {
                // The button is wired only if assigned by the time Awake runs; assigning it later
                // leaves sending unhooked.
                sendButton.onClick.AddListener(SubmitInput);
            }
            if (inputField != null)
            {
                inputField.onSubmit.AddListener(HandleInputSubmit);
            }
            if (restartButton != null)
            {
                restartButton.onClick.AddListener(HandleRestartClicked);
            }
            if (restartPopup != null)
            {
                restartPopup.OnRestartConfirmed += HandleRestartConfirmed;
            }
        }

        private void OnDestroy()
        {
            if (sendButton != null)
            {
                sendButton.onClick.RemoveListener(SubmitInput);
            }
            if (inputField != null)
            {
                inputField.onSubmit.RemoveListener(HandleInputSubmit);
            }
            if (restartButton != null)
            {
                restartButton.onClick.RemoveListener(HandleRestartClicked);
            }
            if (restartPopup != null)
            {
                restartPopup.OnRestartConfirmed -= HandleRestartConfirmed;
            }
        }

        /// <summary>
        /// Sends the field's text and clears the field; blank text is not sent.
        /// </summary>
        private void SubmitInput()
        {
            string text = inputField.text;
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }
            // The field is emptied before the event is raised, so a handler finds it empty and may
            // put new text in it.
            inputField.text = string.Empty;
            OnMessageSubmitted?.Invoke(text);
        }

        /// <summary>
        /// The submitted string is ignored; SubmitInput reads the field's current text instead.
        /// </summary>
        private void HandleInputSubmit(string text)
        {
            SubmitInput();
        }

        private void HandleRestartClicked()
        {
            if (restartPopup != null)
            {
                restartPopup.Show();
            }
            else
            {
                OnRestartRequested?.Invoke();
            }
        }

        private void HandleRestartConfirmed()
        {
            OnRestartRequested?.Invoke();
        }

        /// <summary>
        /// Shows the window; OnChatOpened is raised only when it was closed.
        /// </summary>
        public void OpenChat(bool focusInput = true)
        {
            if (!IsChatOpen)
            {
                chatWindow.SetActive(true);
                OnChatOpened?.Invoke();
            }
            if (focusInput && inputField != null)
            {
                inputField.ActivateInputField();
            }
        }

        /// <summary>
        /// Hides the window; OnChatClosed is raised only when it was open.
        /// </summary>
        public void CloseChat()
        {
            if (!IsChatOpen)
            {
                return;
            }
            chatWindow.SetActive(false);
            OnChatClosed?.Invoke();
        }

        public void ToggleChat()
        {
            if (IsChatOpen)
            {
                CloseChat();
            }
            else
            {
                OpenChat();
            }
        }

        /// <summary>
        /// Adds a bubble for the message at the end of the message list and returns it.
        /// </summary>
        public ClaraChatMessageUI AddMessage(ClaraChatMessage message)
        {
            // The name records the bubble's kind, and a user message wins over the speech-clip
            // flag. Other code tells bubbles apart by these names.
            var bubbleObject = new GameObject(message.IsFromUser ? "User Message" : message.IsSpeechClip ? "Speech Clip Message" : "Clara Message");
            // Passing false keeps the bubble's local layout relative to the container rather than
            // its world position.
            bubbleObject.transform.SetParent(messageContainer, false);
            var bubble = bubbleObject.AddComponent<ClaraChatMessageUI>();
            bubble.Setup(message);
            ScrollToBottom();
            return bubble;
        }

        public void ClearAllMessages()
        {
            foreach (Transform child in messageContainer)
            {
                // Destroy takes effect at the end of the frame, so the children remain in the
                // container until then.
                Destroy(child.gameObject);
            }
        }

        public void ScrollToBottom()
        {
            if (scrollRect != null)
            {
                // A normalized vertical position of 0 is the bottom of a ScrollRect.
                scrollRect.verticalNormalizedPosition = 0f;
            }
        }

        /// <summary>
        /// The field and the send button are always switched together, so neither typing nor
        /// clicking can send while disabled.
        /// </summary>
        public void SetInputEnabled(bool enabled)
        {
            if (inputField != null)
            {
                inputField.interactable = enabled;
            }
            if (sendButton != null)
            {
                sendButton.interactable = enabled;
            }
        }
    }
}
