// Stand-in for TextMeshPro (outside code): text elements and the input field. Nothing is drawn; the
// elements hold their text, and the host types into a field by setting text and invoking onSubmit.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>A text element holding its text.</summary>
    public class TMP_Text : Behaviour
    {
        public string text { get; set; } = string.Empty;
    }

    /// <summary>A text element on a UI canvas.</summary>
    public class TextMeshProUGUI : TMP_Text { }

    /// <summary>A one-line text input field.</summary>
    public class TMP_InputField : Selectable
    {
        /// <summary>The event raised with the field's text when the user submits it.</summary>
        public class SubmitEvent : UnityEvent<string> { }

        public string text { get; set; } = string.Empty;

        public SubmitEvent onSubmit { get; } = new SubmitEvent();

        /// <summary>Gives the field the keyboard focus; there is no keyboard focus to show here.</summary>
        public void ActivateInputField() { }
    }
}
