/*
 * Advances a pool of background file patches by one step on each call, using two lists in
 * InstallState: a waiting queue and the tasks currently running. Execute first collects each
 * running task whose worker has finished. On success it installs the result, records the new
 * version and adds the file size to install progress; on failure it deletes the temporary files
 * and throws. Then, if fewer than MaxThreads tasks are running, it starts at most one queued task
 * on the thread pool. The worker reports back only through the task's fields, so progress needs
 * repeated calls, and DelegateExecute routes known exceptions to optional handlers.
 */
using System;
using System.IO;
using System.Threading;
using Autofac;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;
using Path = TalteNo.Core.IO.Path;

namespace TalteNo.Apps.Updating.Installation
{
    public class ProcessInstallPackagePatchFileTasksQueue
    {
        /// <summary>
        /// Upper bound on the running list; because each call starts at most one task, the count
        /// climbs to this over several calls.
        /// </summary>
        private const int MaxThreads = 8;

        /// <summary>
        /// Nothing here waits for a worker: a task started on this call is harvested on a later
        /// call, once its IsPatchingFinished is true.
        /// </summary>
        private void Execute(App app, InstallState installState, 
            CancellationToken cancellationToken)
        {
            // Iterates over a copy so finished tasks can be removed from the live list inside the
            // loop.
            foreach (InstallPackagePatchFileTask task in installState.CurrentInstallPackagePatchFileTasks.ToArray())
            {
                // Both handlers yield zero, so a patched file that cannot be measured counts as 0
                // bytes.
                task.FileProcessedBytesCount =
                    GetFileSize(task.PatchedFilePath, _ => new BytesCount(0), _ => new BytesCount(0));

                if (task.IsPatchingFinished)
                {
                    if (task.PatchingException == null)
                    {
                        // Measured again after the finish check, so the size added to progress is
                        // taken from the worker's final output rather than a partial one.
                        task.FileProcessedBytesCount =
                            GetFileSize(task.PatchedFilePath, _ => new BytesCount(0), _ => new BytesCount(0));

                        var filePath = GetAppEntryFullPath(app, task.FilePath);

                        // Only the rsync branch of the worker sets MoveTargetFile, since it writes
                        // to PatchedFilePath; the turbo branch is given only the app file and the
                        // patch, so nothing is moved for it.
                        if (task.MoveTargetFile)
                        {
                            MoveFileOverwrite(task.PatchedFilePath, filePath, null, null, null);
                        }

                        DeleteFileIfExists(task.PatchFilePath, delegate { });
                        DeleteFileIfExists(task.PatchedFilePath, delegate { });

                        // Set after the move, so the target version is recorded only once the new
                        // content is in place.
                        SetAppMetaDataEntry(app, task.FilePath, task.VersionPatchId.TargetVersionId, null);

                        // Example: 1000 bytes already processed plus a 250-byte patched file gives
                        // 1250.
                        installState.FilesProcessedBytesCount =
                            new BytesCount(installState.FilesProcessedBytesCount + task.FileProcessedBytesCount);
                    }
                    else
                    {
                        // Temporary files are removed before the exception is classified, on each
                        // failure path below.
                        DeleteFileIfExists(task.PatchFilePath, delegate { });
                        DeleteFileIfExists(task.PatchedFilePath, delegate { });

                        // Rethrown unchanged so DelegateExecute can pass it to its
                        // onUnauthorizedAccess handler.
                        if (task.PatchingException is UnauthorizedAccess)
                        {
                            throw task.PatchingException;
                        }
                        // When either patch library reports a failure, the app file is deleted and
                        // InconsistentInstallInfo is raised; an error while deleting becomes
                        // UnpredictedException instead.
                        if (task.PatchingException is TalteNo.Librsync.FilePatchingFailure || task.PatchingException is TalteNo.LibTurboPatch.FilePatchingFailure)
                        {
                            DeleteAppFile(app, task.FilePath, null, e => { throw new UnpredictedException(e); });
                            throw new InconsistentInstallInfo(task.PatchingException);
                        }

                        // Any other worker exception is wrapped in UnpredictedException.
                        throw new UnpredictedException(task.PatchingException);
                    }

                    // Reached only on success, because each failure branch throws first.
                    installState.CurrentInstallPackagePatchFileTasks.Remove(task);
                }
            }

            if (installState.CurrentInstallPackagePatchFileTasks.Count < MaxThreads)
            {
                // Find a package that was not yet patched and that does not targets file that is being patched.
                InstallPackagePatchFileTask nextTask = null;
                // Queue order decides which eligible task starts next.
                foreach (InstallPackagePatchFileTask potentialTask in installState.InstallPackagePatchFileTasksQueue)
                {
                    // Matching by path string keeps two patches of one app file from running at
                    // once. Example: a running task targets a.dll and the queue holds a.dll (v2 to
                    // v3) then b.dll; the first is skipped and b.dll starts.
                    int index = installState.CurrentInstallPackagePatchFileTasks.FindIndex(x => (string)x.FilePath == (string)potentialTask.FilePath);
                    if (index == -1)
                    {
                        nextTask = potentialTask;
                        break;
                    }
                }

                // With no eligible task the running list is left as it is for this step.
                if (nextTask != null)
                {
                    // The task joins the running list before its worker is queued, so the next
                    // call's harvest loop and path check both see it.
                    installState.InstallPackagePatchFileTasksQueue.Remove(nextTask);
                    installState.CurrentInstallPackagePatchFileTasks.Add(nextTask);

                    AppEntryInfo? appFileInfo = GetAppEntryInfo(app, nextTask.FilePath, null);

                    // The target must exist as a file; a missing entry or a directory raises
                    // InconsistentInstallInfo.
                    if (appFileInfo == null || appFileInfo.Value.Type == AppEntryType.Directory)
                    {
                        // Update attempt failed
                        throw new InconsistentInstallInfo(null);
                    }

                    // Resolved here, on the calling thread, and captured by the worker closure.
                    var targetAppFilePath = GetAppEntryFullPath(app, nextTask.FilePath);

                    // The worker catches every exception and stores it in PatchingException, so it
                    // is rethrown on the calling thread by the harvest loop.
                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        try
                        {
                            // Clears output left by an earlier attempt so RsyncPatch writes a
                            // fresh file.
                            DeleteFileIfExists(nextTask.PatchedFilePath, null);

                            // The patch format is chosen from the patch file's header, not from
                            // the task.
                            if(IsTurboPatch(nextTask.PatchFilePath))
                            {
                                TurboPatchPatch(targetAppFilePath, nextTask.PatchFilePath);
                            }
                            else
                            {
                                RsyncPatch(targetAppFilePath, nextTask.PatchFilePath, nextTask.PatchedFilePath);
                                // Set only after RsyncPatch returns, so a failed rsync patch does
                                // not trigger the move.
                                nextTask.MoveTargetFile = true;
                            }
                        }
                        catch (Exception e)
                        {
                            nextTask.PatchingException = e;
                        }
                        finally
                        {
                            // Set in finally, after the other fields, so when the harvest loop
                            // sees true, PatchingException and MoveTargetFile already hold their
                            // final values.
                            nextTask.IsPatchingFinished = true;
                        }
                    });
                }
            }
        }

        // Turbo patch starts with "TURBOPATCH" string
        private bool IsTurboPatch(Path path)
        {
            // Reads a 10-byte header and compares it byte by byte with the ASCII marker named
            // above.
            byte[] b = ReadFileBytes((string)path, 10);
            // ReadFileBytes returns a 10-byte array even for a shorter file, with zeros past its
            // end, so such a file fails the letter comparison and is treated as rsync.
            return b.Length >= 10 && b[0] == (byte)'T' && b[1] == (byte)'U' && b[2] == (byte)'R' && b[3] == (byte)'B' && b[4] == (byte)'O' && b[5] == (byte)'P' && b[6] == (byte)'A' && b[7] == (byte)'T' && b[8] == (byte)'C' && b[9] == (byte)'H';
        }

        /// <summary>
        /// Returns a buffer of exactly count bytes filled by a single Read call;
        /// FileShare.ReadWrite allows the open while others hold the file for writing.
        /// </summary>
        private byte[] ReadFileBytes(string path, long count)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 4096, FileOptions.SequentialScan))
            {
                byte[] data = new byte[count];
                stream.Read(data, 0, data.Length);
                return data;
            }
        }

        /// <summary>
        /// Applies the patch to the app file at path, with null for every optional argument.
        /// </summary>
        private void TurboPatchPatch(Path path, Path diffPath)
        {
            TurboPatchFile(path, diffPath, null, null, null, null, null, null);
        }

        /// <summary>
        /// Output goes to targetPath, which the harvest loop later moves over path.
        /// </summary>
        private void RsyncPatch(Path path, Path diffPath, Path targetPath)
        {
            PatchFile(path, diffPath, targetPath, null, null,
                null, null, null, null);
        }

        #region Task queue process

        // ReSharper disable MemberCanBePrivate.Global

        public DeleteFileIfExistsDelegate DeleteFileIfExists { get; private set; }

        /// <summary>
        /// Each dependency is set once in the constructor; the private setters keep it fixed
        /// afterwards.
        /// </summary>
        public GetAppEntryInfoDelegate GetAppEntryInfo { get; private set; }

        public GetAppEntryFullPathDelegate GetAppEntryFullPath { get; private set; }

        public TalteNo.Librsync.PatchFileDelegate PatchFile { get; private set; }

        public TalteNo.LibTurboPatch.TurboPatchFileDelegate TurboPatchFile { get; private set; }

        public MoveFileOverwriteDelegate MoveFileOverwrite { get; private set; }

        public GetFileSizeDelegate GetFileSize { get; private set; }

        public SetAppMetaDataEntryDelegate SetAppMetaDataEntry { get; private set; }

        public DeleteAppFileDelegate DeleteAppFile { get; private set; }

        public LogDelegate Log { get; private set; }

        public BeginLogRegionDelegate BeginLogRegion { get; private set; }

        public EndLogRegionDelegate EndLogRegion { get; private set; }

        // ReSharper restore MemberCanBePrivate.Global

        public ProcessInstallPackagePatchFileTasksQueue(DeleteFileIfExistsDelegate deleteFileIfExists, GetAppEntryInfoDelegate getAppEntryInfo, GetAppEntryFullPathDelegate getAppEntryFullPath,
            TalteNo.Librsync.PatchFileDelegate patchFile, TalteNo.LibTurboPatch.TurboPatchFileDelegate turboPatchFile, MoveFileOverwriteDelegate moveFileOverwrite, GetFileSizeDelegate getFileSize, SetAppMetaDataEntryDelegate setAppMetaDataEntry, DeleteAppFileDelegate deleteAppFile, 
            LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
        {
            // Every dependency is checked up front so Execute and the worker can call the
            // delegates without null checks.
            Assert.IsNotNull(deleteFileIfExists);
            Assert.IsNotNull(getAppEntryInfo);
            Assert.IsNotNull(getAppEntryFullPath);
            Assert.IsNotNull(patchFile);
            Assert.IsNotNull(turboPatchFile);
            Assert.IsNotNull(moveFileOverwrite);
            Assert.IsNotNull(getFileSize);
            Assert.IsNotNull(setAppMetaDataEntry);
            Assert.IsNotNull(deleteAppFile);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            DeleteFileIfExists = deleteFileIfExists;
            GetAppEntryInfo = getAppEntryInfo;
            GetAppEntryFullPath = getAppEntryFullPath;
            PatchFile = patchFile;
            TurboPatchFile = turboPatchFile;
            MoveFileOverwrite = moveFileOverwrite;
            GetFileSize = getFileSize;
            SetAppMetaDataEntry = setAppMetaDataEntry;
            DeleteAppFile = deleteAppFile;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        // ReSharper disable UnusedParameter.Local
        private object DelegateExecute(App app, InstallState installState, CancellationToken cancellationToken, HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess, HandleExceptionDelegate<InconsistentInstallInfo> onInconsistentInstallInfo)
            // ReSharper restore UnusedParameter.Local
        {
            // app and installState are required; the token and both handlers may be default or
            // null.
            Arg.IsNotNull(app, "app");
            Arg.IsNotNull(installState, "installState");

            // Returns null on every path that does not throw.
            try
            {
                Execute(app, installState, cancellationToken);

                return null;
            }
            catch (UnauthorizedAccess e)
            {
                // Without a handler the access failure propagates unchanged; with one, the step
                // ends after the handler runs.
                if (onUnauthorizedAccess == null)
                {
                    throw;
                }

                onUnauthorizedAccess(e);

                return null;
            }
            catch (InconsistentInstallInfo e)
            {
                // Same pattern: a supplied handler absorbs the failure, otherwise it propagates.
                if (onInconsistentInstallInfo == null)
                {
                    throw;
                }

                onInconsistentInstallInfo(e);

                return null;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is logged and rethrown unwrapped.
                LogInfo("ProcessInstallPackagePatchFileTasksQueue has been cancelled.");

                throw;
            }
            catch (FunctionFatalError)
            {
                // Failures already wrapped by other functions pass through without another layer.
                LogError("ProcessInstallPackagePatchFileTasksQueue failed due to other function failure.");

                throw;
            }
            catch (Exception e)
            {
                // Everything else is logged with its exception and wrapped once in
                // FunctionFatalError.
                LogError("ProcessInstallPackagePatchFileTasksQueue finished with fatal error.", e);

                throw new FunctionFatalError(e);
            }
        }

        /// <summary>
        /// Method group conversion; DelegateExecute's signature must match the delegate type.
        /// </summary>
        public ProcessInstallPackagePatchFileTasksQueueDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // Registers the delegate, not the class, so consumers resolve
            // ProcessInstallPackagePatchFileTasksQueueDelegate; with Autofac's default lifetime
            // each resolution builds a new instance.
            builder.Register(context => new ProcessInstallPackagePatchFileTasksQueue(
                    context.Resolve<DeleteFileIfExistsDelegate>(),
                    context.Resolve<GetAppEntryInfoDelegate>(),
                    context.Resolve<GetAppEntryFullPathDelegate>(),
                    context.Resolve<TalteNo.Librsync.PatchFileDelegate>(),
                    context.Resolve<TalteNo.LibTurboPatch.TurboPatchFileDelegate>(),
                    context.Resolve<MoveFileOverwriteDelegate>(),
                    context.Resolve<GetFileSizeDelegate>(),
                    context.Resolve<SetAppMetaDataEntryDelegate>(),
                    context.Resolve<DeleteAppFileDelegate>(),
                    context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(),
                    context.Resolve<EndLogRegionDelegate>()
                ).GetDelegate());
        }

        /// <summary>
        /// Each helper wraps the message and optional exception in a LogMessage at one fixed level.
        /// </summary>
        private void LogTrace(string message, Exception exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Trace, exception));
        }

        private void LogInfo(string message, Exception exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Info, exception));
        }

        private void LogWarning(string message, Exception exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Warning, exception));
        }

        private void LogError(string message, Exception exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Error, exception));
        }

        #endregion
    }
}
