/*
 * Exception raised when the native turbopatch call returns a nonzero code. It keeps the target
 * path, the diff path and that code, and puts all three into its message.
 */
using System;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.LibTurboPatch
{
    public class FilePatchingFailure : FunctionException
    {
        public Path Path { get; }
        public Path DiffPath { get; }
        public int ErrorCode { get; }

        public FilePatchingFailure(Path path, Path diffPath, int errorCode, Exception inner = null)
            : base(
                $"turbopatch patching '{path}' with '{diffPath}' resulted in error code: {errorCode}",
                inner)
        {
            Path = path;
            DiffPath = diffPath;
            ErrorCode = errorCode;
        }
    }
}
