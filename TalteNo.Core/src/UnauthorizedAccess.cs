/*
 * Signals denied file-system access, carrying a fixed message and an optional inner exception.
 */
using System;
using TalteNo.Core.CSharp;

namespace TalteNo.Core.IO
{
    public class UnauthorizedAccess : FunctionException
    {
        public UnauthorizedAccess(Exception inner = null)
            : base("Unauthorized access to file system region.", inner)
        {
        }
    }
}
