/*
 * Checks that a directory exists, then returns the free space available to the current user on the
 * drive that holds it, as a BytesCount. GetDelegate hands out DelegateExecute, which validates the
 * path and then runs Execute. UnauthorizedAccess and NotExistingDir go to the caller's handler
 * when one is given and are rethrown otherwise. Cancellation and FunctionFatalError are logged and
 * rethrown; any other exception is logged and wrapped in FunctionFatalError.
 */
using System;
using Autofac;
using TalteNo.Core.CSharp;

namespace TalteNo.Core.IO
{
    /// <summary>
    /// Returns the bytes free to the current user on the drive that holds a directory.
    /// </summary>
    public class GetDirFreeSpaceBytesCount
    {
        /// <summary>
        /// GetFullPath resolves a relative path against the process's current directory, so for
        /// such a path the drive found depends on that directory.
        /// </summary>
        private BytesCount Execute(Path path)
        {
            try
            {
                // A missing directory becomes NotExistingDir, which the caller can handle through
                // onNotExistingDir.
                if (!System.IO.Directory.Exists(path))
                {
                    throw new NotExistingDir(path);
                }

                // On Unix the drive is looked up by the directory path itself (statvfs).
                return new BytesCount(new System.IO.DriveInfo(System.IO.Path.GetFullPath(path)).AvailableFreeSpace);
            }
            catch (System.UnauthorizedAccessException e)
            {
                // Only UnauthorizedAccessException is mapped; any other exception from DriveInfo
                // reaches the general catch and becomes FunctionFatalError.
                throw new UnauthorizedAccess(e);
            }
        }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        /// <summary>
        /// Asserts that all three delegates are non-null before storing them.
        /// </summary>
        public GetDirFreeSpaceBytesCount(
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        private BytesCount DelegateExecute(
            Path path,
            HandleExceptionAndReturnDelegate<UnauthorizedAccess> onUnauthorizedAccess,
            HandleExceptionAndReturnDelegate<NotExistingDir> onNotExistingDir)
        {
            Arg.IsValid(path, nameof(path));

            try
            {
                return Execute(path);
            }
            catch (UnauthorizedAccess e)
            {
                if (onUnauthorizedAccess == null)
                {
                    throw;
                }

                // The handler's result is unboxed to BytesCount. A null result makes the unboxing
                // throw, and any other type fails the cast, so a handler must return a BytesCount.
                object result = onUnauthorizedAccess(e);
                return (BytesCount) result;
            }
            catch (NotExistingDir e)
            {
                if (onNotExistingDir == null)
                {
                    throw;
                }

                // Same unboxing rule as for onUnauthorizedAccess: the handler supplies the
                // BytesCount returned for a missing directory.
                object result = onNotExistingDir(e);
                return (BytesCount) result;
            }
            catch (OperationCanceledException)
            {
                LogInfo("GetDirFreeSpaceBytesCount has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // A FunctionFatalError from another function is rethrown unchanged instead of
                // being wrapped again.
                LogError("GetDirFreeSpaceBytesCount failed due to other function failure.");
                throw;
            }
            catch (Exception e)
            {
                // Anything else is logged with the exception attached, then wrapped so callers see
                // one fatal error type.
                LogError("GetDirFreeSpaceBytesCount finished with fatal error.", e);
                throw new FunctionFatalError(e);
            }
        }

        /// <summary>
        /// Returns class method wrapped in <see cref="GetDirFreeSpaceBytesCountDelegate"/> delegate.
        /// </summary>
        /// <returns><see cref="GetDirFreeSpaceBytesCountDelegate"/> delegate wrapping this class method.</returns>
        public GetDirFreeSpaceBytesCountDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // Each resolve of GetDirFreeSpaceBytesCountDelegate builds a new instance from the
            // container's log delegates.
            builder.Register(context =>
                new GetDirFreeSpaceBytesCount(
                    context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(),
                    context.Resolve<EndLogRegionDelegate>()).GetDelegate());
        }

        /// <summary>
        /// Each helper wraps the message and optional exception in a LogMessage of its level and
        /// passes it to Log.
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
}
