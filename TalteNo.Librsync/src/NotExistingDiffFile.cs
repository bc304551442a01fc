/*
 * Exception raised when the diff file given for patching is missing; Path keeps that diff path for
 * handlers to inspect.
 */
using TalteNo.Core;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;
using System;

namespace TalteNo.Librsync
{
    public class NotExistingDiffFile : FunctionException
    {
        public Path Path { get; }

        public NotExistingDiffFile(Path path, Exception inner = null) : base($"Diff file doesn't exist at '{path}'.",
            inner)
        {
            Path = path;
        }
    }
}
