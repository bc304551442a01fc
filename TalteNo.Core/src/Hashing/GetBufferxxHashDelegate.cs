using System;
using TalteNo.Core.CSharp;

namespace TalteNo.Core.IO.Hashing
{
    /// <summary>
    /// Delegate of <see cref="GetBufferxxHash"/>.
    /// </summary>
    public delegate Hash GetBufferxxHashDelegate(
        Buffer<byte> buffer,
            xxHashSeed seed);
}
