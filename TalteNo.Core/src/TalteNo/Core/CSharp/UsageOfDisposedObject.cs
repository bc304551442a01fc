namespace TalteNo.Core.CSharp
{
    /// <summary>
    /// A member of an object was used after the object had been disposed.
    /// </summary>
    public class UsageOfDisposedObject : FunctionExecutionError
    {
        public UsageOfDisposedObject(string objectName) : base("Object " + objectName + " is used after disposal.")
        {
        }
    }
}
