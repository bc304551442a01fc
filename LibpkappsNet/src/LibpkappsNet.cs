/*
 * Gives callers across an interop boundary a set of entry points that each open a named
 * _LibpkappsNetContext, turn the UTF-8 marshaled arguments into TalteNo value types, resolve a
 * delegate from the context's container and call it. A null return means success. Any other return
 * is a snake_case error code, and exceptions that have no code of their own are recorded on the
 * context as a FunctionFatalError and reported as "fatal_error". Boolean answers go back through a
 * ref parameter, because the return value carries the error code. The cancel methods find a
 * running task by id in the shared _containerAppTasksState and signal its CancellationTokenSource.
 */
#nullable disable
using TalteNo.Apps;
using TalteNo.Apps.Remote;
using TalteNo.Apps.Updating;
using TalteNo.Core;
using TalteNo.Core.CSharp;
using System;
using System.Linq;
using System.Runtime.InteropServices;

public static partial class LibpkappsNet
{
    /// <summary>
    /// These fields are static, so the values they hold are shared by every call into this partial
    /// class for the life of the process.
    /// </summary>
    private static string _libpkappsNetLogsDirPath;
    private static OperatingSystemType _operatingSystemType;
    private static string _talteNoApiClientId;
    private static string _talteNoApiUrl;
    private static string _talteNoApiCacheUrl;
    private static string _talteNoKeysApiUrl;

    /// <summary>
    /// LPUTF8Str hands the returned string to the native caller as UTF-8; a null return means the
    /// cancel request was sent.
    /// </summary>
    [return: MarshalAs(UnmanagedType.LPUTF8Str)]
    public static string cancelTalteNoAppInstallTask(int talteNoAppInstallTaskId)
    {
        // The context is labelled with the function name, and the using declaration disposes it
        // when the method returns, including from the catch blocks.
        using var libpkappsNetContext = new _LibpkappsNetContext("cancelTalteNoAppInstallTask");

        try
        {
            int containerAppInstallTaskId = talteNoAppInstallTaskId;

            // FirstOrDefault takes the first install task whose Id matches, so if two tasks shared
            // an id only the earlier one in the list would be cancelled.
            AppInstallTaskState containerAppInstallTask =
                _containerAppTasksState.AppInstallTasks.FirstOrDefault(x => x.Id == containerAppInstallTaskId);
            // Cancel only requests cancellation through the token. This method returns straight
            // away and does not wait for the task to stop.
            containerAppInstallTask.CancellationTokenSource.Cancel();

            return null;
        }
        catch (FunctionFatalError e)
        {
            // A FunctionFatalError is recorded as it is. Other exceptions are wrapped in the next
            // branch, so the context always receives a FunctionFatalError.
            libpkappsNetContext.SetContainerFuncFatalError(e);

            return "fatal_error";
        }
        catch (Exception e)
        {
            // The wrapping keeps the original exception inside, and the caller sees only the
            // generic "fatal_error" code.
            libpkappsNetContext.SetContainerFuncFatalError(new FunctionFatalError(e));

            return "fatal_error";
        }
    }

    [return: MarshalAs(UnmanagedType.LPUTF8Str)]
    public static string cancelTalteNoAppRepairTask(int talteNoAppRepairTaskId)
    {
        using var libpkappsNetContext = new _LibpkappsNetContext("cancelTalteNoAppRepairTask");

        try
        {
            int containerAppRepairTaskId = talteNoAppRepairTaskId;

            // This works like the install cancel but searches the AppRepairTasks list, so an
            // install or update task with the same id is not affected.
            AppRepairTaskState containerAppRepairTask =
                _containerAppTasksState.AppRepairTasks.FirstOrDefault(x => x.Id == containerAppRepairTaskId);
            containerAppRepairTask.CancellationTokenSource.Cancel();

            return null;
        }
        catch (FunctionFatalError e)
        {
            libpkappsNetContext.SetContainerFuncFatalError(e);

            return "fatal_error";
        }
        catch (Exception e)
        {
            libpkappsNetContext.SetContainerFuncFatalError(new FunctionFatalError(e));

            return "fatal_error";
        }
    }

    [return: MarshalAs(UnmanagedType.LPUTF8Str)]
    public static string cancelTalteNoAppUpdateTask(int talteNoAppUpdateTaskId)
    {
        using var libpkappsNetContext = new _LibpkappsNetContext("cancelTalteNoAppUpdateTask");

        try
        {
            int containerAppUpdateTaskId = talteNoAppUpdateTaskId;

            // This works like the install cancel but searches the AppUpdateTasks list.
            AppUpdateTaskState containerAppUpdateTask =
                _containerAppTasksState.AppUpdateTasks.FirstOrDefault(x => x.Id == containerAppUpdateTaskId);
            containerAppUpdateTask.CancellationTokenSource.Cancel();

            return null;
        }
        catch (FunctionFatalError e)
        {
            libpkappsNetContext.SetContainerFuncFatalError(e);

            return "fatal_error";
        }
        catch (Exception e)
        {
            libpkappsNetContext.SetContainerFuncFatalError(new FunctionFatalError(e));

            return "fatal_error";
        }
    }

