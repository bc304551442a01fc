using System;
using TalteNo.Core.CSharp;

namespace TalteNo.Core.IO
{
    /// <summary>
    /// Delegate of <see cref="CombinePath"/>.
    /// </summary>
    public delegate Path CombinePathDelegate(
        Path first,
        Path second);
}
