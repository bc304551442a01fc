using System;
using TalteNo.Core.CSharp;

namespace TalteNo.Core
{
    /// <summary>
    /// Describes timeout - timespan that cannot be negative or zero length.
    /// </summary>
    public struct Timeout : IValidatedStruct
    {
        /// <summary>
        /// Validates value.
        /// </summary>
        /// <returns>
        /// Null if value is valid, error message if value is invalid.
        /// </returns>
        public static string Validate(TimeSpan value)
        {
            // Ticks are compared, so even a one-tick span is valid, while TimeSpan.Zero and every
            // negative span are rejected.
            if (value.Ticks <= 0)
            {
                return "Value cannot be negative or zero.";
            }

            return null;
        }

        public TimeSpan Value { get; }

        public bool IsValid { get; }

        public Timeout(TimeSpan v) : this()
        {
            string validationResult = Validate(v);
            if (validationResult != null)
            {
                throw new ValidationFailed(validationResult);
            }

            Value = v;
            // A default(Timeout) skips this constructor and holds TimeSpan.Zero with IsValid
            // false.
            IsValid = true;
        }

        /// <summary>
        /// Converts this object to TimeSpan.
        /// </summary>
        /// <returns>This object encapsulated TimeSpan.</returns>
        public static implicit operator TimeSpan(Timeout @this)
        {
            // Lets a Timeout be passed wherever a TimeSpan is expected.
            return @this.Value;
        }

        public override string ToString()
        {
            return Value.ToString();
        }
    }
}
