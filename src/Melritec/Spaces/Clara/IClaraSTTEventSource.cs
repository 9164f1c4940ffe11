using System;

namespace Melritec.Spaces.Clara
{
    /// <summary>
    /// Contract for the voice-input pipeline consumed by the chat UI. Speech recognition
    /// surfaces generic failures (<c>OnError</c>) and usage-limit failures
    /// (<c>OnLimitReached</c>) as events.
    /// </summary>
    public interface IClaraSTTEventSource
    {
        event Action<string> OnError;
        /// <summary>
        /// Limit failures are split from OnError so the UI can show the dedicated limit message.
        /// </summary>
        event Action<ClaraGatewayClient.GatewayLimitError> OnLimitReached;
    }
}
