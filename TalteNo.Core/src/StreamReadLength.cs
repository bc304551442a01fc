/*
 * Wraps a non-negative int read count and rejects negatives with ValidationFailed through
 * Validate, which returns null for acceptable values. Zero is allowed, and StreamReadResult treats
 * it as end of stream. default(StreamReadLength) has Value 0 but IsValid false, and the implicit
 * conversion yields the plain int.
 */
using TalteNo.Core.CSharp;

namespace TalteNo.Core.IO
{
    /// <summary>
    /// Valid length of a stream. Can't be less than zero.
    /// </summary>
    public struct StreamReadLength : IValidatedStruct
    {
        public static string Validate(int value)
        {
            if (value < 0)
            {
                return "Value cannot be less than zero.";
            }

            return null;
        }

        public int Value { get; }

        public bool IsValid { get; }

        public StreamReadLength(int v)
        {
            this = default(StreamReadLength);

            var error = Validate(v);

            if (error != null)
            {
                throw new ValidationFailed(error);
            }

            Value = v;
            IsValid = true;
        }

        public static implicit operator int(StreamReadLength @this)
        {
            return @this.Value;
        }

        public override string ToString()
        {
            return Value.ToString();
        }
    }
}
