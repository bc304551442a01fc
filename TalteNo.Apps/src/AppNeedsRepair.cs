/*
 * Exception reporting that an app needs repair, with an optional inner cause.
 */
using System;
using TalteNo.Core.CSharp;

namespace TalteNo.Apps
{
    public class AppNeedsRepair : FunctionException
    {
        public AppNeedsRepair(Exception inner = null) : base("App needs repair.", inner)
        {
        }
    }
}
