// Stand-in for the Fusion feedback add-on (outside code): a sound device, so nothing is heard; it logs what it is asked to play.
using UnityEngine;

namespace Fusion.Addons.Feedback
{
    public class Feedback : MonoBehaviour
    {
        public void PlayAudioFeeback(string audioType)
        {
            Debug.Log($"[Feedback] PlayAudioFeeback {audioType}");
        }
    }
}
