/*
 * Exception carrying the file path that blocked an operation, with that path also written into its
 * message.
 */
using System;
using TalteNo.Core.CSharp;

namespace TalteNo.Core.IO
{
    public class ConflictingFile : FunctionException
    {
        public Path Path { get; }

        public ConflictingFile(Path path, Exception inner = null) : base(string.Format("Cannot finish operation due to conflicting file at '{0}'.", path), inner)
        {
            Path = path;
        }
    }
}
