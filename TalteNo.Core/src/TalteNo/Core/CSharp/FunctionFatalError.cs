using System;

namespace TalteNo.Core.CSharp
{
    /// <summary>
    /// A function failed in a way its caller can't handle; the cause is the inner exception.
    /// </summary>
    public class FunctionFatalError : Exception
    {
        public FunctionFatalError(Exception inner) : base("Function finished with fatal error.", inner)
        {
        }
    }
}
