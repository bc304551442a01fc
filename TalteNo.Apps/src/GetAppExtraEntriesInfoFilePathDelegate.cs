/*
 * Gives the path of the app's extra entries info file from the app alone.
 */
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    public delegate Core.IO.Path GetAppExtraEntriesInfoFilePathDelegate(App app);
}
