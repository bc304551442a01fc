/*
 * Exception thrown when the diff file given for patching is absent; it records that path and names
 * it in the message.
 */
using System;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.LibTurboPatch
{
    public class NotExistingDiffFile : FunctionException
    {
        public Path Path { get; }
        
        public NotExistingDiffFile(Path path, Exception inner = null)
            : base($"Diff file doesn't exist at '{path}'.", inner)
        {
            Path = path;
        }
    }
}
