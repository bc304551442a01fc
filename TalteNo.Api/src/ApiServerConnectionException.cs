using System;

namespace TalteNo.Api
{
    /// <summary>
    /// Thrown when none of the servers of a connection could be reached; the inner exception is
    /// the last server's failure.
    /// </summary>
    public class ApiServerConnectionException : ApiConnectionException
    {
        public ApiServerConnectionException(Exception inner = null) : base("Cannot connect to the API server.", inner)
        {
        }
    }
}
