/*
 * Exception for a directory that is not empty; it keeps the offending path, puts it in the message
 * and can wrap an inner cause.
 */
using TalteNo.Core.CSharp;
using System;

namespace TalteNo.Core.IO {

    public class NotEmptyDir : FunctionException {
        public Path Path {
            get;
        }

        public NotEmptyDir(Path path, Exception inner = null) : base(
            $"Cannot finish operation due to not empty directory at '{path}'.",
            inner) {
            Path = path;
        }
    }
}
