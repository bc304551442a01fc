/*
 * Signature for creating the listed AppPath directories for an app version, with an optional
 * UnauthorizedAccess handler.
 */
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps.Updating
{
    public delegate object CreateAppDirsDelegate(
        App app, AppVersionId versionId, ImmutableArray<AppPath> dirs,
        HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess = null);
}