    /// <summary>
    /// Both flags are marshaled as one byte each (U1) and passed straight to the directory creator.
    /// A null return means the directory was created or accepted.
    /// </summary>
    [return: MarshalAs(UnmanagedType.LPUTF8Str)]
    public static string createTalteNoAppDir(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string talteNoAppDirPath,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string talteNoAppOverrideMetaDataFileName,
        [MarshalAs(UnmanagedType.U1)] bool isOverwritingOtherTalteNoAppDirAllowed,
        [MarshalAs(UnmanagedType.U1)] bool isTalteNoAppNotEmptyDirAllowed)
    {
        using var libpkappsNetContext = new _LibpkappsNetContext("createAppDir");

        try
        {
            var appDirPath = new TalteNo.Core.IO.Path(talteNoAppDirPath);
            // A null override file name stays a null Text? instead of being wrapped, so App
            // receives no override.
            var appOverrideMetaDataFileName =
                talteNoAppOverrideMetaDataFileName != null ? new Text(talteNoAppOverrideMetaDataFileName) : (Text?)null;
            var talteNoApp = new TalteNo.Apps.App(appDirPath, appOverrideMetaDataFileName);

            // The delegate is resolved from the context's container on every call, not cached
            // across calls.
            CreateAppRootDirDelegate createAppRootDir = libpkappsNetContext.ContainerResolve<CreateAppRootDirDelegate>();
            // The two flags are passed in declaration order as the second and third arguments,
            // followed by four nulls.
            createAppRootDir(
                talteNoApp,
                isOverwritingOtherTalteNoAppDirAllowed,
                isTalteNoAppNotEmptyDirAllowed,
                null,
                null,
                null,
                null);

            return null;
        }
        catch (UnauthorizedAccessToAppRootDir)
        {
            // The four directory errors each map to one fixed code and are not recorded on the
            // context, unlike the two fatal branches below.
            return "unauthorized_access_to_talteno_app_dir";
        }
        catch (FileIsConflictingWithAppRootDir)
        {
            return "file_is_conflicting_with_talteno_app_dir";
        }
        catch (OtherAppRootDirIsConflictingWithAppRootDir)
        {
            return "other_talteno_app_dir_is_conflicting_with_talteno_app_dir";
        }
        catch (AppRootDirIsNotEmpty)
        {
            return "talteno_app_dir_is_not_empty";
        }
        catch (FunctionFatalError e)
        {
            libpkappsNetContext.SetContainerFuncFatalError(e);

            return "fatal_error";
        }
        catch (Exception e)
        {
            libpkappsNetContext.SetContainerFuncFatalError(new FunctionFatalError(e));

            return "fatal_error";
        }
    }

    /// <summary>
    /// The answer is written through the ref result. On any error return the result is never
    /// assigned, so it keeps whatever value the caller passed in.
    /// </summary>
    [return: MarshalAs(UnmanagedType.LPUTF8Str)]
    public static string getDoesTalteNoAppDirExist(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string talteNoAppDirPath,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string talteNoAppOverrideMetaDataFileName,
        [MarshalAs(UnmanagedType.U1)] ref bool result)
    {
        using var libpkappsNetContext = new _LibpkappsNetContext("getDoesTalteNoAppDirExists");

        try
        {
            var appDirPath = new TalteNo.Core.IO.Path(talteNoAppDirPath);
            var appOverrideMetaDataFileName =
                talteNoAppOverrideMetaDataFileName != null ? new Text(talteNoAppOverrideMetaDataFileName) : (Text?)null;
            // The App is built the same way as in createTalteNoAppDir, so both calls look up the
            // same directory for the same arguments.
            var talteNoApp = new TalteNo.Apps.App(appDirPath, appOverrideMetaDataFileName);

            DoesAppRootDirExistDelegate doesAppRootDirExist = libpkappsNetContext.ContainerResolve<DoesAppRootDirExistDelegate>();
            // Assigning the result is the last step that can throw; once it succeeds, null is
            // returned.
            result = doesAppRootDirExist(talteNoApp, null);

            return null;
        }
        catch (UnauthorizedAccessToAppRootDir)
        {
            return "unauthorized_access_to_talteno_app_dir";
        }
        catch (FunctionFatalError e)
        {
            libpkappsNetContext.SetContainerFuncFatalError(e);

            return "fatal_error";
        }
        catch (Exception e)
        {
            libpkappsNetContext.SetContainerFuncFatalError(new FunctionFatalError(e));

            return "fatal_error";
        }
    }

