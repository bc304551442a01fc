/*
 * Wraps a password string that must be non-null and non-empty, checked once in the constructor,
 * and converts implicitly back to a plain string.
 */
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Remote
{
    public struct AppRemoteZipUnpackPassword : IValidatedStruct
    { 
        public static string Validate(string value)
        {
            // Only the exact empty string is rejected. Null is stopped earlier by Arg.IsNotNull,
            // and whitespace-only values pass.
            if (value == string.Empty)
            {
                return "Value cannot be empty.";
            }
            return null;
        }
        
        public string Value { get; }

        public bool IsValid { get; }

        /// <param name="v">Value cannot be null.</param>
        public AppRemoteZipUnpackPassword(string v)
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
        /// For default(AppRemoteZipUnpackPassword), which skips the constructor, Value is null, so
        /// this conversion returns null.
        /// </summary>
        public static implicit operator string(AppRemoteZipUnpackPassword @this)
        {
            return @this.Value;
        }
        
        public override string ToString()
        {
            return Value.ToString();
        }
    }
}
