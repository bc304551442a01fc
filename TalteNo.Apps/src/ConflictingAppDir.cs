/*
 * Signals that an app operation met a conflicting directory, keeping the app and its relative path
 * for handlers. The message reads app.Path, so app must be non-null.
 */
using TalteNo.Core.CSharp;

namespace TalteNo.Apps
{
    public class ConflictingAppDir : FunctionException
    {
        public App App { get; }
        public AppPath Path { get; }

        public ConflictingAppDir(
            App app,
            AppPath path,
            System.Exception inner = null)
            : base(
                $"Unable to finish operation due to conflicting directory at `{path}` (app data location: '{app.Path}').",
                inner)
        {
            App = app;
            Path = path;
        }
    }
}
