/*
 * Builds a delegate that removes every entry of an app. It asks the injected GetAppEntryPaths
 * delegate for the entry paths, then deletes each one through DeleteAppFileOrDir. The wrapper
 * handles access errors, cancellation, nested fatal errors and other failures as in the other app
 * functions.
 */
using System;
using Autofac;
using TalteNo.Api;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps.Updating
{
    public class DeleteAllAppEntries
    {
        public DeleteAllAppEntries(GetAppEntryPathsDelegate getAppEntryPaths,
            DeleteAppFileOrDirDelegate deleteAppFileOrDir,
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(getAppEntryPaths);
            Assert.IsNotNull(deleteAppFileOrDir);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            GetAppEntryPaths = getAppEntryPaths;
            DeleteAppFileOrDir = deleteAppFileOrDir;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        public GetAppEntryPathsDelegate GetAppEntryPaths { get; }

        public DeleteAppFileOrDirDelegate DeleteAppFileOrDir { get; }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        /// <summary>
        /// If GetAppEntryPaths returns no paths, nothing is deleted and the call still succeeds.
        /// Entries are deleted in the order returned, and a failure stops the loop with the earlier
        /// entries already gone.
        /// </summary>
        private void Execute(App app)
        {
            var entries = GetAppEntryPaths(app, null);

            foreach (var entry in entries)
            {
                DeleteAppFileOrDir(app, entry, null);
            }
        }

        private object DelegateExecute(App app, HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess)
        {
            // Only the app is validated, and this happens before the try block, so a null app
            // fails without being logged or wrapped.
            Arg.IsNotNull(app, "app");

            try
            {
                Execute(app);
                return null;
            }
            catch (UnauthorizedAccess e)
            {
                // Without a handler the access error is rethrown; with one, the handler is called
                // and the remaining entries are left in place while the call returns null.
                if (onUnauthorizedAccess == null)
                {
                    throw;
                }
                onUnauthorizedAccess(e);
                return null;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is logged at info level, not as an error, and is rethrown unwrapped
                // so callers can still recognise it.
                LogInfo("DeleteAllAppEntries has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("DeleteAllAppEntries failed due to other function failure.");
                throw;
            }
            catch (Exception e)
            {
                // Unexpected exceptions are logged with their details and rethrown as
                // FunctionFatalError, so outer functions take their own FunctionFatalError branch.
                LogError("DeleteAllAppEntries finished with fatal error.", e);
                throw new FunctionFatalError(e);
            }
        }

        public DeleteAllAppEntriesDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // Each resolution creates a new instance from the container's delegates and exposes
            // only its DeleteAllAppEntriesDelegate.
            builder.Register(context => new DeleteAllAppEntries(context.Resolve<GetAppEntryPathsDelegate>(),
                context.Resolve<DeleteAppFileOrDirDelegate>(),
                context.Resolve<LogDelegate>(), context.Resolve<BeginLogRegionDelegate>(),
                context.Resolve<EndLogRegionDelegate>()).GetDelegate());
        }

        /// <summary>
        /// The log helpers differ only in the severity they attach before handing the message to
        /// Log.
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
