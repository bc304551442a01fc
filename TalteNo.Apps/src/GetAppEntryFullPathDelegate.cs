/*
 * Maps an app and an AppPath to a full Core.IO.Path, taking no error handlers.
 */
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    public delegate Core.IO.Path GetAppEntryFullPathDelegate(App app, AppPath path);
}
