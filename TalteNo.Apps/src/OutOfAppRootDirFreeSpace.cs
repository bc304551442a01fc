/*
 * Function exception for running out of free space in the app root dir.
 */
namespace TalteNo.Apps
{
    using System;
    
    public class OutOfAppRootDirFreeSpace
        : TalteNo.Core.CSharp.FunctionException
    {


        public OutOfAppRootDirFreeSpace(Exception inner = null)
            : base("Out of app root dir free space.", inner)
        {

        }
    }
}
