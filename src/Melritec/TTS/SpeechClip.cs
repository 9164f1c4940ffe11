using UnityEngine;

namespace Melritec.TTS
{
    /// <summary>
    /// A recorded line and its words.
    /// </summary>
    [CreateAssetMenu(fileName = "SpeechClip", menuName = "Melritec/Speech Clip")]
    public class SpeechClip : ScriptableObject
    {
        public AudioClip audioClip;

        [TextArea(2, 6)]
        public string text;
    }
}
