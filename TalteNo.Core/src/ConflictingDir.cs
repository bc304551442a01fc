/*
 * Exception carrying the directory path that blocked an operation, with that path also written
 * into its message.
 */
using System;
using TalteNo.Core.CSharp;

namespace TalteNo.Core.IO
{
    public class ConflictingDir : FunctionException
    {
        public Path Path { get; }

        public ConflictingDir(Path path, Exception inner = null) : base(string.Format("Cannot finish operation due to conflicting directory at '{0}'.", path), inner)
        {
            Path = path;
        }
    }
}
