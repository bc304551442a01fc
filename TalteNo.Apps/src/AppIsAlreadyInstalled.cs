/*
 * Exception that reports an app is already installed, optionally wrapping the exception that
 * caused it.
 */
using System;
using TalteNo.Core.CSharp;

namespace TalteNo.Apps
{
    public class AppIsAlreadyInstalled : FunctionException
    {
        public AppIsAlreadyInstalled(Exception inner = null) : base("App is already installed.", inner)
        {
        }
    }
}
