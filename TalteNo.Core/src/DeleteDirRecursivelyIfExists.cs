/*
 * Deletes a directory tree but treats a missing directory as success. Execute calls the injected
 * DeleteDirRecursivelyDelegate with no access handler and an empty not-found handler, so a missing
 * directory ends quietly while an access error comes back as UnauthorizedAccess. DelegateExecute
 * hands that exception to the caller's handler or rethrows it, and wraps other failures.
 * RegisterInContainer resolves the inner delegate from the same container, so DeleteDirRecursively
 * must be registered there too.
 */
using System;
using Autofac;
using TalteNo.Core.CSharp;

namespace TalteNo.Core.IO
{
    public class DeleteDirRecursivelyIfExists
    {
        public DeleteDirRecursivelyDelegate DeleteDirRecursively { get; private set; }

        public LogDelegate Log { get; private set; }

        public BeginLogRegionDelegate BeginLogRegion { get; private set; }

        public EndLogRegionDelegate EndLogRegion { get; private set; }

        public DeleteDirRecursivelyIfExists(
            DeleteDirRecursivelyDelegate deleteDirRecursively,
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(deleteDirRecursively);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            DeleteDirRecursively = deleteDirRecursively;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        private void Execute(Path path)
        {
            // Passing null for the access handler makes the inner delegate rethrow
            // UnauthorizedAccess, so DelegateExecute here can apply its own caller's handler; the
            // inner delegate's return value is dropped.
            DeleteDirRecursively(path, null, e =>
            {
                // directory does not exist - ok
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
                // Without a handler, the UnauthorizedAccess raised by the inner delegate reaches
                // this method's caller unchanged; with one, the method returns null after the
                // handler runs.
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
                LogInfo("DeleteDirRecursivelyIfExists has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // Covers failures the inner delegate has already wrapped, for instance the last
                // IOException of its retry loop. These are logged there and once more here, then
                // rethrown without a second wrap.
                LogError("DeleteDirRecursivelyIfExists failed due to other function failure.");
                throw;
            }
            catch (Exception e)
            {
                LogError("DeleteDirRecursivelyIfExists finished with fatal error.", e);
                throw new FunctionFatalError(e);
            }
        }

        /// <summary>
        /// Returns class method wrapped in <see cref="DeleteDirRecursivelyIfExistsDelegate"/> delegate.
        /// </summary>
        /// <returns><see cref="DeleteDirRecursivelyIfExistsDelegate"/> delegate wrapping this class method.</returns>
        public DeleteDirRecursivelyIfExistsDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder.Register(context =>
                new DeleteDirRecursivelyIfExists(
                    context.Resolve<DeleteDirRecursivelyDelegate>(),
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
