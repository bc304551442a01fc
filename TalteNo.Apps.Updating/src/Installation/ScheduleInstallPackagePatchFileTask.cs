/*
 * Stages one file from a package patch for installation by the queue processor. For an empty patch
 * it only records the target version in the app metadata. Otherwise it writes the patch stream to
 * a temporary file beside the app file and appends an InstallPackagePatchFileTask naming that file
 * and a sibling output path to InstallState.InstallPackagePatchFileTasksQueue, where
 * ProcessInstallPackagePatchFileTasksQueue picks it up; no patch is applied here. A failed write
 * deletes the partial patch file and leaves the queue unchanged, and DelegateExecute routes four
 * known exception types to optional handlers.
 */
using System;
using System.Threading;
using Autofac;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps.Updating.Installation
{
    public class ScheduleInstallPackagePatchFileTask
    {
        /// <summary>
        /// The queue append is the only hand-off to the background patching step, so the task must
        /// be fully prepared before it.
        /// </summary>
        private void Execute(App app, InstallState installState,
            Packaging.IPackagePatchFile file, ReportProgressDelegate<object> reportProgress,
            CancellationToken cancellationToken)
        {
            // For an empty patch no file is written and no task is queued; only the version entry
            // is updated.
            if (file.IsPatchEmpty)
            {
                SetAppMetaDataEntry(app, file.Path, file.TargetVersionId, null);
            }
            else
            {
                // Example: source 3 and target 5 on app file a.dll give a.dll.talteno_patch_3_5
                // and a.dll.talteno_patched_3_5, so staging files for different patches of one
                // file have distinct names.
                string suffix = file.SourceVersionId.Value + "_" + file.TargetVersionId.Value;
                var patchFilePath = new Path(GetAppEntryFullPath(app, file.Path).Value + ".talteno_patch_" + suffix);
                var patchedFilePath = new Path(GetAppEntryFullPath(app, file.Path).Value + ".talteno_patched_" + suffix);

                try
                {
                    // Removes a leftover from an earlier attempt so the stream is written to a
                    // fresh file.
                    DeleteFileIfExists(patchFilePath, null);

                    // Each progress callback calls reportProgress with null, both failure handlers
                    // turn their errors into UnpredictedException, and cancellationToken is
                    // forwarded to the copy.
                    WritePackageFileStreamToFile(file.Stream, patchFilePath, 
                        _ => reportProgress(null), cancellationToken, null,
                        e => { throw new UnpredictedException(e); },
                        e => { throw new UnpredictedException(e); },
                        null, null, null);

                    // Appended only after the write returns; the patched path is only named here,
                    // and the rsync worker in the queue processor writes it later.
                    installState.InstallPackagePatchFileTasksQueue.Add(new InstallPackagePatchFileTask(file.Path,
                        new AppVersionPatchId(file.SourceVersionId, file.TargetVersionId),
                        patchFilePath, patchedFilePath));
                }
                catch
                {
                    // Deletes a partially written patch file, passing an empty delegate as the
                    // handler, and then rethrows the original exception.
                    DeleteFileIfExists(patchFilePath, delegate { });

                    throw;
                }
            }
        }

        #region Flow delegates

        // ReSharper disable MemberCanBePrivate.Global

        public DeleteFileIfExistsDelegate DeleteFileIfExists { get; private set; }

        /// <summary>
        /// Each dependency is set once in the constructor; the private setters keep it fixed
        /// afterwards.
        /// </summary>
        public GetAppEntryFullPathDelegate GetAppEntryFullPath { get; private set; }

        public WritePackageFileStreamToFileDelegate WritePackageFileStreamToFile { get; private set; }

        public PatchAppFileDelegate PatchAppFile { get; private set; }

        public DeleteAppFileDelegate DeleteAppFile { get; private set; }

        public CombinePathDelegate CombinePath { get; private set; }

        public SetAppMetaDataEntryDelegate SetAppMetaDataEntry { get; private set; }

        public LogDelegate Log { get; private set; }

        public BeginLogRegionDelegate BeginLogRegion { get; private set; }

        public EndLogRegionDelegate EndLogRegion { get; private set; }

        // ReSharper restore MemberCanBePrivate.Global

        public ScheduleInstallPackagePatchFileTask(DeleteFileIfExistsDelegate deleteFileIfExists, GetAppEntryFullPathDelegate getAppEntryFullPath,
            WritePackageFileStreamToFileDelegate writePackageFileStreamToFile, PatchAppFileDelegate patchAppFile,
            DeleteAppFileDelegate deleteAppFile, CombinePathDelegate combinePath, SetAppMetaDataEntryDelegate setAppMetaDataEntry, LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
        {
            // Every dependency is checked up front so Execute can call the delegates without null
            // checks.
            Assert.IsNotNull(deleteFileIfExists);
            Assert.IsNotNull(getAppEntryFullPath);
            Assert.IsNotNull(writePackageFileStreamToFile);
            Assert.IsNotNull(patchAppFile);
            Assert.IsNotNull(deleteAppFile);
            Assert.IsNotNull(combinePath);
            Assert.IsNotNull(setAppMetaDataEntry);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            DeleteFileIfExists = deleteFileIfExists;
            GetAppEntryFullPath = getAppEntryFullPath;
            WritePackageFileStreamToFile = writePackageFileStreamToFile;
            PatchAppFile = patchAppFile;
            DeleteAppFile = deleteAppFile;
            CombinePath = combinePath;
            SetAppMetaDataEntry = setAppMetaDataEntry;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        // ReSharper disable UnusedParameter.Local
        private object DelegateExecute(App app, InstallState installState,
            Packaging.IPackagePatchFile file, ReportProgressDelegate<object> reportProgress,
            CancellationToken cancellationToken,
            HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess, HandleExceptionDelegate<OutOfFreeDiskSpace> onOutOfFreeDiskSpace, HandleExceptionDelegate<InvalidAppAuthKey> onInvalidAppAuthKey, HandleExceptionDelegate<ExpiredAppAuthKey> onExpiredAppAuthKey)
            // ReSharper restore UnusedParameter.Local
        {
            // reportProgress is required because Execute calls it without a check; the token and
            // the four handlers may be default or null.
            Arg.IsNotNull(app, "app");
            Arg.IsNotNull(installState, "installState");
            Arg.IsNotNull(file, "file");
            Arg.IsNotNull(reportProgress, "reportProgress");

            // Returns null on every path that does not throw.
            try
            {
                Execute(app, installState, file, reportProgress, cancellationToken);

                return null;
            }
            catch (UnauthorizedAccess e)
            {
                // Each of the four known failures follows one pattern: with a handler it is
                // absorbed after the handler runs, without one it propagates unchanged.
                if (onUnauthorizedAccess == null)
                {
                    throw;
                }

                onUnauthorizedAccess(e);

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
                // Cancellation is logged and rethrown unwrapped.
                LogInfo("ScheduleInstallPackagePatchFileTask has been cancelled.");

                throw;
            }
            catch (FunctionFatalError)
            {
                // Failures already wrapped by other functions pass through without another layer.
                LogError("ScheduleInstallPackagePatchFileTask failed due to other function failure.");

                throw;
            }
            catch (Exception e)
            {
                // Everything else is logged with its exception and wrapped once in
                // FunctionFatalError.
                LogError("ScheduleInstallPackagePatchFileTask finished with fatal error.", e);

                throw new FunctionFatalError(e);
            }
        }

        /// <summary>
        /// Method group conversion; DelegateExecute's signature must match the delegate type.
        /// </summary>
        public ScheduleInstallPackagePatchFileTaskDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // Registers the delegate, not the class, so consumers resolve
            // ScheduleInstallPackagePatchFileTaskDelegate; with Autofac's default lifetime each
            // resolution builds a new instance.
            builder.Register(context => new ScheduleInstallPackagePatchFileTask(
                context.Resolve<DeleteFileIfExistsDelegate>(),
                context.Resolve<GetAppEntryFullPathDelegate>(),
                context.Resolve<WritePackageFileStreamToFileDelegate>(),
                context.Resolve<PatchAppFileDelegate>(),
                context.Resolve<DeleteAppFileDelegate>(),
                context.Resolve<CombinePathDelegate>(),
                context.Resolve<SetAppMetaDataEntryDelegate>(),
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
