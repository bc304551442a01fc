using System;
using TalteNo.Core.CSharp;

namespace TalteNo.Core.IO
{
    /// <summary>
    /// Raised when a file is already held open by another handle that shares nothing.
    /// </summary>
    public class FileAlreadyInUse : FunctionException
    {
        public Path Path { get; }

        public FileAlreadyInUse(Path path, Exception inner = null) : base($"File at '{path}' is already in use.", inner)
        {
            Path = path;
        }
    }
}
