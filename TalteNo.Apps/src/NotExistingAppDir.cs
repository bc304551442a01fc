/*
 * Function exception for a missing app directory that keeps the app and path; app must be
 * non-null, as the message reads app.Path.
 */
namespace TalteNo.Apps
{
    using System;
    
    public class NotExistingAppDir
        : TalteNo.Core.CSharp.FunctionException
    {
        public App App { get; }
        public AppPath Path { get; }

        public NotExistingAppDir(App app, AppPath path, Exception inner = null)
            : base($"Directory doesn't exist at '{path}' (app data location: '{app.Path}').", inner)
        {
            this.App = app;
            this.Path = path;
        }
    }
}
