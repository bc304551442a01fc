using TalteNo.Core.CSharp;

namespace TalteNo.Core.IO
{
    /// <summary>
    /// A temporary directory.
    /// </summary>
    public interface ITempDir : IBaseDisposable
    {
        Path Path { get; }
    }
}
