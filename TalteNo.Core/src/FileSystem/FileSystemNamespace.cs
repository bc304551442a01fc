namespace TalteNo.Core.IO.FileSystem
{
    /// <summary>
    /// Holds the TalteNo.Core.IO.FileSystem namespace that the parts import; its functions are in
    /// TalteNo.Core.IO.
    /// </summary>
    internal static class FileSystemNamespace
    {
    }
}
