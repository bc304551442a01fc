using System;

namespace TalteNo.Core.CSharp
{
    /// <summary>
    /// One log entry: its text, its severity and the exception it tells of, if any.
    /// </summary>
    public struct LogMessage
    {
        public string Message { get; }

        public LogMessageType Type { get; }

        public Exception Exception { get; }

        public LogMessage(string message, LogMessageType type, Exception exception = null)
        {
            Message = message;
            Type = type;
            Exception = exception;
        }
    }
}
