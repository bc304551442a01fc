/*
 * Exposes two entry points that start a repair or an uninstall of an app directory on the thread
 * pool and return at once with a task id. Each call creates its own context, resolves delegates
 * through it and checks that the app root directory exists. It then registers a task state object
 * in the shared _containerAppTasksState and queues the work. The background work writes its
 * outcome into that task state and disposes the context. Failures before queuing come back as
 * short snake_case code strings, while null means success and the result struct is filled. Repair
 * also reads the last saved files-operation state, so a failed earlier run can resume its
 * progress, and saves progress on every report.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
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
    /// Starts a repair toward talteNoAppTargetVersionId and returns null with
    /// result.talteNoAppRepairTaskId set, or an error code with result left untouched. Optional
    /// arguments that arrive as null stay null in their wrapped form.
    /// </summary>
    [return: MarshalAs(UnmanagedType.LPUTF8Str)]
    public static string? startTalteNoAppRepairTask(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string talteNoAppDirPath,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? talteNoAppOverrideMetaDataFileName,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string talteNoAppSecret,
        int talteNoAppTargetVersionId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? talteNoAppLicenseKey,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? talteNoAppAuthKey,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? talteNoAppPassword,
        ref StartTalteNoAppRepairTaskResult result)
    {
        // On the success path the queued work owns this context and disposes it in its finally
        // block. On an early failure the catch blocks below dispose it instead.
        _LibpkappsNetContext libpkappsNetContext = new("talteNoAppRepairTask");
        try
        {
            Path containerAppDirPath = new(talteNoAppDirPath);
            Text? containerAppOverrideMetaDataFileName = talteNoAppOverrideMetaDataFileName != null
                ? new Text(talteNoAppOverrideMetaDataFileName)
                : null;
            AppSecret containerAppSecret = new(talteNoAppSecret);
            AppVersionId containerAppTargetVersionId = new(talteNoAppTargetVersionId);
            AppLicenseKey? containerAppLicenseKey = talteNoAppLicenseKey != null
                ? new AppLicenseKey(talteNoAppLicenseKey)
                : null;
            AppAuthKey? containerAppAuthKey = talteNoAppAuthKey != null ? new AppAuthKey(talteNoAppAuthKey) : null;
            AppPassword? containerAppPassword = talteNoAppPassword != null
                ? new AppPassword(talteNoAppPassword)
                : null;

            // The override metadata file name may be null, in which case App receives null for it.
            App containerApp = new(containerAppDirPath, containerAppOverrideMetaDataFileName);
            // The auth key is optional. The repair loop below clears this remote's caches between
            // retries.
            AppRemote containerAppRemote = new(containerAppSecret, containerAppAuthKey);

            // The check runs before any task is registered, so a missing directory yields
            // "talteno_app_dir_does_not_exist" and no task id is used up.
            if (!libpkappsNetContext.ContainerResolve<DoesAppRootDirExistDelegate>()(containerApp, null))
            {
                throw new AppRootDirDoesNotExist();
            }

            // Any error reported while reading the saved state is rethrown wrapped in
            // UnpredictedException, which aborts the start before a task exists.
            AppLastFilesOperationTaskState? appLastFilesOperationTaskState =
                libpkappsNetContext.ContainerResolve<GetAppLastFilesOperationTaskStateDelegate>()(containerApp,
                    e => throw new UnpredictedException(e), null);

            // True when any of the last install, update or repair states carries an error. Because
            // progress reports save Cancelled as a provisional error, a process that died
            // mid-repair also counts as failed here.
            bool containerHasAppLastFilesOperationTaskFailed = ((appLastFilesOperationTaskState?.AppLastInstallTaskState
                                                                 ?.Error != null) ||
                                                                (appLastFilesOperationTaskState
                                                                    ?.AppLastUpdateTaskState
                                                                    ?.Error != null) ||
                                                                (appLastFilesOperationTaskState
                                                                    ?.AppLastRepairTaskState
                                                                    ?.Error !=
                                                                 null));

            // Kept separately because the resume check in the progress callback compares its
            // VersionId with the target.
            AppLastRepairTaskState? containerAppLastRepairTaskState =
                appLastFilesOperationTaskState?.AppLastRepairTaskState;
            AppFilesOperationTaskProgress? containerAppLastRepairTaskStateProgress =
                containerAppLastRepairTaskState?.Progress;

            // The id comes from pre-incrementing the shared counter, so with LastAppTaskId at 4
            // this task gets 5. Progress is seeded from the saved repair progress only after a
            // failed run, so pollers see the earlier figure before the first new report.
            AppRepairTaskState containerAppRepairTaskState = new()
            {
                Id = ++_containerAppTasksState.LastAppTaskId,
                Status = AppRepairTaskStatus.Initializing,
                CancellationTokenSource = new CancellationTokenSource(),
                Progress = containerHasAppLastFilesOperationTaskFailed ? containerAppLastRepairTaskStateProgress : null,
            };
            // The task is registered before the work is queued, so the returned id can be looked
            // up as soon as this method returns.
            _containerAppTasksState.AppRepairTasks.Add(containerAppRepairTaskState);

            // Both delegates are resolved here on the calling thread and captured for the
            // background work and its finally block.
            SetAppLastFilesOperationTaskStateDelegate containerSetAppLastFilesOperationTaskState =
                libpkappsNetContext.ContainerResolve<SetAppLastFilesOperationTaskStateDelegate>();
            WriteAppMetaDataCacheDelegate containerWriteAppMetaDataCache =
                libpkappsNetContext.ContainerResolve<WriteAppMetaDataCacheDelegate>();

            // Everything from here on runs on a pool thread, after the method has already returned
            // the task id.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                AppFilesOperationTaskProgress? containerAppLastFilesOperationTaskProgress = null;
                try
                {
                    UpdateAppDelegate containerUpdateApp = libpkappsNetContext.ContainerResolve<UpdateAppDelegate>();

                    // Only AppRemoteVersionNotFound sets restarting again. Every other exception
                    // leaves the loop and reaches the outer catches.
                    bool restarting = true;
                    while (restarting)
                    {
                        restarting = false;
                        try
                        {
                            // The repair runs through the update delegate with
                            // AppValidationMode.Hashes. Its cancellation token comes from the task
                            // state, so a cancel surfaces as OperationCanceledException in the
                            // catches below.
                            containerUpdateApp(containerApp, containerAppRemote, containerAppTargetVersionId,
                                containerAppLicenseKey, containerAppPassword,
                                AppValidationMode.Hashes, updateAppProgress =>
                                {
                                    // Status stays Initializing until the first progress report
                                    // arrives.
                                    containerAppRepairTaskState.Status = AppRepairTaskStatus.Processing;

                                    AppFilesOperationTaskProgress progress = new(
                                        updateAppProgress.PackagesProcessedBytesCount,
                                        updateAppProgress.PackagesTotalBytesCount,
                                        updateAppProgress.PackagesProcessedBytesCountPerSecond,
                                        updateAppProgress.FilesProcessedBytesCount,
                                        updateAppProgress.FilesTotalBytesCount,
                                        updateAppProgress.FilesProcessedBytesCountPerSecond);

                                    // The saved repair progress is added only when an earlier
                                    // operation failed, saved progress exists and the saved repair
                                    // version equals the target. Example: a saved processed count
                                    // of 400 and a current report of 100 of 600 bytes become 500
                                    // processed of 1000 total. The total also grows by the saved
                                    // processed count, not by the saved total.
                                    if (containerAppLastRepairTaskStateProgress != null &&
                                        containerHasAppLastFilesOperationTaskFailed &&
                                        containerAppLastRepairTaskState?.VersionId != null &&
                                        ((int?)containerAppLastRepairTaskState?.VersionId ==
                                         (int)containerAppTargetVersionId))
                                    {
                                        progress = progress.ModifyPackagesProcessedBytesCount(new BytesCount((long)(progress
                                            .PackagesProcessedBytesCount +
                                            containerAppLastRepairTaskStateProgress.Value
                                                .PackagesProcessedBytesCount)));

                                        progress = progress.ModifyPackagesTotalBytesCount(new BytesCount((long)(progress
                                            .PackagesTotalBytesCount +
                                            containerAppLastRepairTaskStateProgress.Value
                                                .PackagesProcessedBytesCount)));
                                    }

                                    // This is the value pollers read, including any resumed bytes.
                                    containerAppRepairTaskState.Progress = progress;

                                    // The figure to persist leaves out the bytes of the file still
                                    // in progress, so a resume restarts from the last whole file.
                                    // Example: 500 processed with 120 bytes into the current file
                                    // saves 380. A null current-file count subtracts 0.
                                    containerAppLastFilesOperationTaskProgress =
                                        progress.ModifyPackagesProcessedBytesCount(new BytesCount(
                                            (long)progress.PackagesProcessedBytesCount -
                                            (updateAppProgress.PackagesCurrentFileProcessedBytesCount?.Value ?? 0L)));

                                    // Progress is saved on every report with the error already set
                                    // to Cancelled. If the process dies mid-run, the next
                                    // start sees a failed repair and resumes from here. The
                                    // finally block overwrites this with the real outcome.
                                    containerSetAppLastFilesOperationTaskState(containerApp,
                                        new AppLastFilesOperationTaskState(null, null,
                                            new AppLastRepairTaskState(containerAppTargetVersionId,
                                                containerAppLastFilesOperationTaskProgress,
                                                AppRepairTaskError.Cancelled)),
                                        _ =>
                                        {
                                        }, _ =>
                                        {
                                        });
                                }, containerAppRepairTaskState.CancellationTokenSource.Token,
                                e => throw new UnpredictedException(e),
                                null, null, null, null, null, null, null, null, null, null);
                        }
                        catch (AppRemoteVersionNotFound)
                        {
                            containerAppRepairTaskState.Status = AppRepairTaskStatus.WaitingForTargetVersionToBePublished;
                            // When the remote version is not found, the status is set to waiting and
                            // the thread waits 30 seconds. Then every remote cache is dropped so
                            // the next attempt fetches fresh data. The loop repeats for as long as
                            // this exception keeps coming, and other exceptions leave the loop.
                            Thread.Sleep(30 * 1000);

                            containerAppRemote.InfoCache = null;
                            containerAppRemote.DiffInfoCache.Clear();
                            containerAppRemote.ContentInfoCache.Clear();
                            containerAppRemote.VersionDirsInfoCache.Clear();
                            containerAppRemote.VersionMetaInfoCache.Clear();
                            containerAppRemote.VersionFilesInfoCache.Clear();
                            containerAppRemote.VersionEntriesInfoCache.Clear();

                            restarting = true;
                        }
                    }
                }
                catch (UnauthorizedAccessToAppRootDir)
                {
                    // Each typed failure maps to its matching AppRepairTaskError. The task stays
                    // registered, and the finally block still marks it Finished.
                    containerAppRepairTaskState.Error = AppRepairTaskError.UnauthorizedAccessToAppDir;
                }
                catch (InvalidAppAuthKey)
                {
                    containerAppRepairTaskState.Error = AppRepairTaskError.InvalidAppAuthKey;
                }
                catch (ExpiredAppAuthKey)
                {
                    containerAppRepairTaskState.Error = AppRepairTaskError.ExpiredAppAuthKey;
                }
                catch (AppLicenseKeyRequired)
                {
                    containerAppRepairTaskState.Error = AppRepairTaskError.RequiredAppLicenseKey;
                }
                catch (InvalidAppLicenseKey)
                {
                    containerAppRepairTaskState.Error = AppRepairTaskError.InvalidAppLicenseKey;
                }
                catch (BlockedAppLicenseKey)
                {
                    containerAppRepairTaskState.Error = AppRepairTaskError.BlockedAppLicenseKey;
                }
                catch (InvalidAppPassword)
                {
                    containerAppRepairTaskState.Error = AppRepairTaskError.InvalidAppPassword;
                }
                catch (OutOfAppRootDirFreeSpace)
                {
                    containerAppRepairTaskState.Error = AppRepairTaskError.OutOfAppDirFreeSpace;
                }
                catch (OperationCanceledException)
                {
                    // This is the error reached when the token from the task's
                    // CancellationTokenSource is cancelled.
                    containerAppRepairTaskState.Error = AppRepairTaskError.Cancelled;
                }
                catch (FunctionFatalError e)
                {
                    // Besides the task error, the failure is stored on the context before the
                    // finally block disposes it.
                    containerAppRepairTaskState.Error = AppRepairTaskError.Fatal;
                    libpkappsNetContext.SetContainerFuncFatalError(e);
                }
                catch (Exception e)
                {
                    // Any other exception is wrapped in FunctionFatalError so the context records
                    // one uniform type.
                    containerAppRepairTaskState.Error = AppRepairTaskError.Fatal;
                    libpkappsNetContext.SetContainerFuncFatalError(new FunctionFatalError(e));
                }
                finally
                {
                    // The empty catch keeps a failure to save state or write the cache from
                    // stopping the Finished status and the disposal below.
                    try
                    {
                        // This records the final outcome, replacing the provisional
                        // Cancelled marker. Error is null on success, so the next start will
                        // not treat this run as failed. The progress saved is the last whole-file
                        // figure, or null if no progress was ever reported.
                        containerSetAppLastFilesOperationTaskState(containerApp,
                            new AppLastFilesOperationTaskState(null, null,
                                new AppLastRepairTaskState(containerAppTargetVersionId,
                                    containerAppLastFilesOperationTaskProgress,
                                    containerAppRepairTaskState.Error)),
                            _ =>
                            {
                            }, _ =>
                            {
                            });

                        // The metadata cache is written after the final state is saved, and any
                        // failure it reports is ignored by the empty handler.
                        containerWriteAppMetaDataCache(containerApp, _ =>
                        {
                        });
                    }
                    catch
                    {
                    }

                    // Finished is set only after the outcome has been persisted, or persisting has
                    // failed, so a poller seeing Finished also sees the final Error.
                    containerAppRepairTaskState.Status = AppRepairTaskStatus.Finished;

                    // The context is disposed once here on the worker thread, which ends its
                    // ownership.
                    libpkappsNetContext.Dispose();
                }
            });

            // The result struct is written only on this success path, and a null return tells the
            // caller to read it.
            result = new StartTalteNoAppRepairTaskResult
            {
                talteNoAppRepairTaskId = containerAppRepairTaskState.Id
            };

            return null;
        }
        catch (AppRootDirDoesNotExist)
        {
            // Each early failure disposes the context itself because no background work was queued
            // to do it.
            libpkappsNetContext.Dispose();
            return "talteno_app_dir_does_not_exist";
        }
        catch (UnauthorizedAccessToAppRootDir)
        {
            libpkappsNetContext.Dispose();
            return "unauthorized_access_to_talteno_app_dir";
        }
        catch (FunctionFatalError e)
        {
            // The fatal error is recorded on the context before disposal, matching what the
            // background catches do.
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
    /// Starts an uninstall and returns null with result.talteNoAppUninstallTaskId set, or an error
    /// code with result left untouched. Unlike repair, it reads no saved state and reports no
    /// progress.
    /// </summary>
    [return: MarshalAs(UnmanagedType.LPUTF8Str)]
    public static string? startTalteNoAppUninstallTask(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string talteNoAppDirPath,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? talteNoAppOverrideMetaDataFileName,
        ref StartTalteNoAppUninstallTaskResult result)
    {
        // The same ownership rule applies as in repair: the queued work disposes this context on
        // success, and the catches below dispose it on early failure.
        _LibpkappsNetContext libpkappsNetContext = new("talteNoAppUninstallTask");

        try
        {
            Path containerAppDirPath = new(talteNoAppDirPath);
            Text? containerAppOverrideMetaDataFileName = talteNoAppOverrideMetaDataFileName != null
                ? new Text(talteNoAppOverrideMetaDataFileName)
                : null;

            App containerApp = new(containerAppDirPath, containerAppOverrideMetaDataFileName);

            // A missing root directory is rejected before a task id is taken from the shared
            // counter.
            if (!libpkappsNetContext.ContainerResolve<DoesAppRootDirExistDelegate>()(containerApp, null))
            {
                throw new AppRootDirDoesNotExist();
            }

            // This task state has no CancellationTokenSource, so Cancelled can arise only from an
            // OperationCanceledException thrown inside the uninstall delegate. The id comes from
            // the same counter as repair tasks.
            AppUninstallTaskState containerAppUninstallTaskState = new()
            {
                Id = ++_containerAppTasksState.LastAppTaskId,
                HasFinished = false
            };
            // The task is registered before queuing, so its id can be looked up immediately.
            _containerAppTasksState.AppUninstallTasks.Add(containerAppUninstallTaskState);

            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    // Errors the delegate reports through the handler are rethrown wrapped in
                    // UnpredictedException and end in the general catch below as Fatal.
                    libpkappsNetContext.ContainerResolve<UninstallAppDelegate>()(containerApp,
                        e => throw new UnpredictedException(e), null);
                }
                catch (UnauthorizedAccessToAppRootDir)
                {
                    // Error is set before the finally block runs, so it is already in place when
                    // HasFinished turns true.
                    containerAppUninstallTaskState.Error =
                        AppUninstallTaskError.UnauthorizedAccessToAppDir;
                }
                catch (OperationCanceledException)
                {
                    containerAppUninstallTaskState.Error = AppUninstallTaskError.Cancelled;
                }
                catch (FunctionFatalError e)
                {
                    containerAppUninstallTaskState.Error = AppUninstallTaskError.Fatal;
                    libpkappsNetContext.SetContainerFuncFatalError(e);
                }
                catch (Exception e)
                {
                    containerAppUninstallTaskState.Error = AppUninstallTaskError.Fatal;
                    libpkappsNetContext.SetContainerFuncFatalError(new FunctionFatalError(e));
                }
                finally
                {
                    // HasFinished is the only completion signal for uninstall tasks and is set on
                    // every path, including failures.
                    containerAppUninstallTaskState.HasFinished = true;

                    // The context is disposed on the worker thread after the outcome has been
                    // recorded.
                    libpkappsNetContext.Dispose();
                }
            });

            // The result struct is written only when the work was queued, and a null return means
            // success.
            result = new StartTalteNoAppUninstallTaskResult
            {
                talteNoAppUninstallTaskId = containerAppUninstallTaskState.Id
            };

            return null;
        }
        catch (AppRootDirDoesNotExist)
        {
            // The early-failure codes match those of the repair entry point, and each branch
            // disposes the context itself.
            libpkappsNetContext.Dispose();
            return "talteno_app_dir_does_not_exist";
        }
        catch (UnauthorizedAccessToAppRootDir)
        {
            libpkappsNetContext.Dispose();
            return "unauthorized_access_to_talteno_app_dir";
        }
        catch (FunctionFatalError e)
        {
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
