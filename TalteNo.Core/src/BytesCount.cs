using TalteNo.Core.CSharp;

namespace TalteNo.Core.IO
{
    /// <summary>
    /// Describes bytes count. In value cannot be less than zero.
    /// </summary>
    public struct BytesCount : IValidatedStruct
    {
        /// <summary>
        /// Validates value.
        /// </summary>
        /// <returns>Null if value is valid, error message if value is invalid.</returns>
        public static string Validate(long value)
        {
            // Zero is valid. A long holds counts beyond int range, such as large file sizes.
            if (value < 0)
            {
                return "Value cannot be less than zero.";
            }

            return null;
        }

        public static BytesCount operator +(BytesCount a, BytesCount b)
        {
            // In an unchecked context, long.MaxValue plus 1 wraps negative and is then rejected
            // with ValidationFailed.
            return new BytesCount(a.Value + b.Value);
        }

        public static BytesCount operator -(BytesCount a, BytesCount b)
        {
            // A result below zero throws ValidationFailed: 5 - 8 fails rather than producing -3.
            return new BytesCount(a.Value - b.Value);
        }

        public long Value { get; }

        public bool IsValid { get; }

        public BytesCount(long v) : this()
        {
            string validationResult = Validate(v);
            if (validationResult != null)
            {
                throw new ValidationFailed(validationResult);
            }

            Value = v;
            IsValid = true;
        }

        /// <summary>
        /// Converts this object to long.
        /// </summary>
        /// <returns>This object encapsulated long.</returns>
        public static implicit operator long(BytesCount @this)
        {
            return @this.Value;
        }

        public override string ToString()
        {
            return Value.ToString();
        }
    }
}
