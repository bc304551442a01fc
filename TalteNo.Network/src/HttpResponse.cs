/*
 * Holds a fully read HTTP response as status code, character set and raw body bytes. The
 * constructor passes the character set to Arg.IsValid and then calls Validate, throwing
 * ValidationFailed if it returns a message. Validate returns null for every input, so it never
 * rejects any status, character set or body. The Modify methods rebuild through the constructor,
 * which runs the same checks on each copy.
 */
using TalteNo.Core;
using TalteNo.Core.CSharp;
using System.Net;

namespace TalteNo.Network
{
    public struct HttpResponse : IValidatedStruct
    {
        public static string Validate(HttpStatusCode statusCode, HttpResponseCharacterSet characterSet,
            ImmutableArray<byte> body)
        {
            // No cross-field rule exists, so any combination is accepted here.
            return null;
        }

        public HttpStatusCode StatusCode { get; }
        // i.e. iso-8859-1
        public HttpResponseCharacterSet CharacterSet { get; }
        public ImmutableArray<byte> Body { get; }
        /// <summary>
        /// Set to true only by the constructor, so default(HttpResponse) reports false.
        /// </summary>
        public bool IsValid { get; }

        public HttpResponse(HttpStatusCode statusCode, HttpResponseCharacterSet characterSet, ImmutableArray<byte> body)
        {
            Arg.IsValid(characterSet, "characterSet");

            string error = Validate(statusCode, characterSet, body);
            if (error != null)
            {
                throw new ValidationFailed(error);
            }

            StatusCode = statusCode;
            CharacterSet = characterSet;
            Body = body;
            IsValid = true;
        }

        public HttpResponse ModifyStatusCode(HttpStatusCode newStatusCode)
        {
            return new HttpResponse(newStatusCode, CharacterSet, Body);
        }

        public HttpResponse ModifyCharacterSet(HttpResponseCharacterSet newCharacterSet)
        {
            return new HttpResponse(StatusCode, newCharacterSet, Body);
        }

        /// <summary>
        /// The new body goes through the constructor unchanged, since Validate places no rule on
        /// it.
        /// </summary>
        public HttpResponse ModifyBody(ImmutableArray<byte> newBody)
        {
            return new HttpResponse(StatusCode, CharacterSet, newBody);
        }

        public override string ToString()
        {
            return "{" + $"\"StatusCode\" = {StatusCode}, \"CharacterSet\" = {CharacterSet}, \"Body\" = {Body}" + "}";
        }
    }
}
