using System;

namespace TalteNo.Api
{
    /// <summary>
    /// Thrown when the API server answers with a status code outside 2xx, for example 404 for an
    /// unknown app or version.
    /// </summary>
    public class ApiResponseException : Exception
    {
        public int StatusCode { get; }

        public ApiResponseException(int statusCode) : base("API server responded with status code " + statusCode + ".")
        {
            StatusCode = statusCode;
        }
    }
}
