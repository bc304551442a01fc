/*
 * Exception for update failures; passes an empty message and an optional inner exception to its
 * base.
 */
using TalteNo.Core.CSharp;
using System;

namespace TalteNo.Apps.Updating
{
    public class UpdateAppFailure : FunctionException
    {
        public UpdateAppFailure(Exception inner = null) : base("", inner)
        {
        }
    }
}
