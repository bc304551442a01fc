/*
 * Validated path string that uses forward slashes only and converts implicitly to string, so it
 * can go straight to file system calls.
 */
using TalteNo.Core.CSharp;

namespace TalteNo.Core.IO {

    public struct Path : IValidatedStruct {
        /// <summary>
        /// Returns the first rule broken, or null. For example, "a/b" passes, while "", "a\b",
        /// "a//b" and "a/" each fail, and a lone "/" fails as a trailing slash.
        /// </summary>
        public static string Validate(string value) {
            if (value == string.Empty) {
                return "Value cannot empty.";
            }
            if (value.Contains("\\")) {
                return "Value cannot contain backward slashes.";
            }
            if (value.Contains("//")) {
                return "Value cannot contain multiple forward slashes, placed next to each other.";
            }
            if (value.EndsWith("/")) {
                return "Value cannot end with a slash.";
            }
            return null;
        }

        public string Value {
            get;
        }

        public bool IsValid {
            get;
        }

        public Path(string v) {
            // Null is rejected here, before Validate, which calls string methods on the value.
            Arg.IsNotNull(v, nameof(v));
            var validationError = Validate(v);
            if (validationError != null) {
                throw new ValidationFailed(validationError);
            }
            Value = v;
            IsValid = true;
        }

        public static implicit operator string(Path @this) {
            return @this.Value;
        }

        public override string ToString() {
            return Value.ToString();
        }
    }
}
