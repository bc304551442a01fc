using System;

namespace TalteNo.Apps
{
    /// <summary>
    /// is thrown when unauthorized access to app new root dir occured.
    /// </summary>
    public class UnauthorizedAccessToAppNewRootDir : Core.CSharp.FunctionException
    {
        /// <summary>
        /// Thrown with an optional inner exception that keeps the cause.
        /// </summary>
        public UnauthorizedAccessToAppNewRootDir(Exception inner = null)
            : base("Unauthorized access to app new root dir.", inner)
        {
        }
    }
}
