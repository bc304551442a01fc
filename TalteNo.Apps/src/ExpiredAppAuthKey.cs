/*
 * A FunctionException subtype that lets callers catch this case by type.
 */
using System;
using TalteNo.Core.CSharp;

namespace TalteNo.Apps
{
    public class ExpiredAppAuthKey : FunctionException
    {
        public ExpiredAppAuthKey(Exception inner = null) : base("", inner)
        {
        }
    }
}
