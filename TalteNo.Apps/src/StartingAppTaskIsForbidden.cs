using TalteNo.Core.CSharp;
using System;

namespace TalteNo.Apps
{
    /// <summary>
    /// is thrown when starting app task is forbidden.
    /// </summary>
    public class StartingAppTaskIsForbidden : FunctionException
    {
        /// <summary>
        /// The message is empty, so any detail comes only from inner.
        /// </summary>
        public StartingAppTaskIsForbidden(Exception inner = null)
            : base("", inner)
        {
        }
    }
}
