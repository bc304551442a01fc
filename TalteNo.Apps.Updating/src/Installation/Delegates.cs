/*
 * Declares the signatures used to install package files. One delegate installs a single file, two
 * schedule and process patch-file tasks, and two copy a package file's bytes either to a path or
 * to a write stream. Each delegate returns object and takes a CancellationToken. Each also takes
 * optional handlers, defaulting to null, for the failure kinds that its step can raise. The
 * install and schedule delegates take the same App, InstallState, progress callback and handler
 * list. The queue delegate takes only the app, the install state, the token and two handlers.
 */
using System.Threading;
using TalteNo.Apps.Updating.Packaging;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps.Updating.Installation
{
    /// <summary>
    /// The file parameter uses the base IPackageFile type, so both data files and patch files match
    /// this signature. Progress is reported as object, not as a byte count.
    /// </summary>
    public delegate object InstallPackageFileDelegate(
        App app,
        InstallState installState,
        IPackageFile file,
        ReportProgressDelegate<object> reportProgress,
        CancellationToken cancellationToken,
        HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess = null,
        HandleExceptionDelegate<OutOfFreeDiskSpace> onOutOfFreeDiskSpace = null,
        HandleExceptionDelegate<InvalidAppAuthKey> onInvalidAppAuthKey = null,
        HandleExceptionDelegate<ExpiredAppAuthKey> onExpiredAppAuthKey = null
    );

    /// <summary>
    /// Takes no file and no progress callback. Its handlers cover unauthorized access and
    /// inconsistent install info, unlike the disk-space and auth-key handlers of the other
    /// installation delegates.
    /// </summary>
    public delegate object ProcessInstallPackagePatchFileTasksQueueDelegate(
        App app,
        InstallState installState,
        CancellationToken cancellationToken,
        HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess = null,
        HandleExceptionDelegate<InconsistentInstallInfo> onInconsistentInstallInfo = null
    );

    /// <summary>
    /// The parameter list matches InstallPackageFileDelegate except that the file is narrowed to
    /// IPackagePatchFile.
    /// </summary>
    public delegate object ScheduleInstallPackagePatchFileTaskDelegate(
        App app,
        InstallState installState,
        IPackagePatchFile file,
        ReportProgressDelegate<object> reportProgress,
        CancellationToken cancellationToken,
        HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess = null,
        HandleExceptionDelegate<OutOfFreeDiskSpace> onOutOfFreeDiskSpace = null,
        HandleExceptionDelegate<InvalidAppAuthKey> onInvalidAppAuthKey = null,
        HandleExceptionDelegate<ExpiredAppAuthKey> onExpiredAppAuthKey = null
    );

    /// <summary>
    /// Writes to a Path, and is the only installation delegate with handlers for a conflicting file
    /// or directory. Progress here is counted in BytesCount, not object.
    /// </summary>
    public delegate object WritePackageFileStreamToFileDelegate(
        IPackageFileStream packageFileStream,
        Path filePath,
        ReportProgressDelegate<BytesCount> reportProgress,
        CancellationToken cancellationToken,
        HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess = null,
        HandleExceptionDelegate<ConflictingFile> onConflictingFile = null,
        HandleExceptionDelegate<ConflictingDir> onConflictingDir = null,
        HandleExceptionDelegate<OutOfFreeDiskSpace> onOutOfFreeDiskSpace = null,
        HandleExceptionDelegate<InvalidAppAuthKey> onInvalidAppAuthKey = null,
        HandleExceptionDelegate<ExpiredAppAuthKey> onExpiredAppAuthKey = null
    );

    /// <summary>
    /// Same inputs as WritePackageFileStreamToFileDelegate, except that the destination is an
    /// IFileWriteStream instead of a path and the two conflict handlers are absent.
    /// </summary>
    public delegate object WritePackageFileStreamToFileStreamDelegate(
        IPackageFileStream packageFileStream,
        IFileWriteStream fileStream,
        ReportProgressDelegate<BytesCount> reportProgress,
        CancellationToken cancellationToken,
        HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess = null,
        HandleExceptionDelegate<OutOfFreeDiskSpace> onOutOfFreeDiskSpace = null,
        HandleExceptionDelegate<InvalidAppAuthKey> onInvalidAppAuthKey = null,
        HandleExceptionDelegate<ExpiredAppAuthKey> onExpiredAppAuthKey = null
    );
}
