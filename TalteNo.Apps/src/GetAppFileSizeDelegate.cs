/*
 * Returns a BytesCount for one app file; the handlers for access denial and for a missing file are
 * both optional and default to null.
 */
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    public delegate BytesCount GetAppFileSizeDelegate(App app, AppPath path,
        HandleExceptionAndReturnDelegate<Core.IO.UnauthorizedAccess> onUnauthorizedAccess = null,
        HandleExceptionAndReturnDelegate<NotExistingAppFile> onNotExistingAppFile = null);
}
