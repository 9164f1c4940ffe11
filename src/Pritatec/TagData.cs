namespace Pritatec
{
    /// <summary>
    /// The tags that mark hands and index fingers.
    /// </summary>
    public static class TagData
    {
        public const string handTag = "Hands";
        public const string indexFingerTag = "IndexFinger";
    }
}
