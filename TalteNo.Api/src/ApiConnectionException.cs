using System;

namespace TalteNo.Api
{
    /// <summary>
    /// Thrown when an API call gets no response, for example on a transport failure or a timeout.
    /// </summary>
    public class ApiConnectionException : Exception
    {
        public ApiConnectionException(string message, Exception inner = null) : base(message, inner)
        {
        }
    }
}