    [return: MarshalAs(UnmanagedType.LPUTF8Str)]
    public static string getDoesTalteNoAppDirHasFreeSpaceForInstallTask(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string talteNoAppDirPath,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string talteNoAppOverrideMetaDataFileName,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string talteNoAppSecret,
        int talteNoAppTargetVersionId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string talteNoAppLicenseKey,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string talteNoAppAuthKey,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string talteNoAppPassword,
        ref bool result)
    {
        using var libpkappsNetContext = new _LibpkappsNetContext("getDoesTalteNoAppDirExists");

        try
        {
            var appDirPath = new TalteNo.Core.IO.Path(talteNoAppDirPath);
            var appOverrideMetaDataFileName =
                talteNoAppOverrideMetaDataFileName != null ? new Text(talteNoAppOverrideMetaDataFileName) : (Text?)null;
            // The secret and the target version id are always wrapped. The license key, auth key
            // and password become null when their strings are null.
            var appSecret = new AppSecret(talteNoAppSecret);
            var appTargetVersionId = new AppVersionId(talteNoAppTargetVersionId);
            var appLicenseKey =
                talteNoAppLicenseKey != null ? new AppLicenseKey(talteNoAppLicenseKey) : (AppLicenseKey?)null;
            var appAuthKey =
                talteNoAppAuthKey != null ? new AppAuthKey(talteNoAppAuthKey) : (AppAuthKey?)null;
            var appPassword =
                talteNoAppPassword != null ? new AppPassword(talteNoAppPassword) : (AppPassword?)null;

            var talteNoApp = new TalteNo.Apps.App(appDirPath, appOverrideMetaDataFileName);
            // The remote pairs the app secret with the optional auth key; the license key and
            // password go to the check separately.
            var talteNoAppRemote = new AppRemote(appSecret, appAuthKey);

            // The check receives a callback that rethrows any error handed to it as
            // UnpredictedException, so such errors leave this method through the catch blocks
            // below.
            DoesDirHaveFreeSpaceForUpdatingAppDelegate doesDirHaveFreeSpaceForUpdatingApp =
                libpkappsNetContext.ContainerResolve<DoesDirHaveFreeSpaceForUpdatingAppDelegate>();

            // The validation mode is left at its default here. The repair variant passes
            // AppValidationMode.Hashes instead.
            result = doesDirHaveFreeSpaceForUpdatingApp(
                talteNoApp,
                talteNoAppRemote,
                appTargetVersionId,
                appLicenseKey,
                appPassword,
                default,
                default,
                e => throw new UnpredictedException(e),
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null);

            // The ref result is set only if the whole check returns normally.
            return null;
        }
        catch (UnauthorizedAccessToAppRootDir)
        {
            // Each expected failure disposes the context and returns its own code. Only the two
            // fatal branches at the end record an error on the context.
            libpkappsNetContext.Dispose();
            return "unauthorized_access_to_talteno_app_dir";
        }
        catch (InvalidAppAuthKey)
        {
            // The auth key gets two codes, invalid and expired, so the caller can tell a wrong key
            // from an outdated one.
            libpkappsNetContext.Dispose();
            return "talteno_app_auth_key_is_invalid";
        }
        catch (ExpiredAppAuthKey)
        {
            libpkappsNetContext.Dispose();
            return "talteno_app_auth_key_is_expired";
        }
        catch (AppLicenseKeyRequired)
        {
            // The license key errors run from missing (required), to not accepted (invalid), to
            // refused (blocked).
            libpkappsNetContext.Dispose();
            return "talteno_app_license_key_is_required";
        }
        catch (InvalidAppLicenseKey)
        {
            libpkappsNetContext.Dispose();
            return "talteno_app_license_key_is_invalid";
        }
        catch (BlockedAppLicenseKey)
        {
            libpkappsNetContext.Dispose();
            return "talteno_app_license_key_is_blocked";
        }
        catch (InvalidAppPassword)
        {
            libpkappsNetContext.Dispose();
            return "talteno_app_password_is_invalid";
        }
        catch (FunctionFatalError e)
        {
            // The fatal error is recorded before Dispose, so it is set on the context while the
            // context is still live.
            libpkappsNetContext.SetContainerFuncFatalError(e);
            libpkappsNetContext.Dispose();

            return "fatal_error";
        }
        catch (Exception e)
        {
            libpkappsNetContext.SetContainerFuncFatalError(new FunctionFatalError(e));
            libpkappsNetContext.Dispose();

            return "fatal_error";
        }
    }

