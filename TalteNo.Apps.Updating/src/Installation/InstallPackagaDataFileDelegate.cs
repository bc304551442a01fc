/*
 * Signature for installing a single IPackageDataFile of an app into an InstallState. Progress is
 * reported as object values. Four optional handlers cover unauthorized access, running out of disk
 * space, and invalid or expired auth keys.
 */
using System.Threading;
using TalteNo.Apps.Updating.Packaging;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps.Updating.Installation
{
    public delegate object InstallPackageDataFileDelegate(
        App app, InstallState installState, IPackageDataFile file,
        ReportProgressDelegate<object> reportProgress, CancellationToken cancellationToken,
        HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess = null,
        HandleExceptionDelegate<OutOfFreeDiskSpace> onOutOfFreeDiskSpace = null,
        HandleExceptionDelegate<InvalidAppAuthKey> onInvalidAppAuthKey = null,
        HandleExceptionDelegate<ExpiredAppAuthKey> onExpiredAppAuthKey = null);
}
