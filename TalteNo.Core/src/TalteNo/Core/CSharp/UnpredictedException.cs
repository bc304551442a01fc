using System;

namespace TalteNo.Core.CSharp
{
    /// <summary>
    /// An exception that the code holds can't happen at that point.
    /// </summary>
    public class UnpredictedException : FunctionExecutionError
    {
        public UnpredictedException(Exception inner) : base("Unpredicted exception.", inner)
        {
        }
    }
}
