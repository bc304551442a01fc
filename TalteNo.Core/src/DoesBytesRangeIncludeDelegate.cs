using System;
using TalteNo.Core.CSharp;

namespace TalteNo.Core.IO
{
    /// <summary>
    /// Delegate of <see cref="DoesBytesRangeInclude"/>.
    /// </summary>
    public delegate bool DoesBytesRangeIncludeDelegate(
        BytesRange range,
        BytesCount position);
}
