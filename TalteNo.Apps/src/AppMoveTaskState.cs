/*
 * Mutable state of a move task: its id, whether it has finished, and an optional error.
 */
using TalteNo.Core.CSharp;

namespace TalteNo.Apps
{
    public class AppMoveTaskState
    {
        public int Id;

        public bool HasFinished;
        public AppMoveTaskError? Error;
    }
}
