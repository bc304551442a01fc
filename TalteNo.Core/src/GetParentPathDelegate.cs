using System;
using TalteNo.Core.CSharp;

namespace TalteNo.Core.IO
{
    /// <summary>
    /// Delegate of <see cref="GetParentPath"/>.
    /// </summary>
    public delegate Path? GetParentPathDelegate(
        Path path);
}
