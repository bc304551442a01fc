/*
 * Applies one patch file from an update package to an installed app and exposes the work as an
 * InstallPackagePatchFileDelegate built from injected operation delegates. The delegate entry
 * point checks its arguments, logs them, opens a log region and runs Execute. It maps each
 * expected exception type to an optional caller handler, rethrowing when that handler is null, and
 * wraps any unexpected exception in FunctionFatalError. Execute either sets only a metadata entry
 * for an empty patch, or copies the patch stream into a temporary directory and applies it with
 * PatchAppFile. RegisterInContainer wires the class into Autofac so that consumers resolve only
 * the delegate.
 */
using System;
using System.Threading;
using Autofac;
using TalteNo.Apps.Updating.Packaging;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;
using TalteNo.Librsync;

namespace TalteNo.Apps.Updating.Installation
{
    /// <summary>
    /// Holds the injected operations it composes; the constructor asserts that every one of them is
    /// non-null, so later calls need no null checks.
    /// </summary>
    public class InstallPackagePatchFile
    {
        /// <summary>
        /// Does the actual work with no logging or exception mapping; DelegateExecute wraps it and
        /// translates what escapes from here.
        /// </summary>
        private void Execute(App app, IPackagePatchFile file, ReportProgressDelegate<object> reportProgress,
            CancellationToken cancellationToken)
        {
            // An empty patch carries no bytes to apply, so nothing is written to disk and only the
            // metadata entry for the file's path is set to the target version.
            if (file.IsPatchEmpty)
            {
                SetAppMetaDataEntry(app, file.Path, file.TargetVersionId, null);
            }
            else
            {
                // The using block disposes the temporary directory once patching ends, including
                // when one of the throwing handlers below escapes it.
                using (ITempDirDisposable tempDir = GetTempDir(null))
                {
                    Assert.IsNotNullFromDelegate(tempDir);

                    // The patch bytes go to a file named "patch" inside the temporary directory,
                    // and PatchAppFile reads them from there.
                    Path packageFilePath = CombinePath(tempDir.Path, new Path("patch"));

                    // Progress is forwarded as the raw byte count. The two non-null handler slots
                    // turn their failures into UnpredictedException, and the remaining handler
                    // slots are passed as null.
                    WritePackageFileStreamToFile(file.Stream, packageFilePath,
                        bytesCount => reportProgress(bytesCount), cancellationToken,
                        null,
                        e => { throw new UnpredictedException(e); },
                        e => { throw new UnpredictedException(e); },
                        null,
                        null,
                        null);

                    // The patch id pairs the source and target versions. The second handler slot
                    // rethrows as InconsistentInstallInfo, which reaches the caller's
                    // onInconsistentInstallInfo handler in DelegateExecute.
                    PatchAppFile(app, file.Path, packageFilePath,
                        new AppVersionPatchId(file.SourceVersionId, file.TargetVersionId),
                        null,
                        e => { throw new InconsistentInstallInfo(e); },
                        e => { throw new UnpredictedException(e); },
                        e =>
                        {
                            // In this failure case the app file at the path is deleted before
                            // InconsistentInstallInfo is thrown; if the delete itself fails,
                            // UnpredictedException is thrown instead and the inconsistency is
                            // never raised.
                            DeleteAppFile(app, file.Path,
                                null,
                                e2 => { throw new UnpredictedException(e2); });

                            throw new InconsistentInstallInfo(e);
                        });
                }
            }
        }
        /// <summary>
        /// Injected operations, set once in the constructor; Execute and the logging helpers call
        /// them.
        /// </summary>
        public GetTempDirDelegate GetTempDir { get; }
        public WritePackageFileStreamToFileDelegate WritePackageFileStreamToFile { get; }
        public PatchAppFileDelegate PatchAppFile { get; }
        public DeleteAppFileDelegate DeleteAppFile { get; }
        public CombinePathDelegate CombinePath { get; }
        public SetAppMetaDataEntryDelegate SetAppMetaDataEntry { get; }
        public LogDelegate Log { get; }
        public BeginLogRegionDelegate BeginLogRegion { get; }
        public EndLogRegionDelegate EndLogRegion { get; }
        public InstallPackagePatchFile(
            GetTempDirDelegate getTempDir,
            WritePackageFileStreamToFileDelegate writePackageFileStreamToFile,
            PatchAppFileDelegate patchAppFile,
            DeleteAppFileDelegate deleteAppFile,
            CombinePathDelegate combinePath,
            SetAppMetaDataEntryDelegate setAppMetaDataEntry,
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(getTempDir);
            Assert.IsNotNull(writePackageFileStreamToFile);
            Assert.IsNotNull(patchAppFile);
            Assert.IsNotNull(deleteAppFile);
            Assert.IsNotNull(combinePath);
            Assert.IsNotNull(setAppMetaDataEntry);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            GetTempDir = getTempDir;
            WritePackageFileStreamToFile = writePackageFileStreamToFile;
            PatchAppFile = patchAppFile;
            DeleteAppFile = deleteAppFile;
            CombinePath = combinePath;
            SetAppMetaDataEntry = setAppMetaDataEntry;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// Entry point returned by GetDelegate. It always returns null on normal completion, and an
        /// exception ends it either through a caller handler or as a throw.
        /// </summary>
        private object DelegateExecute(
            App app,
            IPackagePatchFile file,
            ReportProgressDelegate<object> reportProgress,
            CancellationToken cancellationToken,
            HandleExceptionDelegate<Core.IO.UnauthorizedAccess> onUnauthorizedAccess,
            HandleExceptionDelegate<InconsistentInstallInfo> onInconsistentInstallInfo,
            HandleExceptionDelegate<OutOfFreeDiskSpace> onOutOfFreeDiskSpace,
            HandleExceptionDelegate<InvalidAppAuthKey> onInvalidAppAuthKey,
            HandleExceptionDelegate<ExpiredAppAuthKey> onExpiredAppAuthKey)
        {
            // Only these three arguments are required; cancellationToken is a value type, and each
            // handler may be null.
            Arg.IsNotNull(app, "app");
            Arg.IsNotNull(file, nameof(file));
            Arg.IsNotNull(reportProgress, nameof(reportProgress));

            LogInfo("Executing InstallPackagePatchFile...");
            LogTrace("app = " + app);
            LogTrace("file = " + file);
            LogTrace("reportProgress = " + reportProgress);
            LogTrace("cancellationToken = " + cancellationToken);

            try
            {
                // Every catch below also calls EndLogRegion, so the region opened here is closed
                // on each exit path.
                BeginLogRegion(true);

                Execute(app, file, reportProgress, cancellationToken);

                EndLogRegion(true);

                LogInfo("InstallPackagePatchFile finished: success.");

                return null;
            }
            catch (Core.IO.UnauthorizedAccess e)
            {
                EndLogRegion(true);

                LogInfo("InstallPackagePatchFile finished: UnauthorizedAccess.");

                // A null handler means the caller wants the exception itself, so it is rethrown
                // with its stack intact. Otherwise the handler runs and the call returns null as
                // if it had succeeded, unless the handler throws. The four catches that follow use
                // the same pattern.
                if (onUnauthorizedAccess == null)
                {
                    throw;
                }

                onUnauthorizedAccess(e);

                return null;
            }
            catch (InconsistentInstallInfo e)
            {
                EndLogRegion(true);

                LogInfo("InstallPackagePatchFile finished: InconsistentInstallInfo.");

                if (onInconsistentInstallInfo == null)
                {
                    throw;
                }

                onInconsistentInstallInfo(e);

                return null;
            }
            catch (OutOfFreeDiskSpace e)
            {
                EndLogRegion(true);

                LogInfo("InstallPackagePatchFile finished: OutOfFreeDiskSpace.");

                if (onOutOfFreeDiskSpace == null)
                {
                    throw;
                }

                onOutOfFreeDiskSpace(e);

                return null;
            }
            catch (InvalidAppAuthKey e)
            {
                EndLogRegion(true);

                LogInfo("InstallPackagePatchFile finished: InvalidAppAuthKey.");

                if (onInvalidAppAuthKey == null)
                {
                    throw;
                }

                onInvalidAppAuthKey(e);

                return null;
            }
            catch (ExpiredAppAuthKey e)
            {
                EndLogRegion(true);

                LogInfo("InstallPackagePatchFile finished: ExpiredAppAuthKey.");

                if (onExpiredAppAuthKey == null)
                {
                    throw;
                }

                onExpiredAppAuthKey(e);

                return null;
            }
            catch (OperationCanceledException)
            {
                EndLogRegion(true);

                LogInfo("InstallPackagePatchFile has been cancelled.");

                throw;
            }
            catch (FunctionFatalError)
            {
                EndLogRegion(true);

                LogError("InstallPackagePatchFile failed due to other function failure.");

                throw;
            }
            catch (Exception e)
            {
                EndLogRegion(true);

                LogError("InstallPackagePatchFile finished with fatal error.", e);

                throw new FunctionFatalError(e);
            }
        }

        /// <summary>
        /// The returned delegate is bound to this instance, so it keeps the injected operations
        /// alive.
        /// </summary>
        public InstallPackagePatchFileDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        /// <summary>
        /// The lambda builds a new instance from the resolved delegates each time the delegate is
        /// resolved, which is Autofac's default lifetime for such a registration.
        /// </summary>
        public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder.Register<InstallPackagePatchFileDelegate>(
                context => new InstallPackagePatchFile(
                        context.Resolve<GetTempDirDelegate>(),
                        context.Resolve<WritePackageFileStreamToFileDelegate>(),
                        context.Resolve<PatchAppFileDelegate>(),
                        context.Resolve<DeleteAppFileDelegate>(),
                        context.Resolve<CombinePathDelegate>(),
                        context.Resolve<SetAppMetaDataEntryDelegate>(),
                        context.Resolve<LogDelegate>(),
                        context.Resolve<BeginLogRegionDelegate>(),
                        context.Resolve<EndLogRegionDelegate>())
                    .GetDelegate());
        }

        /// <summary>
        /// The logging helpers wrap a message and an optional exception in a LogMessage at a fixed
        /// level and pass it to the injected Log.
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
    }

    /// <summary>
    /// Signature shared with callers. The object result carries no data, and each handler parameter
    /// chooses between handling that failure and letting it propagate.
    /// </summary>
    public delegate object InstallPackagePatchFileDelegate(
        App app,
        IPackagePatchFile file,
        ReportProgressDelegate<object> reportProgress,
        CancellationToken cancellationToken,
        HandleExceptionDelegate<Core.IO.UnauthorizedAccess> onUnauthorizedAccess,
        HandleExceptionDelegate<InconsistentInstallInfo> onInconsistentInstallInfo,
        HandleExceptionDelegate<OutOfFreeDiskSpace> onOutOfFreeDiskSpace,
        HandleExceptionDelegate<InvalidAppAuthKey> onInvalidAppAuthKey,
        HandleExceptionDelegate<ExpiredAppAuthKey> onExpiredAppAuthKey);
}
