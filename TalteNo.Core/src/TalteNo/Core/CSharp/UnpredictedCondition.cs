namespace TalteNo.Core.CSharp
{
    /// <summary>
    /// A condition that the code holds for certain turned out false.
    /// </summary>
    public class UnpredictedCondition : FunctionExecutionError
    {
        public UnpredictedCondition(string message) : base(message)
        {
        }
    }
}
