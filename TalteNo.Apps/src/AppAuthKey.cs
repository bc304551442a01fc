using TalteNo.Core.CSharp;

namespace TalteNo.Apps
{
    /// <summary>
    /// Represents an app authentication key.
    /// Use this structure to prevent bugs caused by passing data in a wrong order.
    /// </summary>
    public struct AppAuthKey : IValidatedStruct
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
        /// Creates a new instance of an AppAuthKey structure.
        /// </summary>
        public AppAuthKey(string v)
        {
            // Resetting this first means every auto-property is assigned before the constructor
            // returns, as struct rules require.
            this = new AppAuthKey();

            // Null is rejected before validation, so Validate only ever receives a non-null
            // string.
            Arg.IsNotNull(v, nameof(v));

            var validationError = AppAuthKey.Validate(v);
            if (validationError != null)
            {
                throw new ValidationFailed(validationError);
            }

            Value = v;

            // IsValid is true only for instances made through this constructor;
            // default(AppAuthKey) stays invalid with a null Value.
            IsValid = true;
        }

        public static implicit operator string(AppAuthKey @this)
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
