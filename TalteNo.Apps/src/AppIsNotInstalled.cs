/*
 * Exception for an app that is not installed; it passes an empty message to FunctionException,
 * plus an optional inner exception.
 */
using System;
using TalteNo.Core.CSharp;

namespace TalteNo.Apps
{
    public class AppIsNotInstalled : FunctionException
    {
        public AppIsNotInstalled(Exception inner = null) : base("", inner)
        {
        }
    }
}
