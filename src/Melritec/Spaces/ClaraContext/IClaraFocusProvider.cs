namespace Melritec.Spaces.ClaraContext
{
    /// <summary>
    /// The object(s) the player is currently interacting with.
    /// </summary>
    public interface IClaraFocusProvider
    {
        /// <summary>
        /// handIndex picks which hand to query, with 0 as the default.
        /// </summary>
        ClaraContextProvider GetGrabbedObject(int handIndex = 0);
        ClaraContextProvider GetHoveredObject();
        ClaraContextProvider GetGazedObject();
        ClaraContextProvider GetRecentInteraction();
        /// <summary>
        /// Maps a spoken reference to a provider.
        /// </summary>
        ClaraContextProvider ResolveDeictic(string reference);
    }
}
