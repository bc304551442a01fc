/*
 * Holds an HTTP response whose body is text, built from a status code and a Text body. The
 * constructor passes the body to Arg.IsValid, then calls Validate, which returns null for every
 * input. The Modify methods rebuild through the constructor, so each copy's body goes through the
 * same check.
 */
using TalteNo.Core;
using TalteNo.Core.CSharp;
using System.Net;

namespace TalteNo.Network
{
    public struct HttpTextResponse : IValidatedStruct
    {
        public static string Validate(HttpStatusCode statusCode, Text body)
        {
            return null;
        }

        public HttpStatusCode StatusCode { get; }
        public Text Body { get; }

        public bool IsValid { get; }

        public HttpTextResponse(HttpStatusCode statusCode, Text body)
        {
            // The status code has no check here, so any HttpStatusCode value is accepted.
            Arg.IsValid(body, "body");

            string error = Validate(statusCode, body);
            if (error != null)
            {
                throw new ValidationFailed(error);
            }

            StatusCode = statusCode;
            Body = body;
            IsValid = true;
        }

        /// <summary>
        /// Keeps the existing body, which passes the Arg.IsValid check again in the new instance.
        /// </summary>
        public HttpTextResponse ModifyStatusCode(HttpStatusCode newStatusCode)
        {
            return new HttpTextResponse(newStatusCode, Body);
        }

        public HttpTextResponse ModifyBody(Text newBody)
        {
            return new HttpTextResponse(StatusCode, newBody);
        }

        public override string ToString()
        {
            return "{" + $"\"StatusCode\" = {StatusCode}, \"Body\" = {Body}" + "}";
        }
    }
}
