/*
 * Signature for applying a list of FileUpdateStrategy entries to an app's files within an
 * UpdateAppContext, reporting UpdateAppProgress and observing a cancellation token.
 */
using System.Threading;
using TalteNo.Apps.Updating.Strategy;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps.Updating
{
    /// <summary>
    /// Its seven optional handlers include UpdateAppFailure and OutOfFreeDiskSpace.
    /// AppRemoteVersionNotFound is referenced by its Remote-qualified name.
    /// </summary>
    public delegate object UpdateAppFilesDelegate(
        UpdateAppContext context, ImmutableArray<FileUpdateStrategy> strategy,
        ReportProgressDelegate<UpdateAppProgress> reportProgress,
        CancellationToken cancellationToken,
        HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess = null,
        HandleExceptionDelegate<UpdateAppFailure> onUpdateAppFailure = null,
        HandleExceptionDelegate<OutOfFreeDiskSpace> onOutOfFreeDiskSpace = null,
        HandleExceptionDelegate<Remote.AppRemoteVersionNotFound> onAppRemoteVersionNotFound = null,
        HandleExceptionDelegate<InvalidAppPassword> onInvalidAppPassword = null,
        HandleExceptionDelegate<InvalidAppAuthKey> onInvalidAppAuthKey = null,
        HandleExceptionDelegate<ExpiredAppAuthKey> onExpiredAppAuthKey = null);
}
