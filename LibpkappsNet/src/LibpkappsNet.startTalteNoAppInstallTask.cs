/*
 * Starts a background install of an app directory to a target version and exports it with UTF-8
 * string marshalling for native callers. Before anything is queued, the method checks that the
 * directory exists and needs no repair. It also checks that the app is not already installed,
 * unless an earlier operation failed and left install state behind. It then registers a new task
 * state in the shared _containerAppTasksState and queues the work on the thread pool. The worker
 * runs the resolved update delegate, saves resumable progress after each report, retries when the
 * target version is not yet found remotely, and maps exceptions to task error codes before marking
 * the task Finished. The method returns null and fills result with the task id on success, or
 * returns a short error code string when a check fails.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using TalteNo.Apps;
using TalteNo.Apps.Updating;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;
using Path = TalteNo.Core.IO.Path;

public static partial class LibpkappsNet
{
    #region Exported methods

    /// <summary>
    /// The returned string is null on success and otherwise a snake_case error code, so native
    /// callers must test it before reading result.
    /// </summary>
    [return: MarshalAs(UnmanagedType.LPUTF8Str)]
    public static string startTalteNoAppInstallTask(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string talteNoAppDirPath,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? talteNoAppOverrideMetaDataFileName,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string talteNoAppSecret,
        int talteNoAppTargetVersionId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? talteNoAppLicenseKey,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? talteNoAppAuthKey,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? talteNoAppPassword,
        ref StartTalteNoAppInstallTaskResult result)
    {
        // The context resolves the delegates used below. It is disposed either in one of the
        // failure catches or, once the worker has been queued, in the worker's finally block.
        _LibpkappsNetContext libpkappsNetContext = new _LibpkappsNetContext("talteNoAppInstallTask");

        try
        {
            // A null override meta data file name is passed on as null rather than wrapped.
            App containerApp = new App(new Path(talteNoAppDirPath), talteNoAppOverrideMetaDataFileName != null ? new TalteNo.Core.Text(talteNoAppOverrideMetaDataFileName) : null);
            // The auth key is optional; the secret is always wrapped.
            TalteNo.Apps.Remote.AppRemote containerAppRemote = new TalteNo.Apps.Remote.AppRemote(secret: new AppSecret(talteNoAppSecret), authKey: talteNoAppAuthKey != null ? new AppAuthKey(talteNoAppAuthKey) : null);
            AppVersionId containerAppTargetVersionId = new AppVersionId(talteNoAppTargetVersionId);
            AppLicenseKey? containerAppLicenseKey = talteNoAppLicenseKey != null ? new AppLicenseKey(talteNoAppLicenseKey) : null;
            AppPassword? containerAppPassword = talteNoAppPassword != null ? new AppPassword(talteNoAppPassword) : null;
            if (!libpkappsNetContext.ContainerResolve<DoesAppRootDirExistDelegate>()(containerApp, null))
            {
                throw new AppRootDirDoesNotExist(null);
            }

            // The callback turns errors reported by the check into UnpredictedException, which
            // ends in one of the fatal_error branches below.
            if (libpkappsNetContext.ContainerResolve<DoesAppNeedRepairDelegate>()(containerApp, e => throw new UnpredictedException(e), null))
            {
                throw new AppNeedsRepair(null);
            }

            AppLastFilesOperationTaskState? appLastFilesOperationTaskState =
                libpkappsNetContext.ContainerResolve<GetAppLastFilesOperationTaskStateDelegate>()(containerApp, e => throw new UnpredictedException(e), null);
            // The value is true when any of the last install, update or repair states carries an
            // error. For example, if only a failed update is recorded, it is true while the last
            // install state is null, so the branch below throws StartingAppTaskIsForbidden.
            bool containerHasAppLastFilesOperationTaskFailed = appLastFilesOperationTaskState.HasValue && ((appLastFilesOperationTaskState.Value.AppLastInstallTaskState.HasValue && appLastFilesOperationTaskState.Value.AppLastInstallTaskState.Value.Error.HasValue) || (appLastFilesOperationTaskState.Value.AppLastUpdateTaskState.HasValue && appLastFilesOperationTaskState.Value.AppLastUpdateTaskState.Value.Error.HasValue) || (appLastFilesOperationTaskState.Value.AppLastRepairTaskState.HasValue && appLastFilesOperationTaskState.Value.AppLastRepairTaskState.Value.Error.HasValue));
            AppLastInstallTaskState? containerAppLastInstallTaskState = appLastFilesOperationTaskState.HasValue ? appLastFilesOperationTaskState.Value.AppLastInstallTaskState : null;
            // After a failed operation, the installed check is skipped, so an interrupted install
            // can be resumed over partly written files. Only a recorded install state allows that
            // resumption.
            if (appLastFilesOperationTaskState.HasValue && containerHasAppLastFilesOperationTaskFailed)
            {
                if (!containerAppLastInstallTaskState.HasValue)
                {
                    throw new StartingAppTaskIsForbidden(null);
                }
            }
            else if (libpkappsNetContext.ContainerResolve<IsAppInstalledDelegate>()(containerApp, e => throw new UnpredictedException(e), null))
            {
                throw new AppIsAlreadyInstalled(null);
            }
            // When resuming, the previous install's saved progress seeds the new task, so pollers
            // see it before the first report arrives.
            AppFilesOperationTaskProgress? containerAppLastInstallTaskStateProgress = containerAppLastInstallTaskState?.Progress;
            // The id comes from the shared counter and is handed back to the caller through
            // result.
            AppInstallTaskState containerAppInstallTaskState = new AppInstallTaskState
            {
                Id = ++_containerAppTasksState.LastAppTaskId,
                Status = AppInstallTaskStatus.Initializing,
                CancellationTokenSource = new CancellationTokenSource(),
                Progress = containerHasAppLastFilesOperationTaskFailed ? containerAppLastInstallTaskStateProgress : null
            };
            // The task is added before the work is queued, so a caller polling with the returned
            // id can always find it.
            _containerAppTasksState.AppInstallTasks.Add(
                containerAppInstallTaskState);
            // Both delegates are resolved on the calling thread, before the worker starts using
            // the context.
            SetAppLastFilesOperationTaskStateDelegate containerSetAppLastFilesOperationTaskState =
                libpkappsNetContext.ContainerResolve<SetAppLastFilesOperationTaskStateDelegate>();
            WriteAppMetaDataCacheDelegate containerWriteAppMetaDataCache =
                libpkappsNetContext.ContainerResolve<WriteAppMetaDataCacheDelegate>();
            ThreadPool.QueueUserWorkItem(_ =>
            {
                // This holds the progress that is persisted in the finally block. It stays null if
                // no report ever arrived.
                AppFilesOperationTaskProgress? containerAppLastFilesOperationTaskProgress = null;
                try
                {
                    UpdateAppDelegate updateApp = libpkappsNetContext.ContainerResolve<UpdateAppDelegate>();
                    // The loop repeats the whole update only after AppRemoteVersionNotFound. Any
                    // other exception leaves the loop and reaches the outer catches.
                    bool restarting = true;
                    while (restarting)
                    {
                        restarting = false;

                        try
                        {
                            // Metadata validation is used, and the token of the task's
                            // CancellationTokenSource is passed, so a cancellation surfacing as
                            // OperationCanceledException is recorded as Cancelled.
                            updateApp(containerApp, containerAppRemote, containerAppTargetVersionId, containerAppLicenseKey, containerAppPassword, AppValidationMode.MetaData, updateAppProgress =>
                            {
                                // The status stays Initializing until the first progress report arrives.
                                containerAppInstallTaskState.Status = AppInstallTaskStatus.Processing;
                                AppFilesOperationTaskProgress appFilesOperationTaskProgress = new AppFilesOperationTaskProgress(packagesProcessedBytesCount: updateAppProgress.PackagesProcessedBytesCount, packagesTotalBytesCount: updateAppProgress.PackagesTotalBytesCount, packagesProcessedBytesCountPerSecond: updateAppProgress.PackagesProcessedBytesCountPerSecond, filesProcessedBytesCount: updateAppProgress.FilesProcessedBytesCount, filesTotalBytesCount: updateAppProgress.FilesTotalBytesCount, filesProcessedBytesCountPerSecond: updateAppProgress.FilesProcessedBytesCountPerSecond);
                                // The adjustment applies only when resuming a failed install of
                                // the same target version. Both counts are raised by the bytes
                                // processed earlier. For example, 400 bytes earlier plus a report
                                // of 100 of 600 is shown as 500 of 1000.
                                if (containerAppLastInstallTaskStateProgress.HasValue && containerHasAppLastFilesOperationTaskFailed && containerAppLastInstallTaskState.HasValue && containerAppLastInstallTaskState.Value.VersionId.HasValue && containerAppLastInstallTaskState.Value.VersionId == containerAppTargetVersionId)
                                {
                                    appFilesOperationTaskProgress =
                                        appFilesOperationTaskProgress.ModifyPackagesProcessedBytesCount(
                                            new BytesCount(appFilesOperationTaskProgress.PackagesProcessedBytesCount +
                                            containerAppLastInstallTaskStateProgress.Value.PackagesProcessedBytesCount));
                                    appFilesOperationTaskProgress =
                                        appFilesOperationTaskProgress.ModifyPackagesTotalBytesCount(
                                            new BytesCount(appFilesOperationTaskProgress.PackagesTotalBytesCount +
                                            containerAppLastInstallTaskStateProgress.Value.PackagesProcessedBytesCount));
                                }
                                containerAppInstallTaskState.Progress = appFilesOperationTaskProgress;
                                // The saved progress leaves out the bytes of the package file
                                // still in progress, so a resume counts only finished files. For
                                // example, 500 processed with 120 in the current file saves 380; a
                                // null current count subtracts 0.
                                containerAppLastFilesOperationTaskProgress = appFilesOperationTaskProgress.ModifyPackagesProcessedBytesCount(new BytesCount(appFilesOperationTaskProgress.PackagesProcessedBytesCount - (updateAppProgress.PackagesCurrentFileProcessedBytesCount?.Value ?? 0L)));
                                // Each report is saved with error Cancelled. If the process stops
                                // mid-install, the next call therefore sees a failed install and
                                // resumes it. Errors from saving are ignored by the empty
                                // callbacks.
                                containerSetAppLastFilesOperationTaskState(containerApp, new AppLastFilesOperationTaskState(appLastInstallTaskState: new AppLastInstallTaskState(versionId: containerAppTargetVersionId, progress: containerAppLastFilesOperationTaskProgress, error: AppInstallTaskError.Cancelled), appLastUpdateTaskState: null, appLastRepairTaskState: null), _ => { }, _ => { });
                            }, containerAppInstallTaskState.CancellationTokenSource.Token, e => throw new UnpredictedException(e), null, null, null, null, null, null, null, null, null, null);
                        }
                        catch (TalteNo.Apps.Remote.AppRemoteVersionNotFound)
                        {
                            // talteno version is desynced, wait 30 sec and fetch new version for target version
                            containerAppInstallTaskState.Status = AppInstallTaskStatus.WaitingForTargetVersionToBePublished;
                            // This blocks the pool thread for 30 seconds before retrying.
                            Thread.Sleep(30000);
                            // Every remote info cache is cleared, so the retry fetches fresh
                            // version data instead of reusing the data that lacked the target
                            // version.
                            containerAppRemote.InfoCache = null;
                            containerAppRemote.DiffInfoCache.Clear();
                            containerAppRemote.ContentInfoCache.Clear();
                            containerAppRemote.VersionDirsInfoCache.Clear();
                            containerAppRemote.VersionMetaInfoCache.Clear();
                            containerAppRemote.VersionFilesInfoCache.Clear();
                            containerAppRemote.VersionEntriesInfoCache.Clear();
                            // Status stays WaitingForTargetVersionToBePublished until the retried
                            // update reports progress again.
                            restarting = true;
                        }
                    }
                }
                catch (UnauthorizedAccessToAppRootDir)
                {
                    // Each catch below maps one exception type to a task error code. Error stays
                    // null when the update completes without throwing.
                    containerAppInstallTaskState.Error = AppInstallTaskError.UnauthorizedAccessToAppDir;
                }
                catch (InvalidAppAuthKey)
                {
                    containerAppInstallTaskState.Error = AppInstallTaskError.InvalidAppAuthKey;
                }
                catch (ExpiredAppAuthKey)
                {
                    containerAppInstallTaskState.Error = AppInstallTaskError.ExpiredAppAuthKey;
                }
                catch (AppLicenseKeyRequired)
                {
                    containerAppInstallTaskState.Error = AppInstallTaskError.RequiredAppLicenseKey;
                }
                catch (InvalidAppLicenseKey)
                {
                    containerAppInstallTaskState.Error = AppInstallTaskError.InvalidAppLicenseKey;
                }
                catch (BlockedAppLicenseKey)
                {
                    containerAppInstallTaskState.Error = AppInstallTaskError.BlockedAppLicenseKey;
                }
                catch (InvalidAppPassword)
                {
                    containerAppInstallTaskState.Error = AppInstallTaskError.InvalidAppPassword;
                }
                catch (OutOfAppRootDirFreeSpace)
                {
                    containerAppInstallTaskState.Error = AppInstallTaskError.OutOfAppDirFreeSpace;
                }
                catch (OperationCanceledException)
                {
                    containerAppInstallTaskState.Error = AppInstallTaskError.Cancelled;
                }
                catch (FunctionFatalError ffe)
                {
                    // Any failure outside the mapped cases becomes Fatal. The exception
                    // is kept on the context for later inspection.
                    containerAppInstallTaskState.Error = AppInstallTaskError.Fatal;
                    libpkappsNetContext.SetContainerFuncFatalError(ffe);
                }
                catch (Exception e)
                {
                    containerAppInstallTaskState.Error = AppInstallTaskError.Fatal;
                    // Exceptions of other types are wrapped so the context always stores a
                    // FunctionFatalError.
                    libpkappsNetContext.SetContainerFuncFatalError(new FunctionFatalError(e));
                }
                finally
                {
                    try
                    {
                        // The outcome and last progress are saved even when the install failed.
                        // Errors while saving are swallowed so the Finished status and disposal
                        // below always happen.
                        containerSetAppLastFilesOperationTaskState(containerApp, new AppLastFilesOperationTaskState(appLastInstallTaskState: new AppLastInstallTaskState(versionId: containerAppTargetVersionId, progress: containerAppLastFilesOperationTaskProgress, error: containerAppInstallTaskState.Error), appLastUpdateTaskState: null, appLastRepairTaskState: null), _ => { }, _ => { });
                        // The app's meta data cache is rewritten after the outcome has been saved,
                        // with its errors ignored.
                        containerWriteAppMetaDataCache(containerApp, _ => { });
                    }
                    catch
                    {
                    }
                    // Finished is set only after Error, so a caller that sees Finished also sees
                    // the final error value, which is null on success.
                    containerAppInstallTaskState.Status = AppInstallTaskStatus.Finished;
                    // The context is disposed here rather than by the caller, because the worker
                    // uses it until this point.
                    libpkappsNetContext.Dispose();
                }
            });

            // Result is assigned only on this path; every error return leaves it unchanged.
            result = new StartTalteNoAppInstallTaskResult
            {
                talteNoAppInstallTaskId = containerAppInstallTaskState.Id
            };
            // Null signals that the task was queued; its outcome must be read from the task state
            // through the returned id.
            return null;
        }
        catch (AppRootDirDoesNotExist)
        {
            libpkappsNetContext.Dispose();
            // Each precondition failure disposes the context itself, because no worker was queued
            // to do it.
            return "talteno_app_dir_does_not_exist";
        }
        catch (UnauthorizedAccessToAppRootDir)
        {
            libpkappsNetContext.Dispose();
            return "unauthorized_access_to_talteno_app_dir";
        }
        catch (AppNeedsRepair)
        {
            libpkappsNetContext.Dispose();
            return "talteno_app_needs_repair";
        }
        catch (StartingAppTaskIsForbidden)
        {
            libpkappsNetContext.Dispose();
            return "starting_talteno_app_task_is_forbidden";
        }
        catch (AppIsAlreadyInstalled)
        {
            libpkappsNetContext.Dispose();
            return "talteno_app_is_already_installed";
        }
        catch (FunctionFatalError ffe)
        {
            // The fatal error is stored on the context before disposal, for later inspection.
            libpkappsNetContext.SetContainerFuncFatalError(ffe);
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

    #endregion
}
