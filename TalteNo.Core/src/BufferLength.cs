using TalteNo.Core.CSharp;

namespace TalteNo.Core.IO
{
    /// <summary>
    /// Describes buffer length - amount of elements in buffer beginning from Offset.
    /// </summary>
    public struct BufferLength : IValidatedStruct
    {
        /// <summary>
        /// Validates value.
        /// </summary>
        /// <returns>
        /// Null if value is valid, error message if value is invalid.
        /// </returns>
        public static string Validate(int value)
        {
            // Zero is rejected, so every valid Buffer covers at least one element.
            if (value <= 0)
            {
                return "Value cannot be less or equal to zero.";
            }

            return null;
        }

        public int Value{ get; }
        
        public bool IsValid { get; }

        public BufferLength(int v) : this()
        {
            string validationResult = Validate(v);
            if (validationResult != null)
            {
                throw new ValidationFailed(validationResult);
            }

            Value = v;
            // A default(BufferLength) skips this constructor, leaving Value 0 and IsValid false.
            IsValid = true;
        }
        
        /// <summary>
        /// Converts this object to int.
        /// </summary>
        /// <returns>This object encapsulated int.</returns>
        public static implicit operator int(BufferLength @this)
        {
            // Implicit, so a BufferLength can size an array directly, as in Buffer.CreateOfLength.
            return @this.Value;
        }

        public override string ToString()
        {
            return Value.ToString();
        }
    }
}
