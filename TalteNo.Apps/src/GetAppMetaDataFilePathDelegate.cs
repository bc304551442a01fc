/*
 * Gives the app's metadata file path from the app alone, with no handlers.
 */
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    public delegate Core.IO.Path GetAppMetaDataFilePathDelegate(App app);
}
