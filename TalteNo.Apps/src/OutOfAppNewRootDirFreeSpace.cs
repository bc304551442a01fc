/*
 * Function exception for running out of free space in the app's new root dir.
 */
namespace TalteNo.Apps
{
    using System;
    
    public class OutOfAppNewRootDirFreeSpace
        : TalteNo.Core.CSharp.FunctionException
    {


        public OutOfAppNewRootDirFreeSpace(Exception inner = null)
            : base("Out of app new root dir free space.", inner)
        {

        }
    }
}
