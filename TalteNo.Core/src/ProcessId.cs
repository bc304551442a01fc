/*
 * Wraps an int process identifier. Validate accepts every int, so construction never throws, and
 * IsValid is false only on a default-initialized value.
 */
using TalteNo.Core.CSharp;

namespace TalteNo.Core.IO {

    public struct ProcessId : IValidatedStruct {
        public static string Validate(int value) {
            return null;
        }

        public int Value {
            get;
        }

        public bool IsValid {
            get;
        }

        public ProcessId(int v) {
            var validationError = Validate(v);
            if (validationError != null) {
                throw new ValidationFailed(validationError);
            }
            Value = v;
            IsValid = true;
        }

        /// <summary>
        /// Lets a ProcessId be passed wherever an int is expected.
        /// </summary>
        public static implicit operator int(ProcessId @this) {
            return @this.Value;
        }

        public override string ToString() {
            return Value.ToString();
        }
    }
}
