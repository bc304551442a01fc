/*
 * Function exception for another app root dir conflicting with the app root dir; it carries an
 * optional inner exception.
 */
namespace TalteNo.Apps
{
    using System;
    
    public class OtherAppRootDirIsConflictingWithAppRootDir
        : TalteNo.Core.CSharp.FunctionException
    {


        public OtherAppRootDirIsConflictingWithAppRootDir(Exception inner = null)
            : base("Other app root dir is conflicting with app root dir.", inner)
        {

        }
    }
}
