/*
 * Exception raised when a patch file could not be applied to an app file; it keeps the app, the
 * app-relative path and the patch path for handlers.
 */
using System;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    /// <summary>
    /// App file patching failure exception.
    /// </summary>
    public class AppFilePatchingFailure : FunctionException
    {
        /// <summary>
        /// The message names both paths; inner is optional and may be null.
        /// </summary>
        public AppFilePatchingFailure(
            App app,
            AppPath path,
            Path patchFilePath,
            Exception inner = null) : base($"Patching '{path}' with '{patchFilePath}' failed.", inner)
        {
            App = app;
            Path = path;
            PatchFilePath = patchFilePath;
        }
        public App App { get;  }

        public AppPath Path { get;  }

        public Path PatchFilePath { get;  }
    }
}
