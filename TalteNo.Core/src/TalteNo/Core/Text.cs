using TalteNo.Core.CSharp;

namespace TalteNo.Core
{
    /// <summary>
    /// Describes text.
    /// </summary>
    public struct Text : IValidatedStruct
    {
        /// <summary>
        /// Built through the constructor, so IsValid is true, unlike default(Text), whose Value is
        /// null.
        /// </summary>
        public static readonly Text Empty = new Text(string.Empty);

        /// <summary>
        /// Validates value.
        /// </summary>
        /// <returns>Null if value is valid, error message if value is invalid.</returns>
        public static string Validate(string value)
        {
            // Any string is accepted, including the empty string; the only restriction is the null
            // check in the constructor.
            return null;
        }

        /// <summary>
        /// Informs if text is empty.
        /// </summary>
        /// <returns>True if text is empty, otherwise false.</returns>
        public bool IsEmpty { get => Value == string.Empty; }

        public string Value { get; }

        public bool IsValid { get; }

        public Text(string v) : this()
        {
            Arg.IsNotNull(v, nameof(v));

            string validationResult = Validate(v);
            if (validationResult != null)
            {
                throw new ValidationFailed(validationResult);
            }

            Value = v;
            IsValid = true;
        }
        
        /// <summary>
        /// Converts this object to string.
        /// </summary>
        /// <returns>This object encapsulated string.</returns>
        public static implicit operator string(Text @this)
        {
            // On default(Text) this yields null, because Value was never assigned.
            return @this.Value;
        }
        
        public override string ToString()
        {
            return Value.ToString();
        }
    }
}
