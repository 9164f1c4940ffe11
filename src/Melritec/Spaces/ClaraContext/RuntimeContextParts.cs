/*
 * Holds runtime context split into tools, world and situation text.
 */
namespace Melritec.Spaces.ClaraContext
{
    public struct RuntimeContextParts
    {
        public string LocalFunctionTools;
        public string World;
        public string Situation;
    }
}
