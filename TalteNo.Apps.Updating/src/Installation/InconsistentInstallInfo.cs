/*
 * Exception type derived from FunctionException whose only data is an optional inner exception.
 */
using TalteNo.Core.CSharp;
using System;

namespace TalteNo.Apps.Updating.Installation
{
    public class InconsistentInstallInfo : FunctionException
    {
        public InconsistentInstallInfo(Exception inner = null)
               : base("", inner)
        {
        }
    }
}
