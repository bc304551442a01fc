using System;

namespace TalteNo.Core.CSharp
{
    /// <summary>
    /// Handles an expected exception of a function; what it returns becomes the function's result.
    /// </summary>
    public delegate object HandleExceptionAndReturnDelegate<in T>(T exception);
}
