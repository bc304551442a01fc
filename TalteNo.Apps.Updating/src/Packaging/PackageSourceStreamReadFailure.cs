/*
 * Exception type derived from FunctionException that carries only an optional inner exception.
 */
using TalteNo.Core.CSharp;
using System;

namespace TalteNo.Apps.Updating.Packaging
{
    public class PackageSourceStreamReadFailure : FunctionException
    {
        public PackageSourceStreamReadFailure(Exception inner = null)
               : base("", inner)
        {
        }
    }
}
