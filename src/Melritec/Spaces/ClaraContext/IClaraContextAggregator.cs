namespace Melritec.Spaces.ClaraContext
{
    /// <summary>
    /// Interface for the Clara context aggregator.
    /// Aggregates context from multiple sources for AI interactions.
    /// </summary>
    public interface IClaraContextAggregator
    {
        /// <summary>
        /// Providers are added and removed one by one; the aggregator combines whatever is
        /// registered at build time.
        /// </summary>
        void RegisterContextProvider(ClaraContextProvider provider);
        void UnregisterContextProvider(ClaraContextProvider provider);
        /// <summary>
        /// One combined string, while BuildRuntimeContextParts returns the same sources as separate
        /// sections.
        /// </summary>
        string BuildRuntimeContext();
        RuntimeContextParts BuildRuntimeContextParts();
        ContextSlices GetContextSlices();
    }
}
