/*
 * Returns a Core.IO.Hashing.Hash of one app file, with optional handlers for access denial and for
 * a missing file.
 */
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;
using TalteNo.Core.IO.Hashing;

namespace TalteNo.Apps
{
    public delegate Core.IO.Hashing.Hash GetAppFilexxHashDelegate(App app, AppPath path, HandleExceptionAndReturnDelegate<UnauthorizedAccess> onUnauthorizedAccess = null, HandleExceptionAndReturnDelegate<NotExistingAppFile> onNotExistingAppFile = null);
}
