using System;

namespace TalteNo.Core.CSharp
{
    /// <summary>
    /// Base of the expected exceptions that a function lets its caller handle.
    /// </summary>
    public class FunctionException : Exception
    {
        public FunctionException(string message, Exception inner = null) : base(message, inner)
        {
        }
    }
}
