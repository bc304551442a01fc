/*
 * Lists deprecated metadata file paths for an app, with no error handlers.
 */
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    public delegate Core.CSharp.ImmutableArray<Core.IO.Path> GetAppMetaDataDeprecatedFilePathsDelegate(App app);
}
