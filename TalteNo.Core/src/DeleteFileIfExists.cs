/*
 * Deletes a file but treats a missing file, or a missing folder on its path, as success. Execute
 * calls the injected DeleteFileDelegate with no access handler and an empty not-found handler.
 * DelegateExecute passes the resulting UnauthorizedAccess to the caller's handler or rethrows it,
 * and wraps other failures in FunctionFatalError. RegisterInContainer resolves DeleteFileDelegate
 * from the same container, so DeleteFile must be registered there as well.
 */
using System;
using Autofac;
using TalteNo.Core.CSharp;

namespace TalteNo.Core.IO
{
    public class DeleteFileIfExists
    {
        public DeleteFileDelegate DeleteFile { get; private set; }

        public LogDelegate Log { get; private set; }

        public BeginLogRegionDelegate BeginLogRegion { get; private set; }

        public EndLogRegionDelegate EndLogRegion { get; private set; }

        public DeleteFileIfExists(
            DeleteFileDelegate deleteFile,
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(deleteFile);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            DeleteFile = deleteFile;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        private void Execute(Path path)
        {
            // The null access handler makes the inner delegate rethrow UnauthorizedAccess for this
            // method's own handling; the inner delegate's return value is dropped.
            DeleteFile(path, null, e =>
            {
                // file does not exist - ok
            });
        }

        private object DelegateExecute(
            Path path,
            HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess)
        {
            // The path is checked here and again inside the inner delegate; a failure here is
            // raised before any logging.
            Arg.IsValid(path, "path");
            
            try
            {
                Execute(path);
                return null;
            }
            catch (UnauthorizedAccess e)
            {
                // Without a handler, the UnauthorizedAccess leaves unchanged; with one, the method
                // returns null after the handler runs.
                if (onUnauthorizedAccess == null)
                {
                    throw;
                }
                else
                {
                    onUnauthorizedAccess.Invoke(e);
                    return null;
                }
            }
            catch (OperationCanceledException)
            {
                LogInfo("DeleteFileIfExists has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // Covers failures the inner delegate has already wrapped, for instance the last
                // IOException of its retry loop. These are logged there and again here, then
                // rethrown without another wrap.
                LogError("DeleteFileIfExists failed due to other function failure.");
                throw;
            }
            catch (Exception e)
            {
                LogError("DeleteFileIfExists finished with fatal error.", e);
                throw new FunctionFatalError(e);
            }
        }

        /// <summary>
        /// Returns class method wrapped in <see cref="DeleteFileIfExistsDelegate"/> delegate.
        /// </summary>
        /// <returns><see cref="DeleteFileIfExistsDelegate"/> delegate wrapping this class method.</returns>
        public DeleteFileIfExistsDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder.Register(context =>
                new DeleteFileIfExists(
                    context.Resolve<DeleteFileDelegate>(),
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
