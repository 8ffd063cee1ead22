/*
 * Satisfies the logger interface with empty methods, so initialization and every exception, event
 * or warning passed in are silently discarded with no output.
 */
using Dravenor.Utilities.Common;

namespace Obrotro.DirectoryServices.ActiveDirectory
{
    internal sealed class NullLogger : ILogger
    {
        public NullLogger()
        {
        }
        public void AddException(string structuredException, string productName)
        {
        }

        public void AddEvent(string alphaID, string productName)
        {
        }

        public void AddWarning(string structuredWarning, string productName)
        {
        }

        public void InitLog()
        {
        }
    }
}
