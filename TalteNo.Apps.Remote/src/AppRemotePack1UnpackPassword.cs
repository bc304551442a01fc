/*
 * Wraps a Pack1 unpack password string as a validated struct. The constructor accepts the string
 * only if it passes Arg.IsNotNull and then Validate, which refuses an empty string. The value can
 * then be read through Value or the implicit conversion to string.
 */
namespace TalteNo.Apps.Remote
{
    using TalteNo.Core.CSharp;
    using TalteNo.Core;

    public struct AppRemotePack1UnpackPassword : IValidatedStruct
    {
        public static string Validate(string value)
        {
            // Only the exact empty string is refused. A value such as " " passes. Null is stopped
            // earlier by Arg.IsNotNull in the constructor, because this method itself returns null
            // for null input.
            if (value == string.Empty)
            {
                return "Value cannot be empty.";
            }

            return null;
        }

        public string Value { get; }

        public bool IsValid { get; }

        public AppRemotePack1UnpackPassword(string v)
            : this()
        {
            Arg.IsNotNull(v, nameof(v));

            string errorMessage = Validate(v);

            if (errorMessage != null)
            {
                throw new ValidationFailed(errorMessage);
            }

            Value = v;
            IsValid = true;
        }

        /// <summary>
        /// Lets a password be passed wherever a string is expected. It returns Value unchanged.
        /// </summary>
        public static implicit operator string(AppRemotePack1UnpackPassword @this)
        {
            return @this.Value;
        }

        public override string ToString()
        {
            return Value.ToString();
        }
    }
}
