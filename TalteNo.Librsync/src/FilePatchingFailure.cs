using TalteNo.Core;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;
using System;

namespace TalteNo.Librsync
{
    /// <summary>
    /// Indicates that a file patching failed due to an internal librsync error.
    /// </summary>
    public class FilePatchingFailure : FunctionException
    {
        /// <summary>
        /// An original file path.
        /// </summary>
        public Path Path { get; }

        /// <summary>
        /// A diff file path.
        /// </summary>
        public Path DiffPath { get; }

        /// <summary>
        /// A path where the output was to be written.
        /// </summary>
        public Path TargetPath { get; }

        /// <summary>
        /// An internal librsync error code.
        /// </summary>
        public int ErrorCode { get; }

        /// <summary>
        /// Raised when rs_rdiff_patch returns a non-zero code. Execute checks that the inputs exist
        /// and that the target is free before the native call, so this failure means the native
        /// patch itself failed.
        /// </summary>
        public FilePatchingFailure(Path path, Path diffPath, Path targetPath, int errorCode, Exception inner = null) : base(
            $"librsync patching '{path}' with '{diffPath}' to '{targetPath}' resulted in error code: {errorCode}",
            inner)
        {
            Path = path;
            DiffPath = diffPath;
            TargetPath = targetPath;
            ErrorCode = errorCode;
        }
    }
}
