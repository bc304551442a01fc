/*
 * Exception reporting a missing file; it stores the path, quotes it in the message and can wrap an
 * inner exception.
 */
using TalteNo.Core.CSharp;
using System;

namespace TalteNo.Core.IO {

    public class NotExistingFile : FunctionException {
        public Path Path {
            get;
        }

        public NotExistingFile(Path path, Exception inner = null) : base(
            $"File doesn't exist at '{path}'.",
            inner) {
            Path = path;
        }
    }
}
