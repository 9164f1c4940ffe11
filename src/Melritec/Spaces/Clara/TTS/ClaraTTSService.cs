using System;
using System.Text;
using Melritec.Spaces.ClaraContext;
using UnityEngine;

namespace Melritec.Spaces.Clara.TTS
{
    /// <summary>
    /// Clara's voice: plays her streamed reply's audio and spoken texts through one playback queue
    /// on an AudioSource. Audio arrives base64-encoded as 16-bit PCM WAV.
    /// </summary>
    public class ClaraTTSService : MonoBehaviour, IClaraTTSService
    {
        [SerializeField] private ClaraTTSConfig config;
        [SerializeField] private AudioSource audioSource;

        private AudioPlaybackQueue queue;
        private ClaraGatewayClient client;
        private int skips;

        public event Action<string> OnSentencePlaybackStarted;
        public event Action<string> OnSpeechSyncedCallScheduled;
        public event Action<string> OnSpeechSyncedCallReady;
        public event Action OnSpeechComplete;

        public bool IsPlaying => queue != null && queue.IsPlaying;

        private void Awake()
        {
            if (audioSource == null)
            {
                audioSource = gameObject.AddComponent<AudioSource>();
            }
            queue = gameObject.AddComponent<AudioPlaybackQueue>();
            queue.Initialize(audioSource, config != null && config.DebugMode);
            queue.SetVolume(config != null ? config.Volume : 1f);
            queue.OnSentencePlaybackStarted += sentence => OnSentencePlaybackStarted?.Invoke(sentence);
            queue.OnSentencePlaybackStartedWithMarks += ReleaseMarks;
            queue.OnQueueEmpty += () => OnSpeechComplete?.Invoke();
        }

        /// <summary>
        /// A new user message or a restart skips what is left of the previous reply; speech clips
        /// stay.
        /// </summary>
        private void Start()
        {
            ClaraChatManager chat = FindObjectOfType<ClaraChatManager>();
            if (chat != null)
            {
                chat.OnUserMessageSent += message => SkipReply();
                chat.OnConversationRestarted += SkipReply;
            }
        }

        /// <summary>
        /// The calls of a skipped sentence are not released: each release checks that no skip
        /// came while it waited.
        /// </summary>
        private void SkipReply()
        {
            queue.SkipAllSkippable();
            skips++;
        }

        /// <summary>
        /// Queues one sentence of Clara's streamed reply as a skippable clip with its marks; the
        /// marks' calls are now scheduled with the voice.
        /// </summary>
        public void QueueAudioChunk(string base64Audio, string sentence, ClaraFunctionMark[] marks)
        {
            queue.Enqueue(CreateClip(base64Audio), true, sentence, marks);
            foreach (ClaraFunctionMark mark in marks ?? Array.Empty<ClaraFunctionMark>())
            {
                OnSpeechSyncedCallScheduled?.Invoke(mark.FunctionCall);
            }
        }

        public void SpeakText(string text, Action onComplete = null, Action<string> onError = null)
        {
            Speak(text, true, onComplete, onError);
        }

        public void QueueSpeechClip(
            string text,
            bool displayInChat,
            bool openChat,
            Action onComplete = null,
            Action<string> onError = null,
            bool isForStationaryClara = false,
            float playbackDurationSeconds = 0f)
        {
            IClaraChatDisplay chat = ClaraServiceLocator.FindByInterface<IClaraChatDisplay>();
            if (chat != null && displayInChat)
            {
                chat.AddSpeechClipMessage(text, isForStationaryClara);
            }
            if (chat != null && openChat)
            {
                chat.OpenChat();
            }
            Speak(text, false, onComplete, onError);
        }

        /// <summary>
        /// Asks the gateway for the text's audio and queues it; onComplete runs when it has played.
        /// </summary>
        private void Speak(string text, bool isSkippable, Action onComplete, Action<string> onError)
        {
            client ??= ClaraAIService.CreateGatewayClient(config != null && config.DebugMode);
            StartCoroutine(client.RequestTTS(text, audio =>
            {
                AudioClip clip = CreateClip(audio);
                Action<AudioClip> finished = null;
                finished = played =>
                {
                    if (played != clip) return;
                    queue.OnClipFinished -= finished;
                    onComplete?.Invoke();
                };
                queue.OnClipFinished += finished;
                queue.Enqueue(clip, isSkippable, text);
            }, onError));
        }

        /// <summary>
        /// Each mark's call is ready when its time within the sentence is reached.
        /// </summary>
        private void ReleaseMarks(string sentence, ClaraFunctionMark[] marks)
        {
            foreach (ClaraFunctionMark mark in marks)
            {
                StartCoroutine(ReleaseAt(mark));
            }
        }

        private System.Collections.IEnumerator ReleaseAt(ClaraFunctionMark mark)
        {
            int skipsBefore = skips;
            yield return new WaitForSeconds(mark.TimeSeconds);
            if (skips == skipsBefore)
            {
                OnSpeechSyncedCallReady?.Invoke(mark.FunctionCall);
            }
        }

        /// <summary>
        /// Reads a 16-bit PCM WAV into a clip.
        /// </summary>
        internal static AudioClip CreateClip(string base64Wav)
        {
            byte[] wav = Convert.FromBase64String(base64Wav);
            int channels = 1;
            int frequency = 16000;
            int position = 12;
            while (position + 8 <= wav.Length)
            {
                string chunkId = Encoding.ASCII.GetString(wav, position, 4);
                int chunkSize = BitConverter.ToInt32(wav, position + 4);
                if (chunkId == "fmt ")
                {
                    channels = BitConverter.ToInt16(wav, position + 10);
                    frequency = BitConverter.ToInt32(wav, position + 12);
                }
                else if (chunkId == "data")
                {
                    int count = Math.Min(chunkSize, wav.Length - position - 8) / 2;
                    var samples = new float[count];
                    for (int i = 0; i < count; i++)
                    {
                        samples[i] = BitConverter.ToInt16(wav, position + 8 + i * 2) / 32768f;
                    }
                    AudioClip clip = AudioClip.Create("Clara TTS", count / channels, channels, frequency, false);
                    clip.SetData(samples, 0);
                    return clip;
                }
                position += 8 + chunkSize;
            }
            throw new FormatException("WAV data has no data chunk");
        }
    }
}
