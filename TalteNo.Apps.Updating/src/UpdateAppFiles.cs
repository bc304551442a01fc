/*
 * Installs the update packages needed by a list of file update strategies into an app's directory,
 * reports byte-based progress and speed, and processes queued patch-file tasks alongside each
 * package install. The instance holds injected delegates for package lookup, installation,
 * patching, disk queries, metadata caching and logging. GetDelegate exposes DelegateExecute, which
 * validates the arguments, runs Execute, and routes known failures to optional handlers. Execute
 * gets the package list, checks free disk space, installs each package in turn while draining the
 * patch queue from the progress callback, then drains whatever patch work remains. It deletes
 * temporary patch files left in the shared InstallState on any exit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Autofac;
using TalteNo.Apps.Remote;
using TalteNo.Apps.Updating.Installation;
using TalteNo.Apps.Updating.Packaging;
using TalteNo.Apps.Updating.Strategy;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

// ReSharper disable RedundantTypeArgumentsOfMethod
// ReSharper disable SuspiciousTypeConversion.Global
// ReSharper disable InlineOutVariableDeclaration
// ReSharper disable PossibleMultipleEnumeration

namespace TalteNo.Apps.Updating
{
    public class UpdateAppFiles
    {
        public DeleteFileIfExistsDelegate DeleteFileIfExists { get; }

        public GetFileUpdateStrategiesPackagesInfoDelegate GetFileUpdateStrategiesPackagesInfo { get; }

        public GetDirFreeSpaceBytesCountDelegate GetDirFreeSpaceBytesCount { get; }

        public GetPackageDelegate GetPackage { get; }

        public InstallPackageDelegate InstallPackage { get; }

        public ProcessInstallPackagePatchFileTasksQueueDelegate ProcessInstallPackagePatchFileTasksQueue { get;  }

        public WriteAppMetaDataCacheDelegate WriteAppMetaDataCache { get; }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        public UpdateAppFiles(
            DeleteFileIfExistsDelegate deleteFileIfExists,
            GetFileUpdateStrategiesPackagesInfoDelegate getFileUpdateStrategiesPackagesInfo,
            GetDirFreeSpaceBytesCountDelegate getDirFreeSpaceBytesCount,
            GetPackageDelegate getPackage,
            InstallPackageDelegate installPackage,
            ProcessInstallPackagePatchFileTasksQueueDelegate processInstallPackagePatchFileTasksQueue,
            WriteAppMetaDataCacheDelegate writeAppMetaDataCache,
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            // Each dependency is checked here, so a missing delegate fails at construction and not
            // partway through an update that has already changed files.
            Assert.IsNotNull(deleteFileIfExists);
            Assert.IsNotNull(getFileUpdateStrategiesPackagesInfo);
            Assert.IsNotNull(getDirFreeSpaceBytesCount);
            Assert.IsNotNull(getPackage);
            Assert.IsNotNull(installPackage);
            Assert.IsNotNull(processInstallPackagePatchFileTasksQueue);
            Assert.IsNotNull(writeAppMetaDataCache);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            DeleteFileIfExists = deleteFileIfExists;
            GetFileUpdateStrategiesPackagesInfo = getFileUpdateStrategiesPackagesInfo;
            GetDirFreeSpaceBytesCount = getDirFreeSpaceBytesCount;
            GetPackage = getPackage;
            InstallPackage = installPackage;
            ProcessInstallPackagePatchFileTasksQueue = processInstallPackagePatchFileTasksQueue;
            WriteAppMetaDataCache = writeAppMetaDataCache;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// Does the actual work and throws on every failure; DelegateExecute checks the arguments
        /// first and maps the exceptions. An empty strategy returns at once, before any lookup,
        /// disk check or progress report.
        /// </summary>
        private void Execute(UpdateAppContext context, ImmutableArray<FileUpdateStrategy> strategy,
            ReportProgressDelegate<UpdateAppProgress> reportProgress,
            CancellationToken cancellationToken)
        {
            if (strategy.Length == 0)
            {
                return;
            }

            // The returned package list is enumerated twice, once by the Sum below and once by the
            // install loop.
            var appRemotePackages = GetFileUpdateStrategiesPackagesInfo(
                context.AppRemote,
                context.TargetVersionId,
                context.LicenseSecret,
                context.Password,
                strategy,
                cancellationToken);

            // Total download size is the sum of package sizes as long; for example, packages of
            // 100 and 250 bytes give 350.
            BytesCount packagesTotalBytesCount = new BytesCount(appRemotePackages.Sum(x => (long) x.Size));

            BytesCount freeSpaceBytesCount = GetDirFreeSpaceBytesCount(context.App.Path);

            // Only package sizes are compared with free space, not the bytes of the files being
            // written. Free space equal to the total passes the check; one byte less throws.
            if (freeSpaceBytesCount.Value < packagesTotalBytesCount.Value)
            {
                throw new OutOfFreeDiskSpace(null);
            }

            // Each strategy entry counts its data bytes if it has a data strategy, otherwise its
            // patch bytes, otherwise 0. For example, entries {data 10}, {patches 5} and {neither}
            // give 15.
            BytesCount filesTotalBytesCount = new BytesCount(strategy.Sum(x =>
            {
                if (x.DataStrategy.HasValue)
                {
                    return (long) x.DataStrategy.Value.BytesCount;
                }

                if (x.PatchesStrategy.HasValue)
                {
                    return (long) x.PatchesStrategy.Value.BytesCount;
                }

                return 0;
            }));

            // Initial report with zero processed bytes and zero speeds, so the totals are known
            // before the first package starts.
            reportProgress(new UpdateAppProgress(null, new BytesCount(0), packagesTotalBytesCount,
                new BytesCount(0), new BytesCount(0), filesTotalBytesCount, new BytesCount(0)));

            // Sliding window of recent samples from which both speeds are computed.
            var bytesCountPerSecondEntries = new List<BytesCountPerSecondEntry>();

            // Time of the last sample; the progress callback uses it to report at most once per
            // second.
            BytesCountPerSecondEntry? lastBytesCountPerSecondEntry = null;

            // Recomputed from InstallState by UpdateProcessedBytesCountPerSecond, never
            // accumulated by hand.
            long filesProcessedBytesCount = 0;

            // Sum of the declared Size of each fully installed package; the package in progress
            // adds its own GetProcessedBytes on top.
            long finishedPackagesProcessedBytesCount = 0;
            // Totals seen at the previous sample; each new sample stores only the growth since
            // these.
            long packagesLastProcessedBytesCount = 0;
            long filesLastProcessedBytesCount = 0;
            long packagesProcessedBytesCountPerSecond = 0;
            long filesProcessedBytesCountPerSecond = 0;

            // Shared by InstallPackage and ProcessInstallPackagePatchFileTasksQueue: it holds the
            // current data-file task, the running patch tasks and the waiting patch queue, and
            // this method reads it for progress and cleanup.
            InstallState installState = new InstallState();

            // Files processed = bytes of finished files recorded in InstallState + progress of the
            // current data file (0 if none) + progress of every running patch task, summed over a
            // ToArray copy of that collection.
            void UpdateProcessedBytesCountPerSecond()
            {
                InstallPackageDataFileTask currentInstallPackageDataFileTask =
                    installState.CurrentInstallPackageDataFileTask;

                long currentDataFileProcessedBytesCount = currentInstallPackageDataFileTask == null
                    ? 0
                    : currentInstallPackageDataFileTask.FileProcessedBytesCount.Value;

                filesProcessedBytesCount = (long) installState.FilesProcessedBytesCount +
                                           currentDataFileProcessedBytesCount +
                                           installState.CurrentInstallPackagePatchFileTasks.ToArray()
                                               .Sum(x => x.FileProcessedBytesCount.Value);
            }

            // Speed = sum of the byte deltas in the window / time between the oldest and newest
            // sample. Samples older than 5 seconds are dropped first. For example, samples at t=0
            // (delta 0), t=1 (1000) and t=2 (3000) give 4000 / 2 = 2000 bytes per second. With a
            // single sample the previous speeds are kept. Negative deltas are clamped to 0.
            void UpdateBytesCountPerSecond(DateTime dateTimeNow, long packagesProcessedBytesCount)
            {
                // Remove old entries

                bytesCountPerSecondEntries.RemoveAll(
                    x => (dateTimeNow - x.DateTime).TotalSeconds > 5);

                // Add new entry
                lastBytesCountPerSecondEntry = new BytesCountPerSecondEntry
                {
                    PackagesProcessedBytesCount = Math.Max(0, packagesProcessedBytesCount - packagesLastProcessedBytesCount),
                    FilesProcessedBytesCount = Math.Max(0, filesProcessedBytesCount - filesLastProcessedBytesCount),
                    DateTime = dateTimeNow,
                };
                bytesCountPerSecondEntries.Add(lastBytesCountPerSecondEntry.Value);

                // Calculate bytes count per second

                if (bytesCountPerSecondEntries.Count > 1)
                {
                    TimeSpan totalTime =
                        bytesCountPerSecondEntries.Last().DateTime - bytesCountPerSecondEntries.First().DateTime;

                    long totalPackagesProcessedBytesCount = bytesCountPerSecondEntries.Sum(x => x.PackagesProcessedBytesCount);
                    long totalFilesProcessedBytesCount = bytesCountPerSecondEntries.Sum(x => x.FilesProcessedBytesCount);

                    packagesProcessedBytesCountPerSecond =
                        Math.Max(0, (long) (totalPackagesProcessedBytesCount / totalTime.TotalSeconds));
                    filesProcessedBytesCountPerSecond =
                        Math.Max(0, (long) (totalFilesProcessedBytesCount / totalTime.TotalSeconds));
                }

                // Stored only after the sample is built, so the next call's delta is measured from
                // this call's totals.
                packagesLastProcessedBytesCount = packagesProcessedBytesCount;
                filesLastProcessedBytesCount = filesProcessedBytesCount;
            }

            try
            {
                foreach (AppRemotePackageInfo appRemotePackageInfo in appRemotePackages)
                {
                    // Cancellation is checked between packages; within a package it reaches
                    // InstallPackage through the linked token.
                    cancellationToken.ThrowIfCancellationRequested();

                    // The package is disposed by the using block whether or not the install
                    // succeeds.
                    IPackageDisposable package = GetPackage(appRemotePackageInfo);

                    Assert.IsNotNullFromDelegate(package);

                    using (package)
                    {
                        // Separate source so a patch-processing failure inside the progress
                        // callback can stop InstallPackage; it is linked with the caller's token
                        // below.
                        CancellationTokenSource installPackageCancellationTokenSource =
                            new CancellationTokenSource();

                        // Holds the first failure from patch processing; once set, later callbacks
                        // return at once and skip patching, progress and metadata writes.
                        Exception processInstallPackagePatchFileTasksQueueException = null;

                        // Runs on every progress event from InstallPackage: it advances the patch
                        // queue each time, then builds at most one speed sample and report per
                        // second.
                        void ReportInstallPackageProgress(InstallPackageProgress installPackageProgress)
                        {
                            if (processInstallPackagePatchFileTasksQueueException != null)
                            {
                                return;
                            }

                            try
                            {
                                // The error handler turns a patch error into UpdateAppFailure,
                                // which then lands in the catch below.
                                ProcessInstallPackagePatchFileTasksQueue(context.App, installState,
                                    cancellationToken, null, e => throw new UpdateAppFailure(e));
                            }
                            catch (Exception exception)
                            {
                                // The failure is kept and the install is cancelled. InstallPackage
                                // then throws OperationCanceledException, and the catch around it
                                // rethrows this stored exception in its place.
                                processInstallPackagePatchFileTasksQueueException = exception;

                                installPackageCancellationTokenSource.Cancel();
                            }

                            DateTime dateTimeNow = DateTime.Now;

                            if (lastBytesCountPerSecondEntry != null)
                            {
                                // Less than one second since the last sample skips the speed
                                // update, the report and the metadata write; patch processing
                                // above has still run.
                                if ((dateTimeNow - lastBytesCountPerSecondEntry.Value.DateTime).TotalSeconds < 1)
                                {
                                    return;
                                }
                            }

                            // Packages processed = finished packages + bytes already processed in
                            // the current one.
                            long packagesProcessedBytesCount = finishedPackagesProcessedBytesCount +
                                                                     (long) package.GetProcessedBytes();

                            UpdateProcessedBytesCountPerSecond();
                            
                            UpdateBytesCountPerSecond(dateTimeNow, packagesProcessedBytesCount);

                            // Processed counts and speeds sent to the caller are clamped at 0.
                            reportProgress(new UpdateAppProgress(
                                installPackageProgress.CurrentFileProcessedBytesCount,
                                new BytesCount(Math.Max(0,packagesProcessedBytesCount)),
                                packagesTotalBytesCount,
                                new BytesCount(Math.Max(0,packagesProcessedBytesCountPerSecond)),
                                new BytesCount(filesProcessedBytesCount), filesTotalBytesCount,
                                new BytesCount(Math.Max(0, filesProcessedBytesCountPerSecond))));

                            WriteAppMetaDataCache(context.App); // Save current installation state
                        }

                        try
                        {
                            // The linked token fires when either the caller cancels or patch
                            // processing fails.
                            InstallPackage(context.App, installState, package,
                                ReportInstallPackageProgress,
                                CancellationTokenSource.CreateLinkedTokenSource(cancellationToken,
                                    installPackageCancellationTokenSource.Token).Token);
                        }
                        catch (OperationCanceledException)
                        {
                            // A cancellation caused by a patch failure surfaces as that failure; a
                            // cancellation by the caller propagates unchanged.
                            if (processInstallPackagePatchFileTasksQueueException != null)
                            {
                                throw processInstallPackagePatchFileTasksQueueException;
                            }

                            throw;
                        }

                        WriteAppMetaDataCache(context.App); // Save current installation state
                    }

                    // A finished package counts by its declared Size, replacing the partial figure
                    // from GetProcessedBytes.
                    finishedPackagesProcessedBytesCount += (long) appRemotePackageInfo.Size;

                    UpdateProcessedBytesCountPerSecond();

                    UpdateBytesCountPerSecond(DateTime.Now, finishedPackagesProcessedBytesCount);

                    // Per-package completion report; it is not throttled, and its current-file
                    // count is 0.
                    reportProgress(new UpdateAppProgress(
                        new BytesCount(0), new BytesCount(finishedPackagesProcessedBytesCount),
                        packagesTotalBytesCount,
                        new BytesCount(packagesProcessedBytesCountPerSecond),
                        new BytesCount(filesProcessedBytesCount), filesTotalBytesCount,
                        new BytesCount(filesProcessedBytesCountPerSecond)));
                }

                // Patch tasks can still be running or queued after the last package installs, so
                // processing repeats until both the running set and the queue are empty. Package
                // progress is reported as complete throughout this stage.
                while (installState.CurrentInstallPackagePatchFileTasks.Count > 0 ||
                       installState.InstallPackagePatchFileTasksQueue.Count > 0)
                {
                    ProcessInstallPackagePatchFileTasksQueue(context.App, installState, cancellationToken, null,
                        e => throw new UpdateAppFailure(e));

                    DateTime dateTimeNow = DateTime.Now;
                    UpdateProcessedBytesCountPerSecond();
                    // The package total is passed, so package deltas drop to 0 and the package
                    // speed falls as the window moves.
                    UpdateBytesCountPerSecond(dateTimeNow, (long) packagesTotalBytesCount);

                    reportProgress(new UpdateAppProgress(
                        new BytesCount(0),
                        packagesTotalBytesCount,
                        packagesTotalBytesCount,
                        new BytesCount(packagesProcessedBytesCountPerSecond),
                        new BytesCount(filesProcessedBytesCount), filesTotalBytesCount,
                        new BytesCount(filesProcessedBytesCountPerSecond)));
                }

                // Final report once all patch work is done.
                UpdateProcessedBytesCountPerSecond();
                UpdateBytesCountPerSecond(DateTime.Now, (long) packagesTotalBytesCount);

                reportProgress(new UpdateAppProgress(new BytesCount(0),
                    packagesTotalBytesCount,
                    packagesTotalBytesCount,
                    new BytesCount(packagesProcessedBytesCountPerSecond),
                    new BytesCount(filesProcessedBytesCount), filesTotalBytesCount,
                    new BytesCount(filesProcessedBytesCountPerSecond)));
            }
            finally
            {
                // Runs on success, failure and cancellation. After normal completion both
                // collections are empty, so files are deleted only when work was interrupted;
                // deletion errors are ignored by the empty handlers.
                foreach (InstallPackagePatchFileTask installPackagePatchFileTask in installState
                    .CurrentInstallPackagePatchFileTasks)
                {
                    DeleteFileIfExists(installPackagePatchFileTask.PatchedFilePath, e => { });
                    DeleteFileIfExists(installPackagePatchFileTask.PatchFilePath, e => { });
                }

                foreach (InstallPackagePatchFileTask installPackagePatchFileTask in installState
                    .InstallPackagePatchFileTasksQueue)
                {
                    DeleteFileIfExists(installPackagePatchFileTask.PatchedFilePath, e => { });
                    DeleteFileIfExists(installPackagePatchFileTask.PatchFilePath, e => { });
                }
            }
        }

        /// <summary>
        /// Always returns null. Each known failure goes to its handler when one is given and is
        /// rethrown otherwise. Cancellation is logged and rethrown. FunctionFatalError is logged
        /// and rethrown unchanged. Any other exception is logged and wrapped in FunctionFatalError.
        /// The catch clauses run in order, so the specific types must stay before Exception.
        /// </summary>
        private object DelegateExecute(UpdateAppContext context, ImmutableArray<FileUpdateStrategy> strategy,
            ReportProgressDelegate<UpdateAppProgress> reportProgress,
            CancellationToken cancellationToken,
            HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess,
            HandleExceptionDelegate<UpdateAppFailure> onUpdateAppFailure,
            HandleExceptionDelegate<OutOfFreeDiskSpace> onOutOfFreeDiskSpace,
            HandleExceptionDelegate<AppRemoteVersionNotFound> onAppRemoteVersionNotFound,
            HandleExceptionDelegate<InvalidAppPassword> onInvalidAppPassword,
            HandleExceptionDelegate<InvalidAppAuthKey> onInvalidAppAuthKey,
            HandleExceptionDelegate<ExpiredAppAuthKey> onExpiredAppAuthKey)
        {
            // These checks run outside the try, so their exceptions reach the caller without
            // handler routing or wrapping.
            Arg.IsValid(context, nameof(context));
            Arg.IsValid<FileUpdateStrategy>(strategy, nameof(strategy));
            Arg.IsNotNull(reportProgress, nameof(reportProgress));

            try
            {
                Execute(context, strategy, reportProgress, cancellationToken);
                return null;
            }
            catch (UnauthorizedAccess e)
            {
                if (onUnauthorizedAccess == null)
                {
                    throw;
                }

                onUnauthorizedAccess(e);
                return null;
            }
            catch (UpdateAppFailure e)
            {
                if (onUpdateAppFailure == null)
                {
                    throw;
                }

                onUpdateAppFailure(e);
                return null;
            }
            catch (OutOfFreeDiskSpace e)
            {
                if (onOutOfFreeDiskSpace == null)
                {
                    throw;
                }

                onOutOfFreeDiskSpace(e);
                return null;
            }
            catch (AppRemoteVersionNotFound e)
            {
                if (onAppRemoteVersionNotFound == null)
                {
                    throw;
                }

                onAppRemoteVersionNotFound(e);
                return null;
            }
            catch (InvalidAppPassword e)
            {
                if (onInvalidAppPassword == null)
                {
                    throw;
                }

                onInvalidAppPassword(e);
                return null;
            }
            catch (InvalidAppAuthKey e)
            {
                if (onInvalidAppAuthKey == null)
                {
                    throw;
                }

                onInvalidAppAuthKey(e);
                return null;
            }
            catch (ExpiredAppAuthKey e)
            {
                if (onExpiredAppAuthKey == null)
                {
                    throw;
                }

                onExpiredAppAuthKey(e);
                return null;
            }
            catch (OperationCanceledException)
            {
                LogInfo("UpdateAppFiles has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("UpdateAppFiles failed due to other function failure.");
                throw;
            }
            catch (Exception e)
            {
                LogError("UpdateAppFiles finished with fatal error.", e);
                throw new FunctionFatalError(e);
            }
        }

        /// <summary>
        /// The returned delegate is bound to this instance and its injected dependencies.
        /// </summary>
        public UpdateAppFilesDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        /// <summary>
        /// The container resolves the ten dependency delegates and registers only the resulting
        /// UpdateAppFilesDelegate, not the class itself.
        /// </summary>
        public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder
                .Register(context => new UpdateAppFiles(
                        context.Resolve<DeleteFileIfExistsDelegate>(),
                        context.Resolve<GetFileUpdateStrategiesPackagesInfoDelegate>(),
                        context.Resolve<GetDirFreeSpaceBytesCountDelegate>(),
                        context.Resolve<GetPackageDelegate>(),
                        context.Resolve<InstallPackageDelegate>(),
                        context.Resolve<ProcessInstallPackagePatchFileTasksQueueDelegate>(),
                        context.Resolve<WriteAppMetaDataCacheDelegate>(),
                        context.Resolve<LogDelegate>(),
                        context.Resolve<BeginLogRegionDelegate>(),
                        context.Resolve<EndLogRegionDelegate>())
                    .GetDelegate());
        }
        
        // ReSharper disable once UnusedParameter.Local
        private void LogTrace(string message, Exception exception = null)
        {
            // Each Log helper wraps the message and optional exception in a LogMessage of its
            // level and passes it to the injected Log delegate.
            Log(new LogMessage(message, LogMessageType.Trace, exception));
        }

        // ReSharper disable once UnusedParameter.Local
        private void LogInfo(string message, Exception exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Info, exception));
        }

        // ReSharper disable once UnusedParameter.Local
        private void LogWarning(string message, Exception exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Warning, exception));
        }

        // ReSharper disable once UnusedParameter.Local
        private void LogError(string message, Exception exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Error, exception));
        }

        /// <summary>
        /// One window sample: when it was taken, and the package and file bytes processed since the
        /// previous sample, not running totals.
        /// </summary>
        private struct BytesCountPerSecondEntry
        {
            public DateTime DateTime;
            public long PackagesProcessedBytesCount;
            public long FilesProcessedBytesCount;
        }
    }
}
