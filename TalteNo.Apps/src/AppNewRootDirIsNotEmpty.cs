/*
 * Exception raised when the new root directory for an app is not empty, with an optional cause.
 */
using System;
using TalteNo.Core.CSharp;

namespace TalteNo.Apps
{
    public class AppNewRootDirIsNotEmpty : FunctionException
    {
        public AppNewRootDirIsNotEmpty(Exception inner = null) : base("App new root dir is not empty.", inner)
        {
        }
    }
}
