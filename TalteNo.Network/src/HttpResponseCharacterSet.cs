/*
 * Wraps the name of the response character set as a string. The constructor passes it to
 * Arg.IsNotNull before Validate, which accepts any value, so the only check at this step is that
 * the name is not null.
 */
using TalteNo.Core.CSharp;

namespace TalteNo.Network
{
    public struct HttpResponseCharacterSet : IValidatedStruct
    {
        public static string Validate(string value)
        {
            return null;
        }

        public string Value { get; }

        public bool IsValid { get; }

        public HttpResponseCharacterSet(string v)
        {
            Arg.IsNotNull(v, "v");

            string error = Validate(v);
            if (error != null)
            {
                throw new ValidationFailed(error);
            }

            Value = v;
            IsValid = true;
        }

        /// <summary>
        /// On a default-constructed instance Value was never set, so this conversion yields null.
        /// </summary>
        public static implicit operator string(HttpResponseCharacterSet @this)
        {
            return @this.Value;
        }

        public override string ToString()
        {
            return Value.ToString();
        }
    }
}
