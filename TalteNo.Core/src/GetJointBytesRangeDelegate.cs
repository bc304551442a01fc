using System;
using TalteNo.Core.CSharp;

namespace TalteNo.Core.IO
{
    /// <summary>
    /// Delegate of <see cref="GetJointBytesRange"/>.
    /// </summary>
    public delegate BytesRange? GetJointBytesRangeDelegate(
        BytesRange range,
        BytesRange other);
}
