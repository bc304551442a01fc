/*
 * Copies a package file stream into an already open file write stream through a single
 * 4,194,304-byte buffer. It reports the running byte total after every chunk and once more at end
 * of stream. The file stream belongs to the caller: it is written here but never disposed. As with
 * WritePackageFileStreamToFile, the work is reached only through the Autofac-registered delegate
 * from GetDelegate, and DelegateExecute routes known failures to optional handlers.
 */
using System;
using System.Threading;
using TalteNo.Apps.Updating.Packaging;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;
using Autofac;

namespace TalteNo.Apps.Updating.Installation
{
    public class WritePackageFileStreamToFileStream
    {
        private void Execute(IPackageFileStream packageFileStream, IFileWriteStream fileStream, ReportProgressDelegate<BytesCount> reportProgress, CancellationToken cancellationToken)
        {
            Buffer<byte> buffer = Buffer<byte>.CreateOfLength(new BufferLength(4194304));
            StreamReadResult streamReadResult;

            BytesCount bytesRead = new BytesCount(0);

            // The token goes to Read and is checked again after each read. A chunk that arrives
            // after cancellation is discarded rather than written.
            while ((streamReadResult = packageFileStream.Read(buffer, cancellationToken)).IsNotEndOfStream)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Only the bytes this read filled are written. For example, reads of 4,194,304,
                // 4,194,304 and 1,611,392 bytes give three writes, the last one cut to 1,611,392.
                Buffer<byte> sliceBuffer = buffer.ModifyLength(new BufferLength((int)streamReadResult.Length));

                fileStream.Write(sliceBuffer);

                // Kept as a long so totals past int.MaxValue do not overflow. The example reads
                // above give running totals of 4,194,304, 8,388,608 and 10,000,000.
                bytesRead = new BytesCount((long)bytesRead + (int)streamReadResult.Length);

                // Reports the cumulative total, not the chunk size.
                reportProgress(bytesRead);
            }

            // Runs after end of stream, so an empty stream still reports 0 once, and a non-empty
            // one reports its final total twice.
            reportProgress(bytesRead);
        }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        public WritePackageFileStreamToFileStream(LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// Follows the same scheme as WritePackageFileStreamToFile.DelegateExecute, with four
        /// listed exception types. A supplied handler turns the failure into a null return, and no
        /// handler means a rethrow. Cancellation is logged and rethrown, and unknown errors become
        /// FunctionFatalError.
        /// </summary>
        private object DelegateExecute(
            IPackageFileStream packageFileStream, IFileWriteStream fileStream,
            ReportProgressDelegate<BytesCount> reportProgress,
            CancellationToken cancellationToken,
            HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess,
            HandleExceptionDelegate<OutOfFreeDiskSpace> onOutOfFreeDiskSpace,
            HandleExceptionDelegate<InvalidAppAuthKey> onInvalidAppAuthKey,
            HandleExceptionDelegate<ExpiredAppAuthKey> onExpiredAppAuthKey)
        {
            Arg.IsNotNull(packageFileStream, nameof(packageFileStream));
            Arg.IsNotNull(fileStream, nameof(fileStream));
            Arg.IsNotNull(reportProgress, nameof(reportProgress));

            try
            {
                Execute(packageFileStream, fileStream, reportProgress, cancellationToken);
                return null;
            }
            catch (UnauthorizedAccess exception)
            {
                // Earlier chunks may already be in fileStream when a handler runs; nothing here
                // removes them.
                if (onUnauthorizedAccess != null)
                {
                    onUnauthorizedAccess(exception);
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
                // Covers cancellation from Read as well as from the per-chunk check.
                LogInfo("WritePackageFileStreamToFileStream has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // This is already a FunctionFatalError, so it is rethrown without another wrap.
                LogError("WritePackageFileStreamToFileStream failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                LogError("WritePackageFileStreamToFileStream finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        public WritePackageFileStreamToFileStreamDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        /// <summary>
        /// Supplies the WritePackageFileStreamToFileStreamDelegate that
        /// WritePackageFileStreamToFile's factory resolves.
        /// </summary>
        public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder.Register(context =>
            {
                var log = context.Resolve<LogDelegate>();
                var beginLogRegion = context.Resolve<BeginLogRegionDelegate>();
                var endLogRegion = context.Resolve<EndLogRegionDelegate>();

                return new WritePackageFileStreamToFileStream(log, beginLogRegion, endLogRegion).GetDelegate();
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
