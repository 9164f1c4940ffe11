/*
 * Defines how parsed function calls are executed, singly or in bulk, and how running ones are
 * stopped.
 */
using System.Collections.Generic;

namespace Melritec.Spaces.Clara
{
    /// <summary>Executes function calls parsed from Aurora.</summary>
    public interface IClaraFunctionExecutor
    {
        void Execute(ClaraFunctionCall function);
        void ExecuteAll(IEnumerable<ClaraFunctionCall> functions);
        void StopAll();
    }
}
