/*
 * Signature for installing a whole IPackage of an app into an InstallState, reporting
 * InstallPackageProgress. It takes the same four optional handlers as
 * InstallPackageDataFileDelegate: unauthorized access, out of disk space, and invalid or expired
 * auth key.
 */
using System.Threading;
using TalteNo.Apps.Updating.Packaging;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps.Updating.Installation
{
    public delegate object InstallPackageDelegate(
        App app, InstallState installState, IPackage package,
        ReportProgressDelegate<InstallPackageProgress> reportProgress, CancellationToken cancellationToken,
        HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess = null,
        HandleExceptionDelegate<OutOfFreeDiskSpace> onOutOfFreeDiskSpace = null,
        HandleExceptionDelegate<InvalidAppAuthKey> onInvalidAppAuthKey = null,
        HandleExceptionDelegate<ExpiredAppAuthKey> onExpiredAppAuthKey = null);
}
