namespace TalteNo.Core.CSharp
{
    /// <summary>
    /// A validated struct was given a value that its validation refuses.
    /// </summary>
    public class ValidationFailed : FunctionExecutionError
    {
        public ValidationFailed(string message) : base(message)
        {
        }
    }
}
