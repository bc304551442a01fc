/*
 * Installs one data file from a package. The target app file is deleted, recreated and filled from
 * the package file's stream, and then recorded in the app metadata with the file's version id.
 * During the write, the file's byte count lives in an InstallPackageDataFileTask placed on the
 * shared InstallState. Afterwards that count is added to the running total and the task is
 * cleared. DelegateExecute adds the usual checks, handlers, logging and FunctionFatalError
 * wrapping.
 */
using Autofac;
using TalteNo.Apps.Updating.Packaging;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;
using System;
using System.Threading;

namespace TalteNo.Apps.Updating.Installation
{
    public class InstallPackageDataFile
    {
        public DeleteAppFileOrDirDelegate DeleteAppFileOrDir { get; }
        public CreateAppFileDelegate CreateAppFile { get; }
        public WritePackageFileStreamToFileStreamDelegate WritePackageFileStreamToFileStream { get; }
        public SetAppMetaDataEntryDelegate SetAppMetaDataEntry { get; }
        public LogDelegate Log { get; }
        public BeginLogRegionDelegate BeginLogRegion { get; }
        public EndLogRegionDelegate EndLogRegion { get; }

        /// <summary>
        /// Every dependency must be non-null and is kept in a get-only property.
        /// </summary>
        public InstallPackageDataFile(DeleteAppFileOrDirDelegate deleteAppFileOrDir, CreateAppFileDelegate createAppFile, WritePackageFileStreamToFileStreamDelegate writePackageFileStreamToFileStream, SetAppMetaDataEntryDelegate setAppMetaDataEntry, LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(deleteAppFileOrDir);
            Assert.IsNotNull(createAppFile);
            Assert.IsNotNull(writePackageFileStreamToFileStream);
            Assert.IsNotNull(setAppMetaDataEntry);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            DeleteAppFileOrDir = deleteAppFileOrDir;
            CreateAppFile = createAppFile;
            WritePackageFileStreamToFileStream = writePackageFileStreamToFileStream;
            SetAppMetaDataEntry = setAppMetaDataEntry;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// Returns null on success or after a handler ran. Arguments are checked before the try, so
        /// failures of those checks bypass logging and wrapping.
        /// </summary>
        private object DelegateExecute(App app, InstallState installState, IPackageDataFile file, ReportProgressDelegate<object> reportProgress, CancellationToken cancellationToken, HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess, HandleExceptionDelegate<OutOfFreeDiskSpace> onOutOfFreeDiskSpace, HandleExceptionDelegate<InvalidAppAuthKey> onInvalidAppAuthKey, HandleExceptionDelegate<ExpiredAppAuthKey> onExpiredAppAuthKey)
        {
            Arg.IsNotNull(app, nameof(app));
            Arg.IsNotNull(installState, nameof(installState));
            Arg.IsNotNull(file, nameof(file));
            Arg.IsNotNull(reportProgress, nameof(reportProgress));

            try
            {
                Execute(app, installState, file, reportProgress, cancellationToken);
                return null;
            }
            catch (UnauthorizedAccess e)
            {
                // A null handler rethrows the original exception. Otherwise the handler runs and
                // the call returns null, and the rest of Execute, including the metadata update,
                // is skipped.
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
                LogInfo("InstallPackageDataFile has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // Fatal errors from nested functions pass through unwrapped. Other unexpected
                // exceptions are logged and wrapped below.
                LogError("InstallPackageDataFile failed due to other function failure.");
                throw;
            }
            catch (Exception e)
            {
                LogError("InstallPackageDataFile finished with fatal error.", e);
                throw new FunctionFatalError(e);
            }
        }

        public InstallPackageDataFileDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // Registers a factory. Each resolve builds a new instance whose seven dependencies
            // come from the same container.
            builder.Register((c) =>
            {
                InstallPackageDataFile function = new InstallPackageDataFile(
                    c.Resolve<DeleteAppFileOrDirDelegate>(),
                    c.Resolve<CreateAppFileDelegate>(),
                    c.Resolve<WritePackageFileStreamToFileStreamDelegate>(),
                    c.Resolve<SetAppMetaDataEntryDelegate>(),
                    c.Resolve<LogDelegate>(),
                    c.Resolve<BeginLogRegionDelegate>(),
                    c.Resolve<EndLogRegionDelegate>()
                );
                return function.GetDelegate();
            });
        }


        /// <summary>
        /// The Log helpers differ only in the LogMessageType they attach.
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

        private void Execute(App app, InstallState installState, IPackageDataFile file, ReportProgressDelegate<object> reportProgress, CancellationToken cancellationToken)
        {
            DeleteAppFileOrDir(app, file.Path, null);

            // Both error callbacks given to CreateAppFile turn what they receive into
            // UnpredictedException. DelegateExecute then logs it and wraps it in
            // FunctionFatalError, unless its type matches an earlier catch.
            var stream = CreateAppFile(app, file.Path, null, e => throw new UnpredictedException(e), e => throw new UnpredictedException(e));
            Assert.IsNotNullFromDelegate(stream);

            // A fresh task, starting at zero bytes, is published on the shared state before the
            // write, so the state shows this file's progress while it is written.
            var currentTask = new InstallPackageDataFileTask();
            installState.CurrentInstallPackageDataFileTask = currentTask;
            
            // The using block closes the created file before the totals and metadata are updated.
            // If the write throws, the stream is still disposed, but the task stays on the state
            // and the total is not increased.
            using (stream)
            {
                WritePackageFileStreamToFileStream(file.Stream, stream, bytesCount =>
                {
                    // Each callback overwrites the task's count with the latest reported value and
                    // then signals progress with a null payload.
                    currentTask.FileProcessedBytesCount = bytesCount;
                    reportProgress(null);
                }, cancellationToken);
            }
            // After the write the task holds the last reported count, which is added to the
            // running total. For example, a total of 1000 and a final count of 250 give 1250.
            installState.FilesProcessedBytesCount = new BytesCount(installState.FilesProcessedBytesCount + currentTask.FileProcessedBytesCount);
            installState.CurrentInstallPackageDataFileTask = null;

            // The metadata entry is written only after the content has been fully written and
            // closed.
            SetAppMetaDataEntry(app, file.Path, file.VersionId, null);
        }
    }

    /// <summary>
    /// Holds the byte count of the data file being written. Execute creates one per file and
    /// removes it from InstallState when the write completes.
    /// </summary>
    public class InstallPackageDataFileTask
    {
        public BytesCount FileProcessedBytesCount = new BytesCount(0);

        public InstallPackageDataFileTask()
        {
        }
    }
}
