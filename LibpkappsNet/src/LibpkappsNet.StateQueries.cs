/*
 * Exposes functions that native callers can use to query an app directory: whether it has room for
 * an update, whether it needs repair, which version is installed, and the state of install, update
 * and repair tasks. Each function returns null on success and fills its ref result, or returns a
 * snake_case error code as a UTF-8 string without assigning result. Most functions open a
 * _LibpkappsNetContext, build an App from the directory path and an optional metadata file name,
 * and call a delegate resolved from that context's container. The install-task query instead reads
 * the shared static _containerAppTasksState. Unexpected exceptions are stored on the context as a
 * fatal error before "fatal_error" is returned.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using System.Threading;
using Autofac;
using TalteNo.Apps;
using TalteNo.Apps.Remote;
using TalteNo.Apps.Updating;
using TalteNo.Core;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;
using Path = TalteNo.Core.IO.Path;

public static partial class LibpkappsNet
{
    /// <summary>
    /// Sets result to whether the app directory has enough free space to update the app to the
    /// target version id. It works in three steps: the root dir must exist, the app must not need
    /// repair, and only then is the resolved free-space delegate asked. That delegate gets remote
    /// access built from the secret and auth key, plus the optional license key and password.
    /// Authorization, license and password failures each map to their own code, and every catch
    /// disposes the context before returning its code.
    /// </summary>
    [return: MarshalAs(UnmanagedType.LPUTF8Str)]
    public static string getDoesTalteNoAppDirHasFreeSpaceForUpdateTask(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string talteNoAppDirPath,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string talteNoAppOverrideMetaDataFileName,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string talteNoAppSecret,
        int talteNoAppTargetVersionId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string talteNoAppLicenseKey,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string talteNoAppAuthKey,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string talteNoAppPassword,
        ref bool result)
    {
        // The context name differs from the method name, so logs and fatal-error reports from this
        // call carry the name "getDoesTalteNoAppDirExists".
        using var context = new _LibpkappsNetContext("getDoesTalteNoAppDirExists");
        
        try
        {
            var appDirPath = new Path(talteNoAppDirPath);
            // A null metadata file name is passed as a null override instead of being wrapped in a
            // Text; the same pattern recurs in every query below.
            var app = new App(path: appDirPath, overrideMetaDataFileName: talteNoAppOverrideMetaDataFileName != null ? new Text(talteNoAppOverrideMetaDataFileName) : null);
            var appSecret = new AppSecret(talteNoAppSecret);
            var appTargetVersionId = new AppVersionId(talteNoAppTargetVersionId);
            // Only non-null strings are wrapped, so a null license key, auth key or password
            // reaches the delegates as an absent nullable value, not as an empty key.
            var appLicenseKey = talteNoAppLicenseKey != null ? new AppLicenseKey(talteNoAppLicenseKey) : (AppLicenseKey?)null;
            var appAuthKey = talteNoAppAuthKey != null ? new AppAuthKey(talteNoAppAuthKey) : (AppAuthKey?)null;
            var appPassword = talteNoAppPassword != null ? new AppPassword(talteNoAppPassword) : (AppPassword?)null;

            // The remote is built from the secret and the possibly null auth key only; the license
            // key and password go to the free-space check as separate arguments.
            var appRemote = new AppRemote(appSecret, appAuthKey);

            // Check if app dir exists - and finish if dir doesn't exist or app needs repair
            if (!context.ContainerResolve<DoesAppRootDirExistDelegate>()(app))
            {
                // A missing root dir is raised as the same exception type the delegates throw, so
                // a single catch block maps both cases to talteno_app_dir_does_not_exist.
                throw new AppRootDirDoesNotExist(null);
            }
            
            // The callback rethrows any error the repair check reports as an UnpredictedException,
            // so that error ends this call in one of the catch blocks below instead of being
            // ignored. A true result stops the query with talteno_app_needs_repair before any
            // free-space work starts.
            if (context.ContainerResolve<DoesAppNeedRepairDelegate>()(app, e => throw new UnpredictedException(e), null))
            {
                throw new AppNeedsRepair(null);
            }

            // Validation uses hashes, and new CancellationToken() can never be cancelled, so the
            // check runs to completion. Errors the delegate reports through its callback are
            // thrown just like the repair-check errors.
            result = context.ContainerResolve<DoesDirHaveFreeSpaceForUpdatingAppDelegate>()(app, appRemote, appTargetVersionId, appLicenseKey, appPassword, AppValidationMode.Hashes, new CancellationToken(), e => throw new UnpredictedException(e));
            
            // A null return is the success signal; callers read result only in that case.
            return null;
        }
        catch (AppRootDirDoesNotExist _)
        {
            context.Dispose();
            return "talteno_app_dir_does_not_exist";
        }
        catch (UnauthorizedAccessToAppRootDir _)
        {
            context.Dispose();
            return "unauthorized_access_to_talteno_app_dir";
        }
        catch (AppNeedsRepair _)
        {
            context.Dispose();
            return "talteno_app_needs_repair";
        }
        catch (InvalidAppAuthKey _)
        {
            context.Dispose();
            return "talteno_app_auth_key_is_invalid";
        }
        catch (ExpiredAppAuthKey _)
        {
            context.Dispose();
            return "talteno_app_auth_key_is_expired";
        }
        catch (AppLicenseKeyRequired _)
        {
            context.Dispose();
            return "talteno_app_license_key_is_required";
        }
        catch (InvalidAppLicenseKey _)
        {
            context.Dispose();
            return "talteno_app_license_key_is_invalid";
        }
        catch (BlockedAppLicenseKey _)
        {
            context.Dispose();
            return "talteno_app_license_key_is_blocked";
        }
        catch (InvalidAppPassword _)
        {
            context.Dispose();
            return "talteno_app_password_is_invalid";
        }
        catch (FunctionFatalError e)
        {
            // A FunctionFatalError is stored unchanged, so the recorded fatal error keeps the
            // original object.
            context.SetContainerFuncFatalError(e);
            context.Dispose();
            return "fatal_error";
        }
        catch (Exception e)
        {
            // Any other exception is wrapped in a FunctionFatalError first, so the context always
            // stores the same error type.
            context.SetContainerFuncFatalError(new FunctionFatalError(e));
            context.Dispose();
            return "fatal_error";
        }
    }

    /// <summary>
    /// Sets result, marshalled as a single byte, to whether the app at the given path needs repair.
    /// Only a missing or inaccessible root dir gets its own code; every other failure becomes
    /// fatal_error. These catches do not dispose the context themselves; the using declaration
    /// disposes it when the method returns.
    /// </summary>
    [return: MarshalAs(UnmanagedType.LPUTF8Str)]
    public static string getDoesTalteNoAppNeedRepair(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string talteNoAppDirPath,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string talteNoAppOverrideMetaDataFileName,
        [MarshalAs(UnmanagedType.U1)] ref bool result)
    {
        using var context = new _LibpkappsNetContext("getDoesTalteNoAppNeedRepair");

        try
        {
            var appDirPath = new Path(talteNoAppDirPath);
            var app = new App(path: appDirPath, overrideMetaDataFileName: talteNoAppOverrideMetaDataFileName != null ? new Text(talteNoAppOverrideMetaDataFileName) : null);

            // Both optional arguments are null here, whereas the free-space query passes an error
            // callback that throws.
            result = context.ContainerResolve<DoesAppNeedRepairDelegate>()(app, null, null);
            
            return null;
        }
        catch (AppRootDirDoesNotExist _)
        {
            return "talteno_app_dir_does_not_exist";
        }
        catch (UnauthorizedAccessToAppRootDir _)
        {
            return "unauthorized_access_to_talteno_app_dir";
        }
        catch (FunctionFatalError e)
        {
            context.SetContainerFuncFatalError(e);
            return "fatal_error";
        }
        catch (Exception e)
        {
            context.SetContainerFuncFatalError(new FunctionFatalError(e));
            return "fatal_error";
        }
    }
    
    /// <summary>
    /// Fills result with the installed version id of the app at the given path, using a has-value
    /// flag because the native struct cannot hold a nullable.
    /// </summary>
    [return: MarshalAs(UnmanagedType.LPUTF8Str)]
    public static string getTalteNoAppInstalledVersionId(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string talteNoAppDirPath,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string talteNoAppOverrideMetaDataFileName,
        ref GetTalteNoAppInstalledVersionIdResult result)
    {
        using var context = new _LibpkappsNetContext("getTalteNoAppInstalledVersionId");
        
        try
        {
            var appDirPath = new Path(talteNoAppDirPath);
            var app = new App(path: appDirPath, overrideMetaDataFileName: talteNoAppOverrideMetaDataFileName != null ? new Text(talteNoAppOverrideMetaDataFileName) : null);

            var appInstalledVersionId = context.ContainerResolve<GetAppInstalledVersionIdDelegate>()(app);
            // The value is cast to int and is 0 when no version is installed, so callers must
            // check hasValueField first. For example, installed version 7 gives hasValueField true
            // and value 7, while no installed version gives false and 0.
            result = new GetTalteNoAppInstalledVersionIdResult
            {
                hasValueField = appInstalledVersionId.HasValue,
                value = appInstalledVersionId.HasValue ? (int)appInstalledVersionId.Value : 0,
            };

            return null;
        }
        catch (AppRootDirDoesNotExist _)
        {
            return "talteno_app_dir_does_not_exist";
        }
        catch (UnauthorizedAccessToAppRootDir _)
        {
            return "unauthorized_access_to_talteno_app_dir";
        }
        catch (FunctionFatalError e)
        {
            context.SetContainerFuncFatalError(e);
            return "fatal_error";
        }
        catch (Exception e)
        {
            context.SetContainerFuncFatalError(new FunctionFatalError(e));
            return "fatal_error";
        }
    }

    /// <summary>
    /// Copies the state of the install task with the given id from the shared static task state
    /// into result. No context is created here, so a failure is not recorded as a fatal error, and
    /// every exception becomes fatal_error.
    /// </summary>
    [return: MarshalAs(UnmanagedType.LPUTF8Str)]
    public static string getTalteNoAppInstallTaskState(
        int talteNoAppInstallTaskId,
        ref TalteNoAppInstallTaskState result)
    {
        try
        {
            var containerAppInstallTaskId = talteNoAppInstallTaskId;
            // FirstOrDefault picks the first task whose Id matches, so if several tasks shared an
            // id, only the first one would be reported.
            var appInstallTaskState = _containerAppTasksState.AppInstallTasks.FirstOrDefault(x => x.Id == containerAppInstallTaskId);
        
            // Status and Error are converted by numeric cast, so the native enums must keep the
            // same underlying values as the managed ones. Each optional part gets a has-flag and a
            // zeroed default when absent, because the native struct has no nullable fields.
            result = new TalteNoAppInstallTaskState
            {
                id = appInstallTaskState.Id,
                status = (TalteNoAppInstallTaskStatus) appInstallTaskState.Status,
                hasProgressField = appInstallTaskState.Progress != null,
                progress = appInstallTaskState.Progress != null ? new TalteNoAppFilesOperationTaskProgress
                {
                    packagesProcessedBytesCount = appInstallTaskState.Progress.Value.PackagesProcessedBytesCount,
                    packagesTotalBytesCount = appInstallTaskState.Progress.Value.PackagesTotalBytesCount,
                    packagesProcessedBytesCountPerSecond = appInstallTaskState.Progress.Value.PackagesProcessedBytesCountPerSecond,
                    filesProcessedBytesCount = appInstallTaskState.Progress.Value.FilesProcessedBytesCount,
                    filesTotalBytesCount = appInstallTaskState.Progress.Value.FilesTotalBytesCount,
                    filesProcessedBytesCountPerSecond = appInstallTaskState.Progress.Value.FilesProcessedBytesCountPerSecond,
                } : default,
                hasErrorField = appInstallTaskState.Error != null,
                error = appInstallTaskState.Error != null ? (TalteNoAppInstallTaskError)appInstallTaskState.Error.Value : default,
            };
        
            return null;
        }
        catch (Exception)
        {
            return "fatal_error";
        }
    }

    /// <summary>
    /// Fills result with the most recent install, update and repair task states recorded for the
    /// app at the given path, flattening nested nullable values into has-flags plus plain structs.
    /// </summary>
    [return: MarshalAs(UnmanagedType.LPUTF8Str)]
    public static string getTalteNoAppLastFilesOperationTaskState(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string talteNoAppDirPath,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string talteNoAppOverrideMetaDataFileName,
        ref GetTalteNoAppLastFilesOperationTaskStateResult result)
    {
        using var context = new _LibpkappsNetContext("getTalteNoAppLastFilesOperationTaskState");
        
        try
        {
            var appDirPath = new Path(talteNoAppDirPath);
            var app = new App(path: appDirPath, overrideMetaDataFileName: talteNoAppOverrideMetaDataFileName != null ? new Text(talteNoAppOverrideMetaDataFileName) : null);

            // Both optional arguments are passed as null, as in the repair query.
            var appLastFilesOperationTaskState = context.ContainerResolve<GetAppLastFilesOperationTaskStateDelegate>()(app, null, null);

            // Null-conditional access makes a missing overall state produce null for all three
            // task states, so the flag checks below work without a separate branch.
            var lastInstallTaskState = appLastFilesOperationTaskState?.AppLastInstallTaskState;
            var lastUpdateTaskState = appLastFilesOperationTaskState?.AppLastUpdateTaskState;
            var lastRepairTaskState = appLastFilesOperationTaskState?.AppLastRepairTaskState;
        
            // Every optional level, from the overall state down to each task's progress and error,
            // becomes a has-flag plus a value that is default when absent. For example, if only an
            // update ran and failed, hasValueField is true, the install and repair flags are false
            // with zeroed structs, and the update's hasErrorField is true with its error cast to
            // TalteNoAppUpdateTaskError.
            result = new GetTalteNoAppLastFilesOperationTaskStateResult
            {
                hasValueField = appLastFilesOperationTaskState != null,
                value = appLastFilesOperationTaskState != null ? new TalteNoAppLastFilesOperationTaskState
                {
                    hasTalteNoAppLastInstallTaskStateField = lastInstallTaskState != null,
                    talteNoAppLastInstallTaskState = lastInstallTaskState != null ? new TalteNoAppLastInstallTaskState
                    {
                        hasProgressField = lastInstallTaskState.Value.Progress != null,
                        progress = lastInstallTaskState.Value.Progress != null ? new TalteNoAppFilesOperationTaskProgress
                        {
                            packagesProcessedBytesCount = lastInstallTaskState.Value.Progress.Value.PackagesProcessedBytesCount,
                            packagesTotalBytesCount = lastInstallTaskState.Value.Progress.Value.PackagesTotalBytesCount,
                            packagesProcessedBytesCountPerSecond = lastInstallTaskState.Value.Progress.Value.PackagesProcessedBytesCountPerSecond,
                            filesProcessedBytesCount = lastInstallTaskState.Value.Progress.Value.FilesProcessedBytesCount,
                            filesTotalBytesCount = lastInstallTaskState.Value.Progress.Value.FilesTotalBytesCount,
                            filesProcessedBytesCountPerSecond = lastInstallTaskState.Value.Progress.Value.FilesProcessedBytesCountPerSecond,
                        } : default,
                        hasErrorField = lastInstallTaskState.Value.Error != null,
                        error = lastInstallTaskState.Value.Error != null ? (TalteNoAppInstallTaskError)lastInstallTaskState.Value.Error.Value : default,
                    } : default,
                    hasTalteNoAppLastUpdateTaskStateField = lastUpdateTaskState != null,
                    talteNoAppLastUpdateTaskState = lastUpdateTaskState != null ? new TalteNoAppLastUpdateTaskState
                    {
                        hasProgressField = lastUpdateTaskState.Value.Progress != null,
                        progress = lastUpdateTaskState.Value.Progress != null ? new TalteNoAppFilesOperationTaskProgress
                        {
                            packagesProcessedBytesCount = lastUpdateTaskState.Value.Progress.Value.PackagesProcessedBytesCount,
                            packagesTotalBytesCount = lastUpdateTaskState.Value.Progress.Value.PackagesTotalBytesCount,
                            packagesProcessedBytesCountPerSecond = lastUpdateTaskState.Value.Progress.Value.PackagesProcessedBytesCountPerSecond,
                            filesProcessedBytesCount = lastUpdateTaskState.Value.Progress.Value.FilesProcessedBytesCount,
                            filesTotalBytesCount = lastUpdateTaskState.Value.Progress.Value.FilesTotalBytesCount,
                            filesProcessedBytesCountPerSecond = lastUpdateTaskState.Value.Progress.Value.FilesProcessedBytesCountPerSecond,
                        } : default,
                        hasErrorField = lastUpdateTaskState.Value.Error != null,
                        error = lastUpdateTaskState.Value.Error != null ? (TalteNoAppUpdateTaskError)lastUpdateTaskState.Value.Error.Value : default,
                    } : default,
                    hasTalteNoAppLastRepairTaskStateField = lastRepairTaskState != null,
                    talteNoAppLastRepairTaskState = lastRepairTaskState != null ? new TalteNoAppLastRepairTaskState
                    {
                        hasProgressField = lastRepairTaskState.Value.Progress != null,
                        progress = lastRepairTaskState.Value.Progress != null ? new TalteNoAppFilesOperationTaskProgress
                        {
                            packagesProcessedBytesCount = lastRepairTaskState.Value.Progress.Value.PackagesProcessedBytesCount,
                            packagesTotalBytesCount = lastRepairTaskState.Value.Progress.Value.PackagesTotalBytesCount,
                            packagesProcessedBytesCountPerSecond = lastRepairTaskState.Value.Progress.Value.PackagesProcessedBytesCountPerSecond,
                            filesProcessedBytesCount = lastRepairTaskState.Value.Progress.Value.FilesProcessedBytesCount,
                            filesTotalBytesCount = lastRepairTaskState.Value.Progress.Value.FilesTotalBytesCount,
                            filesProcessedBytesCountPerSecond = lastRepairTaskState.Value.Progress.Value.FilesProcessedBytesCountPerSecond,
                        } : default,
                        hasErrorField = lastRepairTaskState.Value.Error != null,
                        error = lastRepairTaskState.Value.Error != null ? (TalteNoAppRepairTaskError)lastRepairTaskState.Value.Error.Value : default,
                    } : default
                } : default
            };

            // Returning null here means the whole nested result was built, so every has-flag in it
            // is valid.
            return null;
        }
        catch (AppRootDirDoesNotExist _)
        {
            return "talteno_app_dir_does_not_exist";
        }
        catch (UnauthorizedAccessToAppRootDir _)
        {
            return "unauthorized_access_to_talteno_app_dir";
        }
        catch (FunctionFatalError e)
        {
            // Same fatal-error handling as in the free-space query: FunctionFatalError is stored
            // as-is, and other exceptions are wrapped before being stored.
            context.SetContainerFuncFatalError(e);
            return "fatal_error";
        }
        catch (Exception e)
        {
            context.SetContainerFuncFatalError(new FunctionFatalError(e));
            return "fatal_error";
        }
    }
}
