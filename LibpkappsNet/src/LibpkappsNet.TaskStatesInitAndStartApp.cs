/*
 * Exposes entry points that native code can call. Each one turns UTF-8 string and int arguments
 * into the container's typed values, then runs one resolved delegate or reads shared task state.
 * It reports back through a ref result plus a returned error code string, where null means
 * success. Methods that build a _LibpkappsNetContext record unexpected failures on it before
 * returning "fatal_error", while the four task state getters only read _containerAppTasksState and
 * build no context. initLibpkappsNet stores settings in static fields, and startTalteNoApp tries
 * to refresh start info and the metadata cache before launching the process whether or not that
 * refresh worked.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using TalteNo.Apps;
using TalteNo.Apps.Updating;
using TalteNo.Core;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;
using Path = TalteNo.Core.IO.Path;

public static partial class LibpkappsNet
{
    [return:MarshalAs(UnmanagedType.LPUTF8Str)]
    public static string? getTalteNoAppLastInstalledVersionId([MarshalAs(UnmanagedType.LPUTF8Str)] string talteNoAppDirPath, [MarshalAs(UnmanagedType.LPUTF8Str)] string? talteNoAppOverrideMetaDataFileName, ref GetTalteNoAppLastInstalledVersionIdResult result)
    {
        using _LibpkappsNetContext _libpkappsNetContext = new("getTalteNoAppLastInstalledVersionId");

        try
        {
            // An optional override metadata file name stays null when not given, and App is built
            // from the directory plus that name; the same parsing recurs in the other app entry
            // points.
            Path parsedTalteNoAppDirPath = new(talteNoAppDirPath);
            Text? parsedTalteNoAppOverrideMetaDataFileName = talteNoAppOverrideMetaDataFileName != null
                ? new Text(talteNoAppOverrideMetaDataFileName)
                : null;
                
            App parsedTalteNoApp = new(parsedTalteNoAppDirPath, parsedTalteNoAppOverrideMetaDataFileName);

            AppVersionId? lastInstalledVersionId = _libpkappsNetContext.ContainerResolve<GetAppLastInstalledVersionIdDelegate>().Invoke(parsedTalteNoApp, null, null);

            // When no version is installed, hasValueField is false and value is filled with 0, so
            // the caller must check the flag before reading value.
            result = new GetTalteNoAppLastInstalledVersionIdResult
            {
                hasValueField = lastInstalledVersionId.HasValue,
                value = lastInstalledVersionId.HasValue ? (int) lastInstalledVersionId.Value : 0
            };

            // A null return is the success signal; the answer travels only through the ref result.
            return null;
        }
        catch (AppRootDirDoesNotExist)
        {
            return "talteno_app_dir_does_not_exist";
        }
        catch (UnauthorizedAccessToAppRootDir)
        {
            return "unauthorized_access_to_talteno_app_dir";
        }
        catch (FunctionFatalError functionFatalError)
        {
            _libpkappsNetContext.SetContainerFuncFatalError(functionFatalError);
            return "fatal_error";
        }
        catch (Exception exception)
        {
            _libpkappsNetContext.SetContainerFuncFatalError(new FunctionFatalError(exception));
            return "fatal_error";
        }
    }

    [return:MarshalAs(UnmanagedType.LPUTF8Str)]
    public static string? getTalteNoAppMoveTaskState(int talteNoAppMoveTaskId, ref TalteNoAppMoveTaskState result)
    {
        // No context is created here, so a failure is reported as "fatal_error" without being
        // recorded anywhere.
        try
        {
            int containerAppMoveTaskId = talteNoAppMoveTaskId;

            // An unknown id is not given its own error code. FirstOrDefault yields the element
            // type's default value, and the result is built from that.
            AppMoveTaskState appMoveTaskState = _containerAppTasksState.AppMoveTasks.FirstOrDefault(x => x.Id == containerAppMoveTaskId); 

            // The error enum is converted by a cast, which keeps the numeric value, so the interop
            // enum and the container enum must keep matching values.
            result = new TalteNoAppMoveTaskState
            {
                id = appMoveTaskState.Id,
                hasErrorField = appMoveTaskState.Error.HasValue,
                error = appMoveTaskState.Error.HasValue ? (TalteNoAppMoveTaskError)appMoveTaskState.Error.Value : default,
                hasFinished = appMoveTaskState.HasFinished
            };

            return null;
        }
        catch (Exception)
        {
            return "fatal_error";
        }
    }

    [return:MarshalAs(UnmanagedType.LPUTF8Str)]
    public static string? getTalteNoAppRepairTaskState(int talteNoAppRepairTaskId, ref TalteNoAppRepairTaskState result)
    {
        try
        {
            int containerAppRepairTaskId = talteNoAppRepairTaskId;

            // Lookup works as in the move task getter: the first repair task with the requested
            // id, or the default value when none matches.
            AppRepairTaskState appRepairTaskState = _containerAppTasksState.AppRepairTasks.FirstOrDefault(x => x.Id == containerAppRepairTaskId); 

            result = new TalteNoAppRepairTaskState
            {
                id = appRepairTaskState.Id,
                status = (TalteNoAppRepairTaskStatus) appRepairTaskState.Status,
                hasProgressField = appRepairTaskState.Progress.HasValue,
                progress = !appRepairTaskState.Progress.HasValue ? new TalteNoAppFilesOperationTaskProgress() : new TalteNoAppFilesOperationTaskProgress
                {
                    packagesProcessedBytesCount = (long) appRepairTaskState.Progress.Value.PackagesProcessedBytesCount,
                    packagesTotalBytesCount = (long) appRepairTaskState.Progress.Value.PackagesTotalBytesCount,
                    packagesProcessedBytesCountPerSecond = (long) appRepairTaskState.Progress.Value.PackagesProcessedBytesCountPerSecond,
                    filesProcessedBytesCount = (long) appRepairTaskState.Progress.Value.FilesProcessedBytesCount,
                    filesTotalBytesCount = (long) appRepairTaskState.Progress.Value.FilesTotalBytesCount,
                    filesProcessedBytesCountPerSecond = (long) appRepairTaskState.Progress.Value.FilesProcessedBytesCountPerSecond
                },
                hasErrorField = appRepairTaskState.Error.HasValue,
                error = appRepairTaskState.Error.HasValue ? (TalteNoAppRepairTaskError)appRepairTaskState.Error.Value : default
            };

            return null;
        }
        catch (Exception)
        {
            return "fatal_error";
        }
    }
    
    [return:MarshalAs(UnmanagedType.LPUTF8Str)]
    public static string? getTalteNoAppUninstallTaskState(int talteNoAppUninstallTaskId, ref TalteNoAppUninstallTaskState result)
    {
        try
        {
            int containerAppUninstallTaskId = talteNoAppUninstallTaskId;

            // Same lookup and error mapping as the move task getter, applied to uninstall tasks.
            AppUninstallTaskState appUninstallTaskState = _containerAppTasksState.AppUninstallTasks.FirstOrDefault(x => x.Id == containerAppUninstallTaskId); 

            result = new TalteNoAppUninstallTaskState
            {
                id = appUninstallTaskState.Id,
                hasErrorField = appUninstallTaskState.Error.HasValue,
                error = appUninstallTaskState.Error.HasValue ? (TalteNoAppUninstallTaskError)appUninstallTaskState.Error.Value : default,
                hasFinished = appUninstallTaskState.HasFinished
            };

            return null;
        }
        catch (Exception)
        {
            return "fatal_error";
        }
    }
    
    [return:MarshalAs(UnmanagedType.LPUTF8Str)]
    public static string? getTalteNoAppUpdateTaskPackagesEstimatedTotalBytesCount(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string talteNoAppDirPath, 
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? talteNoAppOverrideMetaDataFileName, 
        [MarshalAs(UnmanagedType.LPUTF8Str)] string talteNoAppSecret, 
        int talteNoAppTargetVersionId, 
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? talteNoAppLicenseKey,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? talteNoAppAuthKey,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? talteNoAppPassword,
        ref long result
    )
    {
        using _LibpkappsNetContext _libpkappsNetContext = new("getTalteNoAppUpdateTaskPackagesEstimatedTotalBytesCount");

        try
        {
            Path parsedTalteNoAppDirPath = new(talteNoAppDirPath);
            Text? parsedTalteNoAppOverrideMetaDataFileName = talteNoAppOverrideMetaDataFileName != null
                ? new Text(talteNoAppOverrideMetaDataFileName)
                : null;
            // The secret and target version are required, while the license key, auth key and
            // password become null when the caller passes null.
            AppSecret parsedTalteNoAppSecret = new(talteNoAppSecret);
            AppVersionId parsedTalteNoAppTargetVersionId = new(talteNoAppTargetVersionId);
            AppLicenseKey? parsedTalteNoAppLicenseKey = talteNoAppLicenseKey != null
                ? new AppLicenseKey(talteNoAppLicenseKey)
                : null;
            AppAuthKey? parsedTalteNoAppAuthKey = talteNoAppAuthKey != null
                ? new AppAuthKey(talteNoAppAuthKey)
                : null;
            AppPassword? parsedTalteNoAppPassword = talteNoAppPassword != null
                ? new AppPassword(talteNoAppPassword)
                : null;

            App parsedTalteNoApp = new(parsedTalteNoAppDirPath, parsedTalteNoAppOverrideMetaDataFileName);
            
            // The remote takes the secret and optional auth key; the license key and password are
            // passed to the estimate call instead.
            TalteNo.Apps.Remote.AppRemote parsedTalteNoAppRemote = new(parsedTalteNoAppSecret, parsedTalteNoAppAuthKey);
            
            // The directory is checked first, so a missing app reports
            // talteno_app_dir_does_not_exist instead of failing inside the estimate.
            if (!_libpkappsNetContext.ContainerResolve<DoesAppRootDirExistDelegate>().Invoke(parsedTalteNoApp, null))
            {
                throw new AppRootDirDoesNotExist(null);
            }

            // The callback rethrows any exception the repair check catches, wrapped as
            // UnpredictedException, so it surfaces here rather than being absorbed. An app that
            // needs repair is refused before any estimate is attempted.
            if (_libpkappsNetContext.ContainerResolve<DoesAppNeedRepairDelegate>().Invoke(parsedTalteNoApp, caughtException => throw new UnpredictedException(caughtException), null))
            {
                throw new AppNeedsRepair(null);
            }
            
            // The estimate is asked for the target version using the optional license key and
            // password. default(AppValidationMode) passes the enum's zero value.
            BytesCount appPackagesUpdateTaskEstimatedTotalBytesCount = _libpkappsNetContext.ContainerResolve<GetAppPackagesUpdateTaskEstimatedTotalBytesCountDelegate>().Invoke(
                parsedTalteNoApp,
                parsedTalteNoAppRemote,
                parsedTalteNoAppTargetVersionId,
                parsedTalteNoAppLicenseKey,
                parsedTalteNoAppPassword,
                default(AppValidationMode),
                caughtException => throw new UnpredictedException(caughtException),
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null
            );

            // The BytesCount total is explicitly converted to long for the ref result.
            result = (long) appPackagesUpdateTaskEstimatedTotalBytesCount;

            return null;
        }
        catch (AppRootDirDoesNotExist)
        {
            // In this method each handler disposes the context itself before returning. The using
            // declaration disposes it again at method exit.
            _libpkappsNetContext.Dispose();
            return "talteno_app_dir_does_not_exist";
        }
        catch (UnauthorizedAccessToAppRootDir)
        {
            _libpkappsNetContext.Dispose();
            return "unauthorized_access_to_talteno_app_dir";
        }
        catch (AppNeedsRepair)
        {
            _libpkappsNetContext.Dispose();
            return "talteno_app_needs_repair";
        }
        catch (InvalidAppAuthKey)
        {
            // Credential failures from the remote estimate each map to their own code, so the
            // caller can tell a bad, expired or missing key from a wrong password.
            _libpkappsNetContext.Dispose();
            return "talteno_app_auth_key_is_invalid";
        }
        catch (ExpiredAppAuthKey)
        {
            _libpkappsNetContext.Dispose();
            return "talteno_app_auth_key_is_expired";
        }
        catch (AppLicenseKeyRequired)
        {
            _libpkappsNetContext.Dispose();
            return "talteno_app_license_key_is_required";
        }
        catch (InvalidAppLicenseKey)
        {
            _libpkappsNetContext.Dispose();
            return "talteno_app_license_key_is_invalid";
        }
        catch (BlockedAppLicenseKey)
        {
            _libpkappsNetContext.Dispose();
            return "talteno_app_license_key_is_blocked";
        }
        catch (InvalidAppPassword)
        {
            _libpkappsNetContext.Dispose();
            return "talteno_app_password_is_invalid";
        }
        catch (FunctionFatalError functionFatalError)
        {
            // The fatal error is recorded on the context before it is disposed, so the record is
            // made while the context is still live.
            _libpkappsNetContext.SetContainerFuncFatalError(functionFatalError);
            _libpkappsNetContext.Dispose();
            return "fatal_error";
        }
        catch (Exception exception)
        {
            _libpkappsNetContext.SetContainerFuncFatalError(new FunctionFatalError(exception));
            _libpkappsNetContext.Dispose();
            return "fatal_error";
        }
    }
    
    [return:MarshalAs(UnmanagedType.LPUTF8Str)]
    public static string? getTalteNoAppUpdateTaskState(int talteNoAppUpdateTaskId, ref TalteNoAppUpdateTaskState result)
    {
        try
        {
            int containerAppUpdateTaskId = talteNoAppUpdateTaskId;

            // Same lookup as the other task getters, applied to update tasks.
            AppUpdateTaskState appUpdateTaskState = _containerAppTasksState.AppUpdateTasks.FirstOrDefault(x => x.Id == containerAppUpdateTaskId); 

            result = new TalteNoAppUpdateTaskState
            {
                id = appUpdateTaskState.Id,
                status = (TalteNoAppUpdateTaskStatus) appUpdateTaskState.Status,
                hasProgressField = appUpdateTaskState.Progress.HasValue,
                progress = !appUpdateTaskState.Progress.HasValue ? new TalteNoAppFilesOperationTaskProgress() : new TalteNoAppFilesOperationTaskProgress
                {
                    packagesProcessedBytesCount = (long) appUpdateTaskState.Progress.Value.PackagesProcessedBytesCount,
                    packagesTotalBytesCount = (long) appUpdateTaskState.Progress.Value.PackagesTotalBytesCount,
                    packagesProcessedBytesCountPerSecond = (long) appUpdateTaskState.Progress.Value.PackagesProcessedBytesCountPerSecond,
                    filesProcessedBytesCount = (long) appUpdateTaskState.Progress.Value.FilesProcessedBytesCount,
                    filesTotalBytesCount = (long) appUpdateTaskState.Progress.Value.FilesTotalBytesCount,
                    filesProcessedBytesCountPerSecond = (long) appUpdateTaskState.Progress.Value.FilesProcessedBytesCountPerSecond
                },
                hasErrorField = appUpdateTaskState.Error.HasValue,
                error = appUpdateTaskState.Error.HasValue ? (TalteNoAppUpdateTaskError)appUpdateTaskState.Error.Value : default
            };
            
            return null;
        }
        catch (Exception)
        {
            return "fatal_error";
        }
    }

    /// <summary>
    /// Copies the caller's settings into static fields and marks the library as initialized.
    /// Nothing is validated, so empty or null strings are stored as given.
    /// </summary>
    public static void initLibpkappsNet(string libpkappsNetLogsDirPath, OperatingSystemType operatingSystemType, string talteNoApiClientId, string talteNoApiUrl, string talteNoApiCacheUrl, string talteNoKeysApiUrl)
    {
        _libpkappsNetLogsDirPath = libpkappsNetLogsDirPath;
        _operatingSystemType = operatingSystemType;
        _talteNoApiClientId = talteNoApiClientId;
        _talteNoApiUrl = talteNoApiUrl;
        _talteNoApiCacheUrl = talteNoApiCacheUrl;
        _talteNoKeysApiUrl = talteNoKeysApiUrl;

        _isLibpkappsNetInitialized = true;
        
        // This runtime switch tells System.Net to stop using IPv6, so networking after this call
        // goes over IPv4.
        AppContext.SetSwitch("System.Net.DisableIPv6", true);
    }

    [return:MarshalAs(UnmanagedType.LPUTF8Str)]
    public static string? setTalteNoAppRootDirPermissions([MarshalAs(UnmanagedType.LPUTF8Str)] string talteNoAppDirPath)
    {
        using _LibpkappsNetContext libpkappsNetContext = new("setTalteNoAppRootDirPermissions");

        try
        {
            Path parsedTalteNoAppDirPath = new(talteNoAppDirPath);
            // No override metadata file name is supplied here, so the app is resolved with its
            // default metadata.
            App parsedTalteNoApp = new(parsedTalteNoAppDirPath, null);

            libpkappsNetContext.ContainerResolve<SetAppRootDirPermissionsDelegate>().Invoke(parsedTalteNoApp, null);

            return null;
        }
        catch (UnauthorizedAccessToAppRootDir)
        {
            // Only the access error gets its own code; everything else, including a missing
            // directory, ends as "fatal_error".
            return "unauthorized_access_to_talteno_app_dir";
        }
        catch (FunctionFatalError functionFatalError)
        {
            libpkappsNetContext.SetContainerFuncFatalError(functionFatalError);
            return "fatal_error";
        }
        catch (Exception exception)
        {
            libpkappsNetContext.SetContainerFuncFatalError(new FunctionFatalError(exception));
            return "fatal_error";
        }
    }
    
    [return:MarshalAs(UnmanagedType.LPUTF8Str)]
    public static string? startTalteNoApp([MarshalAs(UnmanagedType.LPUTF8Str)] string talteNoAppDirPath, [MarshalAs(UnmanagedType.LPUTF8Str)] string? talteNoAppOverrideMetaDataFileName, [MarshalAs(UnmanagedType.LPUTF8Str)] string? talteNoAppProcessExtraArgsAsText, [MarshalAs(UnmanagedType.LPUTF8Str)] string? talteNoAppProcessOverrideEnvVarsInfoAsText, ref StartTalteNoAppResult result)
    {
        using _LibpkappsNetContext libpkappsNetContext = new("startTalteNoApp");

        try
        {
            Path parsedTalteNoAppDirPath = new(talteNoAppDirPath);
            Text? parsedTalteNoAppOverrideMetaDataFileName = talteNoAppOverrideMetaDataFileName != null ? new Text(talteNoAppOverrideMetaDataFileName) : null;
            App parsedTalteNoApp = new(parsedTalteNoAppDirPath, parsedTalteNoAppOverrideMetaDataFileName);
            Text? parsedTalteNoAppProcessExtraArgsAsText = talteNoAppProcessExtraArgsAsText != null ? new Text(talteNoAppProcessExtraArgsAsText) : null;

            // The delegates are resolved outside the inner try, so a resolve failure reaches the
            // outer handlers and returns "fatal_error" instead of being swallowed.
            var getAppInfo = libpkappsNetContext.ContainerResolve<GetAppInfoDelegate>();
            var updateAppStartInfo = libpkappsNetContext.ContainerResolve<UpdateAppStartInfoDelegate>();
            var writeAppMetaDataCache = libpkappsNetContext.ContainerResolve<WriteAppMetaDataCacheDelegate>();

            var cancellation = new CancellationTokenSource();
            // The source cancels five seconds after this line. Its token goes only to
            // updateAppStartInfo, which bounds that step and does not limit the launch.
            cancellation.CancelAfter(TimeSpan.FromSeconds(5));

            // The refresh is best-effort: any exception from it, of any type, is discarded so the
            // launch below still runs. Errors such as a missing directory are then raised by the
            // start call itself.
            try
            {
                var app = getAppInfo(parsedTalteNoApp, null);

                // The refresh needs both an installed version and a secret, because the remote and
                // the update context are built from them. Otherwise it is skipped.
                if (app.InstalledVersionId != null && app.Secret != null)
                {
                    var remote = new TalteNo.Apps.Remote.AppRemote(app.Secret.Value, null);
                    var context = new UpdateAppContext(
                        parsedTalteNoApp,
                        remote,
                        app.InstalledVersionId.Value,
                        null, 
                        null);

                    // Start info is updated before the metadata cache is written, so the cache is
                    // written after the update step.
                    updateAppStartInfo(context, cancellation.Token, null, null);

                    writeAppMetaDataCache(parsedTalteNoApp, null);
                }
            }
            catch
            {
            }

            // The env var text is a list of entries joined by the array separator marker. Each
            // entry holds a name and a value joined by the field separator marker, for example
            // "A=TALTENO_APP_PROCESS_ENV_VAR_INFO_FIELD_SEPARATOR=1". Empty entries are dropped;
            // an empty field stays, so a variable can be given an empty value.
            ProcessId containerOperationProcessId = libpkappsNetContext.ContainerResolve<StartAppDelegate>()(
                parsedTalteNoApp,
                parsedTalteNoAppProcessExtraArgsAsText,
                (talteNoAppProcessOverrideEnvVarsInfoAsText ?? string.Empty).Split(new[] { "=TALTENO_APP_PROCESS_ENV_VARS_INFO_ARRAY_SEPARATOR=" }, StringSplitOptions.RemoveEmptyEntries).Select(talteNoAppProcessEnvVarInfoAsText =>
                {
                    // Entries are separated by the array marker, and each entry is split on the
                    // field marker. For example,
                    // "A=TALTENO_APP_PROCESS_ENV_VAR_INFO_FIELD_SEPARATOR=1=TALTENO_APP_PROCESS_ENV_VARS_INFO_ARRAY_SEPARATOR=B=TALTENO_APP_PROCESS_ENV_VAR_INFO_FIELD_SEPARATOR=2"
                    // yields A=1 and B=2. A null text becomes empty and yields no entries.
                    var fields = talteNoAppProcessEnvVarInfoAsText.Split(new[] { "=TALTENO_APP_PROCESS_ENV_VAR_INFO_FIELD_SEPARATOR=" }, StringSplitOptions.None);
                    
                    // An entry without a field marker has one field, so fields[1] throws
                    // IndexOutOfRangeException, which ends as "fatal_error". Fields after the
                    // second are ignored.
                    return new EnvVarInfo(new Text(fields[0]), new Text(fields[1]));
                }).AsImmutable(),
                null,
                null,
                null,
                null
            );

            // The ProcessId from the launch is cast to int for the interop result.
            result = new StartTalteNoAppResult
            {
                talteNoAppProcessId = (int) containerOperationProcessId
            };

            return null;
        }
        catch (AppRootDirDoesNotExist)
        {
            return "talteno_app_dir_does_not_exist";
        }
        catch (UnauthorizedAccessToAppRootDir)
        {
            return "unauthorized_access_to_talteno_app_dir";
        }
        catch (AppIsNotInstalled)
        {
            // Not-installed and needs-repair come from the launch step, since the same exceptions
            // from the refresh block were discarded.
            return "talteno_app_is_not_installed";
        }
        catch (AppNeedsRepair)
        {
            return "talteno_app_needs_repair";
        }
        catch (FunctionFatalError functionFatalError)
        {
            libpkappsNetContext.SetContainerFuncFatalError(functionFatalError);
            return "fatal_error";
        }
        catch (Exception exception)
        {
            // Any other exception is wrapped in FunctionFatalError and recorded on the context,
            // matching the fatal error handling of the other context-based entry points.
            libpkappsNetContext.SetContainerFuncFatalError(new FunctionFatalError(exception));
            return "fatal_error";
        }
    }
}
