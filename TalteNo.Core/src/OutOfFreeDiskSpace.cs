/*
 * FunctionException subtype with a blank message that carries only an optional inner exception.
 */
using TalteNo.Core.CSharp;
using System;

namespace TalteNo.Core.IO {

    public class OutOfFreeDiskSpace : FunctionException {
        public OutOfFreeDiskSpace(Exception inner = null) : base("", inner) { }
    }
}
