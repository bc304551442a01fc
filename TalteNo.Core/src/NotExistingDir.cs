/*
 * Exception reporting a missing directory; it stores the path, quotes it in the message and can
 * wrap an inner cause.
 */
using TalteNo.Core.CSharp;
using System;

namespace TalteNo.Core.IO {

    public class NotExistingDir : FunctionException {
        public Path Path {
            get;
        }

        public NotExistingDir(Path path, Exception inner = null) : base(
            $"Directory doesn't exist at '{path}'.", inner) {
            Path = path;
        }
    }
}
