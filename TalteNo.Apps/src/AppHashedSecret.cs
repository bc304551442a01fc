using TalteNo.Core.CSharp;

namespace TalteNo.Apps
{
    /// <summary>
    /// Represents a content hashed secret in meta data.
    /// Use this structure to prevent bugs caused by passing data in a wrong order.
    /// </summary>
    public struct AppHashedSecret : IValidatedStruct
    {
        /// <summary>
        /// Validates the data stored in the structure.
        /// </summary>
        public static string Validate(string value)
        {
            return null;
        }

        /// <summary>
        /// Gets the stored data.
        /// </summary>
        public string Value { get; }

        /// <summary>
        /// Gets a value indicating whether this instance is valid.
        /// </summary>
        public bool IsValid { get; }

        /// <summary>
        /// Creates a new instance of an AppHashedSecret structure.
        /// </summary>
        public AppHashedSecret(string v)
        {
            // Resetting this first means every auto-property is assigned before the constructor
            // returns, as struct rules require.
            this = new AppHashedSecret();

            // Null is rejected before validation, so Validate only ever receives a non-null
            // string.
            Arg.IsNotNull(v, nameof(v));

            var validationError = AppHashedSecret.Validate(v);
            if (validationError != null)
            {
                throw new ValidationFailed(validationError);
            }

            Value = v;

            // IsValid is true only after the checks pass; a default instance keeps it false and
            // its Value null.
            IsValid = true;
        }

        public static implicit operator string(AppHashedSecret @this)
        {
            return @this.Value;
        }

        public override string ToString()
        {
            // On a default instance Value is null, so this call throws.
            return Value.ToString();
        }
    }
}
