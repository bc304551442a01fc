using System;

namespace TalteNo.Apps
{
    /// <summary>
    /// is thrown when unauthorized access to app root dir occured.
    /// </summary>
    public class UnauthorizedAccessToAppRootDir : Core.CSharp.FunctionException
    {
        /// <summary>
        /// Several actions map UnauthorizedAccess to this type so callers see a single type.
        /// </summary>
        public UnauthorizedAccessToAppRootDir(Exception inner = null)
            : base("Unauthorized access to app root dir.", inner)
        {
        }
    }
}
