namespace TalteNo.Core.CSharp
{
    /// <summary>
    /// A struct whose constructor validates its value; default(T) has IsValid false.
    /// </summary>
    public interface IValidatedStruct
    {
        bool IsValid { get; }
    }
}
