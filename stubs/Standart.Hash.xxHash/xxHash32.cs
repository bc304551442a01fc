// Stand-in for the Standart.Hash.xxHash package, which is not served here: the two members the
// program calls, handing on to System.IO.Hashing's XxHash32.
using System;
using System.IO;
using System.IO.Hashing;

namespace Standart.Hash.xxHash
{
    public static class xxHash32
    {
        public static uint ComputeHash(byte[] buffer, int length, uint seed)
        {
            return XxHash32.HashToUInt32(new ReadOnlySpan<byte>(buffer, 0, length), unchecked((int) seed));
        }

        public static uint ComputeHash(Stream stream, int bufferSize, uint seed)
        {
            var hash = new XxHash32(unchecked((int) seed));
            byte[] buffer = new byte[bufferSize];
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                hash.Append(new ReadOnlySpan<byte>(buffer, 0, read));
            }

            return hash.GetCurrentHashAsUInt32();
        }
    }
}
