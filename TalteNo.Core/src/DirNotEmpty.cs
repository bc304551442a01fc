using System;
using TalteNo.Core.CSharp;

namespace TalteNo.Core.IO
{
    public class DirNotEmpty : FunctionException
    {
        /// <summary>
        /// Keeps the directory so handlers need not parse the message.
        /// </summary>
        public Path Path { get; }

        /// <summary>
        /// The message embeds the path through String.Format; inner, when given, goes to the base
        /// constructor.
        /// </summary>
        public DirNotEmpty(Path path, Exception inner = null)
            : base(String.Format("Cannot finish operation due to not empty directory at '{0}'.", path), inner)
        {
            Path = path;
        }
    }
}
