namespace TalteNo.Core.CSharp
{
    /// <summary>
    /// Writes one log message.
    /// </summary>
    public delegate void LogDelegate(LogMessage message);
}
