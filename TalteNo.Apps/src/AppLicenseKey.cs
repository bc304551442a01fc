/*
 * Wraps a license key string. The constructor checks it with Arg.IsNotNull and Validate rejects
 * the empty string, so any failure throws and leaves no instance marked valid.
 */
using TalteNo.Core.CSharp;

namespace TalteNo.Apps
{
    public struct AppLicenseKey : IValidatedStruct
    {
        public static string Validate(string value)
        {
            // Compares with string.Empty, so a key made only of spaces still passes.
            if (value == string.Empty)
            {
                return "Value cannot be empty.";
            }

            return null;
        }

        public string Value { get; }

        public bool IsValid { get; }

        public AppLicenseKey(string v)
        {
            this = default(AppLicenseKey);

            Arg.IsNotNull(v, nameof(v));
            {
                string validationError = Validate(v);
                if (validationError != null)
                {
                    throw new ValidationFailed(validationError);
                }
            }
            Value = v;
            // Reached only after both checks, so a default instance keeps IsValid false.
            IsValid = true;
        }

        /// <summary>
        /// Lets the key be passed where a string is expected; a default instance yields null.
        /// </summary>
        public static implicit operator string(AppLicenseKey @this)
        {
            return @this.Value;
        }

        public override string ToString()
        {
            return Value.ToString();
        }
    }
}
