/*
 * Wraps a license secret string. The constructor checks it with Arg.IsNotNull, and Validate
 * accepts every other value, including the empty string.
 */
using TalteNo.Core.CSharp;

namespace TalteNo.Apps
{
    public struct AppLicenseSecret : IValidatedStruct
    {
        /// <summary>
        /// Returns null for every value, so the constructor's ValidationFailed branch is never
        /// taken.
        /// </summary>
        public static string Validate(string value)
        {
            return null;
        }

        public string Value { get; }

        public bool IsValid { get; }

        public AppLicenseSecret(string v)
        {
            this = default(AppLicenseSecret);

            Arg.IsNotNull(v, nameof(v));
            {
                string validationError = Validate(v);
                if (validationError != null)
                {
                    throw new ValidationFailed(validationError);
                }
            }
            Value = v;
            // Set after Value is stored, so a default instance stays invalid.
            IsValid = true;
        }

        /// <summary>
        /// Lets the secret be used directly as a string; a default instance gives null.
        /// </summary>
        public static implicit operator string(AppLicenseSecret @this)
        {
            return @this.Value;
        }

        public override string ToString()
        {
            return Value.ToString();
        }
    }
}
