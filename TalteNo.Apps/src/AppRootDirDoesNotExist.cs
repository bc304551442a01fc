/*
 * Exception reporting that an app's root directory does not exist, with an optional inner
 * exception.
 */
using System;
using TalteNo.Core.CSharp;

namespace TalteNo.Apps
{
    public class AppRootDirDoesNotExist : FunctionException
    {
        public AppRootDirDoesNotExist(Exception inner = null) : base("App root dir doesn't exist.", inner)
        {
        }
    }
}
