/*
 * Wraps a non-negative long length, and the constructor throws ValidationFailed with Validate's
 * message for a negative value. Validate can also be called directly to test a value without an
 * exception, where null means acceptable. default(StreamLength) keeps IsValid false, and the
 * implicit conversion returns Value as a plain long.
 */
using TalteNo.Core.CSharp;

namespace TalteNo.Core.IO
{
    /// <summary>
    /// Valid length of a stream. Can't be less than zero.
    /// </summary>
    public struct StreamLength : IValidatedStruct
    {
        public static string Validate(long value)
        {
            if (value < 0)
            {
                return "Value cannot be less than zero.";
            }

            return null;
        }

        public long Value { get; }

        public bool IsValid { get; }

        public StreamLength(long v)
        {
            this = default(StreamLength);

            var error = Validate(v);

            if (error != null)
            {
                throw new ValidationFailed(error);
            }

            Value = v;
            IsValid = true;
        }

        public static implicit operator long(StreamLength @this)
        {
            return @this.Value;
        }

        public override string ToString()
        {
            return Value.ToString();
        }
    }
}