    /// <summary>
    /// Same contract and error codes as the install space check, plus
    /// "talteno_app_dir_does_not_exist".
    /// </summary>
    [return: MarshalAs(UnmanagedType.LPUTF8Str)]
    public static string getDoesTalteNoAppDirHasFreeSpaceForRepairTask(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string talteNoAppDirPath,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string talteNoAppOverrideMetaDataFileName,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string talteNoAppSecret,
        int talteNoAppTargetVersionId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string talteNoAppLicenseKey,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string talteNoAppAuthKey,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string talteNoAppPassword,
        ref bool result)
    {
        // This takes the same arguments as the install space check and reads them the same way;
        // the difference is the existence check and the validation mode.
        using var libpkappsNetContext = new _LibpkappsNetContext("getDoesTalteNoAppDirExists");

        try
        {
            var appDirPath = new TalteNo.Core.IO.Path(talteNoAppDirPath);
            var appOverrideMetaDataFileName =
                talteNoAppOverrideMetaDataFileName != null ? new Text(talteNoAppOverrideMetaDataFileName) : (Text?)null;
            var appSecret = new AppSecret(talteNoAppSecret);
            var appTargetVersionId = new AppVersionId(talteNoAppTargetVersionId);
            var appLicenseKey =
                talteNoAppLicenseKey != null ? new AppLicenseKey(talteNoAppLicenseKey) : (AppLicenseKey?)null;
            var appAuthKey =
                talteNoAppAuthKey != null ? new AppAuthKey(talteNoAppAuthKey) : (AppAuthKey?)null;
            var appPassword =
                talteNoAppPassword != null ? new AppPassword(talteNoAppPassword) : (AppPassword?)null;

            var talteNoApp = new TalteNo.Apps.App(appDirPath, appOverrideMetaDataFileName);
            var talteNoAppRemote = new AppRemote(appSecret, appAuthKey);

            // Existence is checked first, so a missing directory gets its own code instead of
            // going through the space check.
            DoesAppRootDirExistDelegate doesAppRootDirExist = libpkappsNetContext.ContainerResolve<DoesAppRootDirExistDelegate>();
            if (!doesAppRootDirExist(talteNoApp, null))
            {
                // The exception is thrown and caught within this same method, turning a false
                // answer into the "talteno_app_dir_does_not_exist" code.
                throw new AppRootDirDoesNotExist(null);
            }

            DoesDirHaveFreeSpaceForUpdatingAppDelegate doesDirHaveFreeSpaceForUpdatingApp =
                libpkappsNetContext.ContainerResolve<DoesDirHaveFreeSpaceForUpdatingAppDelegate>();

            // The result is assigned only when the directory exists and the space check returns
            // normally. Otherwise the caller's value is left unchanged.
            result = doesDirHaveFreeSpaceForUpdatingApp(
                talteNoApp,
                talteNoAppRemote,
                appTargetVersionId,
                appLicenseKey,
                appPassword,
                AppValidationMode.Hashes,
                default,
                e => throw new UnpredictedException(e),
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null);

            return null;
        }
        catch (AppRootDirDoesNotExist)
        {
            // This code is returned only from the explicit existence check above.
            libpkappsNetContext.Dispose();
            return "talteno_app_dir_does_not_exist";
        }
        catch (UnauthorizedAccessToAppRootDir)
        {
            libpkappsNetContext.Dispose();
            return "unauthorized_access_to_talteno_app_dir";
        }
        catch (InvalidAppAuthKey)
        {
            libpkappsNetContext.Dispose();
            return "talteno_app_auth_key_is_invalid";
        }
        catch (ExpiredAppAuthKey)
        {
            libpkappsNetContext.Dispose();
            return "talteno_app_auth_key_is_expired";
        }
        catch (AppLicenseKeyRequired)
        {
            libpkappsNetContext.Dispose();
            return "talteno_app_license_key_is_required";
        }
        catch (InvalidAppLicenseKey)
        {
            libpkappsNetContext.Dispose();
            return "talteno_app_license_key_is_invalid";
        }
        catch (BlockedAppLicenseKey)
        {
            libpkappsNetContext.Dispose();
            return "talteno_app_license_key_is_blocked";
        }
        catch (InvalidAppPassword)
        {
            libpkappsNetContext.Dispose();
            return "talteno_app_password_is_invalid";
        }
        catch (FunctionFatalError e)
        {
            // As in the install variant, the error is recorded on the context first and then the
            // context is disposed before "fatal_error" is returned.
            libpkappsNetContext.SetContainerFuncFatalError(e);
            libpkappsNetContext.Dispose();

            return "fatal_error";
        }
        catch (Exception e)
        {
            libpkappsNetContext.SetContainerFuncFatalError(new FunctionFatalError(e));
            libpkappsNetContext.Dispose();

            return "fatal_error";
        }
    }
}
