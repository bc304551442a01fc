/*
 * Validated app-relative path string. Validate first runs TalteNo.Core.IO.Path.Validate and
 * returns its message if there is one. It then rejects a leading slash and any "../" sequence. The
 * constructor checks v with Arg.IsNotNull and throws ValidationFailed on any message, so only a
 * value that passes every check gets IsValid set.
 */
using System;
using TalteNo.Core.CSharp;

namespace TalteNo.Apps
{
    public struct AppPath : IValidatedStruct
    {
        public static string Validate(string value)
        {
            {
                // The general path rules come first; their message is returned as is, before the
                // app-specific checks below.
                string validationError = TalteNo.Core.IO.Path.Validate(value);

                if (validationError != null)
                {
                    return validationError;
                }
            };
            // Example: "/bin/app" is rejected here, while "bin/app" moves on to the next check.
            if (value.StartsWith("/"))
            {
                return "Value cannot start with a slash.";
            }
            // Example: "data/../x" contains "../" and is rejected.
            if (value.Contains("../"))
            {
                return "Value cannot contain parent directory redirections.";
            }

            return null;
        }

        public string Value { get; }

        public bool IsValid { get; }

        public AppPath(string v)
        {
            this = default(AppPath);

            Arg.IsNotNull(v, nameof(v));
            {
                string validationError = Validate(v);
                if (validationError != null)
                {
                    throw new ValidationFailed(validationError);
                }
            }
            Value = v;
            IsValid = true;
        }

        /// <summary>
        /// Lets an AppPath be passed where a string is expected; a default instance yields null.
        /// </summary>
        public static implicit operator string(AppPath @this)
        {
            return @this.Value;
        }

        public override string ToString()
        {
            return Value.ToString();
        }
    }
}
