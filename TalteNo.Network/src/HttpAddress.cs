/*
 * Wraps a Uri whose scheme is http or https and rejects anything else at construction with
 * ValidationFailed. IsValid is true only on constructed values, never on default(HttpAddress). The
 * implicit conversion lets it be used where a Uri is expected.
 */
using System;
using TalteNo.Core.CSharp;

namespace TalteNo.Network
{
    public struct HttpAddress : IValidatedStruct
    {
        /// <summary>
        /// Returns an error message, or null when the scheme is acceptable; the check is exact, so
        /// an ftp or file Uri is rejected.
        /// </summary>
        public static string Validate(Uri value)
        {
            if (value.Scheme != Uri.UriSchemeHttp && value.Scheme != Uri.UriSchemeHttps)
            {
                return "Uri scheme must be either HTTP or HTTPS.";
            }

            return null;
        }

        public Uri Value { get; }
        public bool IsValid { get; }

        public HttpAddress(Uri v)
        {
            Arg.IsNotNull(v, nameof(v));

            var valueValidationResult = Validate(v);
            if (valueValidationResult != null)
            {
                throw new ValidationFailed(valueValidationResult);
            }

            Value = v;
            IsValid = true;
        }

        public static implicit operator Uri(HttpAddress @this)
        {
            return @this.Value;
        }

        public override string ToString()
        {
            return Value.ToString();
        }
    }
}
