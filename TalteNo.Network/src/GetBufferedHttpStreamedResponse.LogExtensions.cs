/*
 * Log helpers for the outer class. Each one wraps a message and an optional exception in a
 * LogMessage with a fixed level (trace, info, warning or error) and passes it to the Log delegate
 * stored by the constructor.
 */
using System;
using TalteNo.Core.CSharp;

namespace TalteNo.Network
{
    public partial class GetBufferedHttpStreamedResponse
    {
        private void LogTrace(string message, Exception exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Trace, exception));
        }

        private void LogInfo(string message, Exception exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Info, exception));
        }

        private void LogWarning(string message, Exception exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Warning, exception));
        }

        private void LogError(string message, Exception exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Error, exception));
        }
    }
}
