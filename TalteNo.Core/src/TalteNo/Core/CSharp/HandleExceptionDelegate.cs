using System;

namespace TalteNo.Core.CSharp
{
    /// <summary>
    /// Handles an expected exception of a function that returns nothing.
    /// </summary>
    public delegate void HandleExceptionDelegate<in T>(T exception);
}
