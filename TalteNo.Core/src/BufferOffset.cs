using TalteNo.Core.CSharp;

namespace TalteNo.Core.IO
{
    /// <summary>
    /// Describes buffer offset - index of first element.
    /// </summary>
    public struct BufferOffset : IValidatedStruct
    {
        /// <summary>
        /// Validates value.
        /// </summary>
        /// <returns>
        /// Null if value is valid, error message if value is invalid.
        /// </returns>
        public static string Validate(int value)
        {
            // Zero is allowed, unlike BufferLength; the upper bound depends on the array and is
            // checked in Buffer.Validate.
            if (value < 0)
            {
                return "Value cannot be less than zero.";
            }

            return null;
        }

        public int Value{ get; }

        public bool IsValid { get; }

        public BufferOffset(int v) : this()
        {
            string validationResult = Validate(v);
            if (validationResult != null)
            {
                throw new ValidationFailed(validationResult);
            }

            Value = v;
            // A default(BufferOffset) also holds 0, but with IsValid false, because it never runs
            // this constructor.
            IsValid = true;
        }
        
        /// <summary>
        /// Converts this object to int.
        /// </summary>
        /// <returns>This object encapsulated int.</returns>
        public static implicit operator int(BufferOffset @this)
        {
            // Lets an offset be used directly in int index arithmetic.
            return @this.Value;
        }

        public override string ToString()
        {
            return Value.ToString();
        }
    }
}
