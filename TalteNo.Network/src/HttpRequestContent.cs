/*
 * Pairs a content type with the stream holding the request body. Validate accepts every pair, so
 * only the null-stream check can reject one. The Modify methods return new copies built through
 * the constructor, so that check runs again on each copy.
 */
using TalteNo.Core.CSharp;

namespace TalteNo.Network
{
    public struct HttpRequestContent : IValidatedStruct
    {
        public static string Validate(HttpRequestContentType type, IHttpRequestContentStream stream)
        {
            return null;
        }

        /// <summary>
        /// Selects the Content-Type header that GetHttpStreamedResponse sends with this content.
        /// </summary>
        public HttpRequestContentType Type { get; }

        /// <summary>
        /// Its Length becomes the request's Content-Length, and it is read to its end while the
        /// body is written.
        /// </summary>
        public IHttpRequestContentStream Stream { get; }

        public bool IsValid { get; }

        public HttpRequestContent(HttpRequestContentType type, IHttpRequestContentStream stream)
        {
            Arg.IsNotNull(stream, nameof(stream));

            var validationFailure = Validate(type, stream);
            if (validationFailure != null)
            {
                throw new ValidationFailed(validationFailure);
            }

            Type = type;
            Stream = stream;
            IsValid = true;
        }

        public HttpRequestContent ModifyType(HttpRequestContentType newType)
        {
            return new HttpRequestContent(newType, Stream);
        }

        public HttpRequestContent ModifyStream(IHttpRequestContentStream newStream)
        {
            return new HttpRequestContent(Type, newStream);
        }

        public override string ToString()
        {
            return $"{{" +
                   $"\"Type\" = {Type}, " +
                   $"\"Stream\" = {Stream}" +
                   $"}}";
        }
    }
}
