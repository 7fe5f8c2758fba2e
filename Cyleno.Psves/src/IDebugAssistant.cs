/*
 * Debug helper contract: assertions with optional stack trace, and debug text.
 */
using System.Management.Automation;

namespace Cyleno.Psves
{
    internal interface IDebugAssistant
    {
        void Assert(bool condition, string message, bool stackTrace = true);
        void WriteDebug(string text);
    }
}
