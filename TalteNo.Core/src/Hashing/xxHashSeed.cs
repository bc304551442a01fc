/*
 * Wraps a non-negative int seed, and a negative value makes the constructor throw ValidationFailed
 * with Validate's message. The non-negative rule lets the hashers cast the seed to uint without
 * changing it. default(xxHashSeed) has IsValid false, so Arg.IsValid rejects an unset seed.
 */
using TalteNo.Core.CSharp;

namespace TalteNo.Core.IO.Hashing
{
    /// <summary>
    /// Seed for xxHash.
    /// </summary>
    public struct xxHashSeed : IValidatedStruct
    {
        public static string Validate(int value)
        {
            if (value < 0)
            {
                return "Value cannot be less than zero.";
            }

            return null;
        }

        public int Value { get; }

        public bool IsValid { get; }

        public xxHashSeed(int v)
        {
            this = default(xxHashSeed);

            var error = Validate(v);

            if (error != null)
            {
                throw new ValidationFailed(error);
            }

            Value = v;
            IsValid = true;
        }

        public static implicit operator int(xxHashSeed @this)
        {
            return @this.Value;
        }

        public override string ToString()
        {
            return Value.ToString();
        }
    }
}
