using System;
using Autofac;
using TalteNo.Core.CSharp;

namespace TalteNo.Core.IO
{
    /// <summary>
    /// Returns the size of a file; access and missing-file errors go to optional handlers.
    /// </summary>
    public class GetFileSize
    {
        private BytesCount Execute(Path path)
        {
            try
            {
                // FileInfo reports Exists as false for a directory, so a directory path is
                // reported as NotExistingFile.
                var fileInfo = new System.IO.FileInfo((string) path);
                if (!fileInfo.Exists)
                {
                    throw new NotExistingFile(path);
                }

                return new BytesCount(fileInfo.Length);
            }
            catch (System.UnauthorizedAccessException e)
            {
                throw new UnauthorizedAccess(e);
            }
        }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        public GetFileSize(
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

        /// <summary>
        /// Validates the path, then passes access and missing-file failures to the optional
        /// handlers. Without a handler, those exceptions propagate unchanged.
        /// </summary>
        private BytesCount DelegateExecute(
            Path path,
            HandleExceptionAndReturnDelegate<UnauthorizedAccess> onUnauthorizedAccess,
            HandleExceptionAndReturnDelegate<NotExistingFile> onNotExistingFile)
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

                object result = onUnauthorizedAccess(e);
                return (BytesCount) result;
            }
            catch (NotExistingFile e)
            {
                if (onNotExistingFile == null)
                {
                    throw;
                }

                object result = onNotExistingFile(e);
                // The handler's result becomes the size returned, and it must be a BytesCount.
                return (BytesCount) result;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is logged and rethrown as is, never wrapped.
                LogInfo("GetFileSize has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("GetFileSize failed due to other function failure.");
                throw;
            }
            catch (Exception e)
            {
                // Anything unexpected is logged and wrapped in FunctionFatalError. One already
                // wrapped is rethrown above without wrapping again.
                LogError("GetFileSize finished with fatal error.", e);
                throw new FunctionFatalError(e);
            }
        }

        /// <summary>
        /// Returns class method wrapped in <see cref="GetFileSizeDelegate"/> delegate.
        /// </summary>
        /// <returns><see cref="GetFileSizeDelegate"/> delegate wrapping this class method.</returns>
        public GetFileSizeDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder.Register(context =>
                new GetFileSize(
                    context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(),
                    context.Resolve<EndLogRegionDelegate>()).GetDelegate());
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
