using Melritec.Spaces.ClaraContext;
using UnityEngine;

namespace Melritec.Spaces.Clara
{
    /// <summary>
    /// The scene's settings for reaching the Clara gateway and the Spaces backend.
    /// </summary>
    public class ClaraGatewayConfig : MonoBehaviour, IClaraGatewayConfig
    {
        [SerializeField] private string claraGatewayUrl;
        [SerializeField] private string claraGatewayApiKey;
        [SerializeField] private string spacesBackendUrl;
        [SerializeField] private string spacesUserUuid;

        public string ClaraGatewayUrl => claraGatewayUrl;
        public string ClaraGatewayApiKey => claraGatewayApiKey;
        public string SpacesBackendUrl => spacesBackendUrl;
        public string SpacesUserUuid => spacesUserUuid;
    }
}
