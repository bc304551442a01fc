/*
 * Writes a package file stream to a new file at a given path. Execute creates the file through the
 * injected CreateFile delegate, hands the copy to the injected WritePackageFileStreamToFileStream
 * delegate, and disposes the file stream afterwards. The work can only be reached through the
 * delegate that GetDelegate returns and RegisterInContainer registers with Autofac.
 * DelegateExecute wraps Execute: known failures go to optional handlers, and unknown ones are
 * wrapped in FunctionFatalError.
 */
using System;
using System.Threading;
using TalteNo.Apps.Updating.Packaging;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;
using Autofac;

namespace TalteNo.Apps.Updating.Installation
{

    public class WritePackageFileStreamToFile
    {
        /// <summary>
        /// The using block disposes the created stream whether the copy finishes, is cancelled or
        /// throws.
        /// </summary>
        private void Execute(
            IPackageFileStream packageFileStream, Path filePath,
            ReportProgressDelegate<BytesCount> reportProgress,
            CancellationToken cancellationToken)
        {
            IFileWriteStreamDisposable fileStream = CreateFile(filePath);

            // Fails fast if the injected CreateFile returned null. Whatever this throws passes
            // through the same catch chain in DelegateExecute as any other failure.
            Assert.IsNotNullFromDelegate(fileStream);

            using (fileStream)
            {
                // No handlers are passed here, so failures from the copy come back to the catch
                // chain in DelegateExecute.
                WritePackageFileStreamToFileStream(packageFileStream, fileStream, reportProgress, cancellationToken);
            }
        }

        /// <summary>
        /// Opens the target file for writing and returns a stream that Execute then owns and
        /// disposes.
        /// </summary>
        public CreateFileDelegate CreateFile { get; }

        public WritePackageFileStreamToFileStreamDelegate WritePackageFileStreamToFileStream { get; }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        public WritePackageFileStreamToFile(
            CreateFileDelegate createFile,
            WritePackageFileStreamToFileStreamDelegate writePackageFileStreamToFileStream,
            LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(createFile);
            Assert.IsNotNull(writePackageFileStreamToFileStream);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            CreateFile = createFile;
            WritePackageFileStreamToFileStream = writePackageFileStreamToFileStream;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// Target of the delegate returned by GetDelegate. A listed exception goes to its handler
        /// when one was supplied, and the method then returns null just as on success; without a
        /// handler, the same exception is rethrown. Cancellation is logged and rethrown. A
        /// FunctionFatalError is logged and rethrown as is. Anything else is logged and wrapped.
        /// </summary>
        private object DelegateExecute(
            IPackageFileStream packageFileStream, Path filePath,
            ReportProgressDelegate<BytesCount> reportProgress,
            CancellationToken cancellationToken,
            HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess,
            HandleExceptionDelegate<ConflictingFile> onConflictingFile,
            HandleExceptionDelegate<ConflictingDir> onConflictingDir,
            HandleExceptionDelegate<OutOfFreeDiskSpace> onOutOfFreeDiskSpace,
            HandleExceptionDelegate<InvalidAppAuthKey> onInvalidAppAuthKey,
            HandleExceptionDelegate<ExpiredAppAuthKey> onExpiredAppAuthKey)
        {
            // Checked before the try, so an invalid argument escapes without handlers, logging or
            // wrapping.
            Arg.IsNotNull(packageFileStream, nameof(packageFileStream));
            Arg.IsValid(filePath, nameof(filePath));
            Arg.IsNotNull(reportProgress, nameof(reportProgress));

            // The listed catches come before catch (Exception). So a ConflictingFile with
            // onConflictingFile null is rethrown as ConflictingFile, not wrapped in
            // FunctionFatalError.
            try
            {
                Execute(packageFileStream, filePath, reportProgress, cancellationToken);
                return null;
            }
            catch (UnauthorizedAccess exception)
            {
                if (onUnauthorizedAccess != null)
                {
                    onUnauthorizedAccess(exception);
                    return null;
                }
                throw;
            }
            catch (ConflictingFile exception)
            {
                // ConflictingFile and ConflictingDir have handlers only at this level; the
                // stream-to-stream class takes none for them.
                if (onConflictingFile != null)
                {
                    onConflictingFile(exception);
                    return null;
                }
                throw;
            }
            catch (ConflictingDir exception)
            {
                if (onConflictingDir != null)
                {
                    onConflictingDir(exception);
                    return null;
                }
                throw;
            }
            catch (OutOfFreeDiskSpace exception)
            {
                if (onOutOfFreeDiskSpace != null)
                {
                    onOutOfFreeDiskSpace(exception);
                    return null;
                }
                throw;
            }
            catch (InvalidAppAuthKey exception)
            {
                if (onInvalidAppAuthKey != null)
                {
                    onInvalidAppAuthKey(exception);
                    return null;
                }
                throw;
            }
            catch (ExpiredAppAuthKey exception)
            {
                if (onExpiredAppAuthKey != null)
                {
                    onExpiredAppAuthKey(exception);
                    return null;
                }
                throw;
            }
            catch (OperationCanceledException)
            {
                LogInfo("WritePackageFileStreamToFile has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // This is already a FunctionFatalError, so it is rethrown rather than wrapped a
                // second time.
                LogError("WritePackageFileStreamToFile failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                LogError("WritePackageFileStreamToFile finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        /// <summary>
        /// Binds the private DelegateExecute to this instance and its injected dependencies.
        /// </summary>
        public WritePackageFileStreamToFileDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // Because of the factory's return type, Autofac registers
            // WritePackageFileStreamToFileDelegate rather than this class. With the default
            // lifetime, each resolve builds a new instance.
            builder.Register(context =>
            {
                var createFile = context.Resolve<CreateFileDelegate>();
                // Needs a WritePackageFileStreamToFileStreamDelegate registration, such as the one
                // WritePackageFileStreamToFileStream.RegisterInContainer adds, or Autofac fails to
                // resolve.
                var writePackageFileStreamToFileStream = context.Resolve<WritePackageFileStreamToFileStreamDelegate>();
                var log = context.Resolve<LogDelegate>();
                var beginLogRegion = context.Resolve<BeginLogRegionDelegate>();
                var endLogRegion = context.Resolve<EndLogRegionDelegate>();

                return new WritePackageFileStreamToFile(createFile, writePackageFileStreamToFileStream, log, beginLogRegion, endLogRegion).GetDelegate();
            });
        }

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
}
