/*
 * Exposes a gateway address and key, plus a backend address and user identifier.
 */
namespace Melritec.Spaces.ClaraContext
{
    public interface IClaraGatewayConfig
    {
        string ClaraGatewayUrl { get; }
        string ClaraGatewayApiKey { get; }
        string SpacesBackendUrl { get; }
        string SpacesUserUuid { get; }
    }
}
