/*
 * Describes an HTTP request as address, method, optional content, optional byte range and headers,
 * and rejects bad combinations when built. The constructor passes each argument except the method
 * to Arg.IsValid, then applies the cross-field rule in Validate and throws ValidationFailed on any
 * message. Each Modify method builds a new instance through that same constructor, so every
 * changed copy is checked again. The properties have only getters, so an instance is not changed
 * after it is built.
 */
using TalteNo.Core.CSharp;

namespace TalteNo.Network
{
    public struct HttpRequestInfo : IValidatedStruct
    {
        /// <summary>
        /// Returns an error message when the combination is invalid, or null when it is acceptable.
        /// It is public and static, so a caller can check values before calling the constructor.
        /// </summary>
        public static string Validate(HttpAddress address, HttpRequestMethod method, HttpRequestContent? content,
            HttpRequestBytesRange? bytesRange, ImmutableArray<HttpRequestHeader> headers)
        {
            // Only GET is restricted: a GET with content is rejected, while a POST may carry
            // content or none.
            if (method == HttpRequestMethod.Get)
            {
                if (content.HasValue)
                {
                    return "Request cannot contain content if method is set to GET.";
                }
            }

            return null;
        }

        public HttpAddress Address { get; }
        public HttpRequestMethod Method { get; }
        public HttpRequestContent? Content { get; }
        public HttpRequestBytesRange? BytesRange { get; }
        public ImmutableArray<HttpRequestHeader> Headers { get; }
        /// <summary>
        /// Set to true only at the end of the constructor, so default(HttpRequestInfo) reports
        /// false.
        /// </summary>
        public bool IsValid { get; }

        public HttpRequestInfo(HttpAddress address, HttpRequestMethod method, HttpRequestContent? content,
            HttpRequestBytesRange? bytesRange,
            ImmutableArray<HttpRequestHeader> headers)
        {
            Arg.IsValid(address, "address");
            Arg.IsValid(content, "content");
            Arg.IsValid(bytesRange, "bytesRange");
            Arg.IsValid(headers, "headers");

            // Runs after the per-argument checks, so the cross-field rule is applied to arguments
            // that have already been checked.
            string error = Validate(address, method, content, bytesRange, headers);
            if (error != null)
            {
                throw new ValidationFailed(error);
            }

            Address = address;
            Method = method;
            Content = content;
            BytesRange = bytesRange;
            Headers = headers;
            IsValid = true;
        }

        public HttpRequestInfo ModifyAddress(HttpAddress newAddress)
        {
            return new HttpRequestInfo(newAddress, Method, Content, BytesRange, Headers);
        }

        /// <summary>
        /// Example: calling ModifyMethod(Get) on a POST that has content makes Validate return a
        /// message, so this throws ValidationFailed instead of returning a GET with content.
        /// </summary>
        public HttpRequestInfo ModifyMethod(HttpRequestMethod newMethod)
        {
            return new HttpRequestInfo(Address, newMethod, Content, BytesRange, Headers);
        }

        /// <summary>
        /// To switch a GET request to carry content, change the method to Post first, because
        /// setting content on a GET throws.
        /// </summary>
        public HttpRequestInfo ModifyContent(HttpRequestContent? newContent)
        {
            return new HttpRequestInfo(Address, Method, newContent, BytesRange, Headers);
        }

        public HttpRequestInfo ModifyBytesRange(HttpRequestBytesRange? newBytesRange)
        {
            return new HttpRequestInfo(Address, Method, Content, newBytesRange, Headers);
        }

        public HttpRequestInfo ModifyHeaders(ImmutableArray<HttpRequestHeader> newHeaders)
        {
            return new HttpRequestInfo(Address, Method, Content, BytesRange, newHeaders);
        }

        /// <summary>
        /// Content and BytesRange print as empty when they have no value, because they are
        /// nullable.
        /// </summary>
        public override string ToString()
        {
            return "{" +
                   $"\"Address\" = {Address}, \"Method\" = {Method}, \"Content\" = {Content}, \"BytesRange\" = {BytesRange}, \"Headers\" = {Headers}" +
                   "}";
        }
    }
}
