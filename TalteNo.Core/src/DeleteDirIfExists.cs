/*
 * Deletes a directory and treats its absence as success, exposed as a DeleteDirIfExistsDelegate.
 * It calls the injected DeleteDir delegate with a handler only for the missing-directory case.
 * Unauthorized access and a non-empty directory still come back as exceptions, which
 * DelegateExecute passes to the caller's optional handlers.
 */
using System;
using Autofac;
using TalteNo.Core.CSharp;

namespace TalteNo.Core.IO
{
    public class DeleteDirIfExists
    {
        /// <summary>
        /// The empty NotExistingDir handler makes DeleteDir return normally. The other two handlers
        /// are null, so DeleteDir rethrows UnauthorizedAccess and NotEmptyDir for DelegateExecute
        /// to route.
        /// </summary>
        private void Execute(Path path)
        {
            DeleteDir(path, null, e =>
            {
                // if does not exist - everything is ok
                return;
            }, null);
        }

        public DeleteDirDelegate DeleteDir { get; }
        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        public DeleteDirIfExists(DeleteDirDelegate deleteDir, LogDelegate log, BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(deleteDir);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            DeleteDir = deleteDir;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// An error that DeleteDir could not map arrives already wrapped as FunctionFatalError, so
        /// it is logged as another function's failure and rethrown without a second wrapping. The
        /// method returns null both on success and after a handler runs.
        /// </summary>
        private object DelegateExecute(Path path,
            HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess,
            HandleExceptionDelegate<NotEmptyDir> onNotEmptyDir)
        {
            Arg.IsValid(path, nameof(path));

            try
            {
                Execute(path);
                return null;
            }
            catch (UnauthorizedAccess exception)
            {
                if (onUnauthorizedAccess == null) throw;
                onUnauthorizedAccess(exception);
            }
            catch (NotEmptyDir exception)
            {
                if (onNotEmptyDir == null) throw;
                onNotEmptyDir(exception);
            }
            catch (OperationCanceledException)
            {
                LogInfo("DeleteDirIfExists has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("DeleteDirIfExists failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                LogError("DeleteDirIfExists finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }

            return null;
        }

        public DeleteDirIfExistsDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // This registration needs DeleteDirDelegate in the container and resolves it each time
            // this delegate is resolved.
            builder.Register(context => new DeleteDirIfExists(context.Resolve<DeleteDirDelegate>(), context.Resolve<LogDelegate>(), context.Resolve<BeginLogRegionDelegate>(), context.Resolve<EndLogRegionDelegate>()).GetDelegate());
        }

        private void LogTrace(string message, Exception exception = null)
        {
            // Each level helper wraps the message and optional exception in a LogMessage and
            // passes it to the injected Log delegate.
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
