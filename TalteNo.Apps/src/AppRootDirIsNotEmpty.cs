/*
 * Exception reporting that an app's root directory is not empty, with an optional inner exception.
 */
using System;
using TalteNo.Core.CSharp;

namespace TalteNo.Apps
{
    public class AppRootDirIsNotEmpty : FunctionException
    {
        public AppRootDirIsNotEmpty(Exception inner = null) : base("App root dir is not empty.", inner)
        {
        }
    }
}
