using TMPro;
using UnityEngine;

namespace Melritec.Spaces.Clara
{
    /// <summary>
    /// One chat bubble holding a text element.
    /// </summary>
    public class ClaraChatMessageUI : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI messageText;

        /// <summary>
        /// Shows the message, headed by its sender's name when it carries one. A bubble built in
        /// code gets its own text element here.
        /// </summary>
        public void Setup(ClaraChatMessage message)
        {
            if (messageText == null)
            {
                var textObject = new GameObject("Text");
                textObject.transform.SetParent(transform, false);
                messageText = textObject.AddComponent<TextMeshProUGUI>();
            }
            SetText(string.IsNullOrEmpty(message.SenderName) ? message.Content : $"{message.SenderName}: {message.Content}");
        }

        public void SetText(string text)
        {
            messageText.text = text ?? string.Empty;
        }

        public void AppendText(string text)
        {
            messageText.text += text;
        }

        public void TrimTrailingWhitespace()
        {
            messageText.text = messageText.text.TrimEnd();
        }
    }
}
