/*
 * Function exception for a missing app file that keeps the app and path; app must be non-null, as
 * the message reads app.Path.
 */
namespace TalteNo.Apps
{
    using System;
    
    public class NotExistingAppFile
        : TalteNo.Core.CSharp.FunctionException
    {
        public App App { get; }
        public AppPath Path { get; }

        public NotExistingAppFile(App app, AppPath path, Exception inner = null)
            : base($"File doesn't exist at '{path}' (app data location: '{app.Path}').", inner)
        {
            this.App = app;
            this.Path = path;
        }
    }
}
