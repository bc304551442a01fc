/*
 * Wraps a positive integer version number, rejecting zero and negatives at construction. It
 * converts implicitly back to int, so versions compare with ordinary operators.
 */
using TalteNo.Core;
using TalteNo.Core.CSharp;

namespace TalteNo.Apps
{
    public struct AppVersionId : IValidatedStruct
    {
        public static string Validate(int value)
        {
            // Example: 0 or -1 returns the message and the constructor throws; 1 passes.
            if (value <= 0)
            {
                return "Value must equal to 1 or higher.";
            }

            return null;
        }

        public int Value { get; }
        public bool IsValid { get; }

        public AppVersionId(int v)
        {
            string e = Validate(v);

            if (e != null)
            {
                throw new ValidationFailed(e);
            }

            Value = v;

            IsValid = true;
        }

        public static implicit operator int(AppVersionId @this)
        {
            return @this.Value;
        }

        public override string ToString()
        {
            return Value.ToString();
        }
    }
}
