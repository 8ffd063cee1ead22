/*
 * Implements ILogger for tests by keeping each event and warning as one string, the two arguments
 * joined by a space. Exceptions and InitLog are ignored. Each list is locked while it is appended
 * to, so calls from several threads don't corrupt it.
 */
using System.Collections.Generic;
using Dravenor.Utilities.Common;

/// <summary>Keeps what the library logs, each line as its code path and message.</summary>
public sealed class RecordingLogger : ILogger
{
    public List<string> Events { get; } = new List<string>();

    public List<string> Warnings { get; } = new List<string>();

    public void AddException(string structuredException, string productName)
    {
    }

    public void AddEvent(string alphaID, string productName)
    {
        lock (this.Events)
        {
            this.Events.Add(alphaID + " " + productName);
        }
    }

    public void AddWarning(string structuredWarning, string productName)
    {
        lock (this.Warnings)
        {
            this.Warnings.Add(structuredWarning + " " + productName);
        }
    }

    public void InitLog()
    {
    }
}
