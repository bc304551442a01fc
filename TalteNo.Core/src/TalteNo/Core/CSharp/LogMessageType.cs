namespace TalteNo.Core.CSharp
{
    /// <summary>
    /// Severity of a <see cref="LogMessage"/>.
    /// </summary>
    public enum LogMessageType
    {
        Trace,
        Info,
        Warning,
        Error
    }
}
