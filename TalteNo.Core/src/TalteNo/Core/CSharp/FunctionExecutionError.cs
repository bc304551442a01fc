using System;

namespace TalteNo.Core.CSharp
{
    /// <summary>
    /// A function was called in a way it can't run with, such as an invalid argument.
    /// </summary>
    public class FunctionExecutionError : Exception
    {
        public FunctionExecutionError(string message, Exception inner = null) : base(message, inner)
        {
        }
    }
}
