/*
 * Holds hash bytes as an immutable array. Validate accepts any array, so every constructed Hash is
 * valid and only default(Hash) reports IsValid false.
 */
using TalteNo.Core.CSharp;
using System;
using System.Linq;

namespace TalteNo.Core.IO.Hashing
{
    public struct Hash : IValidatedStruct
    {
        public static string Validate(ImmutableArray<byte> value)
        {
            return null;
        }

        /// <summary>
        /// Writes each byte as two hex digits in reverse order, lowercases the text and drops
        /// leading zeros, so bytes 0A 00 B1 02 become 02b1000a and then 2b1000a. On a little-endian
        /// machine the reversal puts BitConverter's output in most-significant-first order.
        /// </summary>
        public string BytesAsString
        {
            get
            {
                var arr = Value.Select(b =>
                {
                    var hex = b.ToString("X2");
                    return hex;
                }).Reverse();

                var hash = string.Join("", arr.ToArray()).ToLower().TrimStart('0');

                return hash;
            }
        }

        public ImmutableArray<byte> Value { get; }

        public bool IsValid { get; }

        public Hash(ImmutableArray<byte> v)
        {
            this = default(Hash);

            var error = Validate(v);

            if (error != null)
            {
                throw new ValidationFailed(error);
            }

            Value = v;
            IsValid = true;
        }

        public static implicit operator ImmutableArray<byte>(Hash @this)
        {
            return @this.Value;
        }

        public override string ToString()
        {
            return Value.ToString();
        }
    }
}
