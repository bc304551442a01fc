/*
 * Builds a delegate that deletes a list of app entries chosen by the caller. The list is
 * validated, then each path is passed to DeleteAppFileOrDir. The wrapper maps failures the same
 * way as the other app functions. It decides nothing about which entries count as redundant; that
 * choice arrives in the entries argument.
 */
using System;
using Autofac;
using TalteNo.Api;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps.Updating
{
    public class DeleteRedundantAppEntries
    {
        public DeleteRedundantAppEntries(DeleteAppFileOrDirDelegate deleteAppFileOrDir,
            LogDelegate log, BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(deleteAppFileOrDir);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            DeleteAppFileOrDir = deleteAppFileOrDir;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        public DeleteAppFileOrDirDelegate DeleteAppFileOrDir { get; }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        /// <summary>
        /// Entries are deleted in array order. An empty array deletes nothing, and a failure stops
        /// the loop with the earlier entries already removed.
        /// </summary>
        private void Execute(App app, ImmutableArray<AppPath> entries)
        {
            foreach (AppPath entry in entries)
            {
                DeleteAppFileOrDir(app, entry, null);
            }
        }

        /// <summary>
        /// The app and the entries array are checked before the try block, so invalid arguments are
        /// neither logged nor wrapped. Every normal exit returns null.
        /// </summary>
        private object DelegateExecute(App app, ImmutableArray<AppPath> entries,
            HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess)
        {
            Arg.IsNotNull(app, "app");
            Arg.IsValid(entries, "entries");

            try
            {
                Execute(app, entries);
                return null;
            }
            catch (UnauthorizedAccess e)
            {
                // Without a handler the access error is rethrown. With a handler, the handler is
                // called and the remaining entries stay undeleted while the call returns null.
                if (onUnauthorizedAccess == null)
                {
                    throw;
                }
                onUnauthorizedAccess(e);
                return null;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is logged at info level and rethrown unwrapped.
                LogInfo("DeleteRedundantAppEntries has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // A FunctionFatalError from a nested call is logged and rethrown as is, which
                // keeps it from being wrapped again below.
                LogError("DeleteRedundantAppEntries failed due to other function failure.");
                throw;
            }
            catch (Exception e)
            {
                // Anything else is logged with its details and wrapped in FunctionFatalError.
                LogError("DeleteRedundantAppEntries finished with fatal error.", e);
                throw new FunctionFatalError(e);
            }
        }

        public DeleteRedundantAppEntriesDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // Each resolution constructs a new instance and registers only its delegate, so
            // consumers depend on DeleteRedundantAppEntriesDelegate alone.
            builder.Register(context =>
                new DeleteRedundantAppEntries(context.Resolve<DeleteAppFileOrDirDelegate>(),
                    context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(),
                    context.Resolve<EndLogRegionDelegate>()).GetDelegate());
        }

        /// <summary>
        /// The log helpers attach a fixed severity and forward the message through Log.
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
