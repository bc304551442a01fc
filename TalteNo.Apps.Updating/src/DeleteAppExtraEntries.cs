/*
 * Builds a delegate that removes an app's extra entries, which are listed in an info record read
 * for that app. Each listed path is resolved against the app's directory and deleted, whether it
 * is a file or a directory. The info file itself is removed afterwards. Unlike the other app
 * functions, it deletes through plain path delegates and not through DeleteAppFileOrDir.
 */
using System;
using Autofac;
using TalteNo.Api;
using TalteNo.Core;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps.Updating
{
    public class DeleteAppExtraEntries
    {
        public DeleteAppExtraEntries(ReadAppExtraEntriesInfoDelegate readAppExtraEntriesInfo,
            CombinePathDelegate combinePath, DeleteDirRecursivelyIfExistsDelegate deleteDirRecursivelyIfExists,
            DeleteFileIfExistsDelegate deleteFileIfExists, GetAppExtraEntriesInfoFilePathDelegate getAppExtraEntriesInfoFilePath,
            LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(readAppExtraEntriesInfo);
            Assert.IsNotNull(combinePath);
            Assert.IsNotNull(deleteDirRecursivelyIfExists);
            Assert.IsNotNull(deleteFileIfExists);
            Assert.IsNotNull(getAppExtraEntriesInfoFilePath);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            ReadAppExtraEntriesInfo = readAppExtraEntriesInfo;
            CombinePath = combinePath;
            DeleteDirRecursivelyIfExists = deleteDirRecursivelyIfExists;
            DeleteFileIfExists = deleteFileIfExists;
            GetAppExtraEntriesInfoFilePath = getAppExtraEntriesInfoFilePath;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        public ReadAppExtraEntriesInfoDelegate ReadAppExtraEntriesInfo { get; }

        public CombinePathDelegate CombinePath { get; }

        public DeleteDirRecursivelyIfExistsDelegate DeleteDirRecursivelyIfExists { get; }

        public DeleteFileIfExistsDelegate DeleteFileIfExists { get; }

        public GetAppExtraEntriesInfoFilePathDelegate GetAppExtraEntriesInfoFilePath { get; }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        private void Execute(App app)
        {
            // The info is enumerated directly, and each item supplies a Path relative to the app.
            var appExtraEntriesInfo = ReadAppExtraEntriesInfo(app, null);
            
            foreach (var entry in appExtraEntriesInfo)
            {
                // The relative entry path is joined to app.Path, so the deletes target a location
                // inside the app's directory.
                var entryPath = CombinePath(app.Path, entry.Path);
                // Both the file delete and the directory delete are called, so the entry is
                // removed whether it is a file or a directory. The empty handler lambdas ignore
                // whatever they receive, so a failure routed to them does not stop the remaining
                // entries.
                DeleteFileIfExists(entryPath, e => { });
                DeleteDirRecursivelyIfExists(entryPath, e => { });
            }

            // The info file is deleted only after the loop. If the loop throws first, the list
            // survives and a later run can still read which entries to remove.
            DeleteFileIfExists(GetAppExtraEntriesInfoFilePath(app), e => { });
        }

        private object DelegateExecute(App app, HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess)
        {
            // The app is checked before the try block, so an argument failure bypasses the logging
            // and wrapping below.
            Arg.IsNotNull(app, "app");

            try
            {
                Execute(app);
                return null;
            }
            catch (UnauthorizedAccess e)
            {
                // Without a handler the access error propagates unchanged. With one, the handler
                // is called and the call returns null, possibly leaving some entries and the info
                // file in place.
                if (onUnauthorizedAccess == null)
                {
                    throw;
                }
                onUnauthorizedAccess(e);
                return null;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is logged at info level and rethrown as is.
                LogInfo("DeleteAppExtraEntries has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // An already fatal failure from a nested function is logged without details and
                // rethrown without a second wrap.
                LogError("DeleteAppExtraEntries failed due to other function failure.");
                throw;
            }
            catch (Exception e)
            {
                // Any other exception is logged with its details and converted to
                // FunctionFatalError.
                LogError("DeleteAppExtraEntries finished with fatal error.", e);
                throw new FunctionFatalError(e);
            }
        }

        public DeleteAppExtraEntriesDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // The registration resolves all eight dependencies and registers only the resulting
            // delegate; a new instance is made per resolution.
            builder.Register(context => new DeleteAppExtraEntries(
                context.Resolve<ReadAppExtraEntriesInfoDelegate>(),
                context.Resolve<CombinePathDelegate>(), context.Resolve<DeleteDirRecursivelyIfExistsDelegate>(),
                context.Resolve<DeleteFileIfExistsDelegate>(), context.Resolve<GetAppExtraEntriesInfoFilePathDelegate>(),
                context.Resolve<LogDelegate>(), context.Resolve<BeginLogRegionDelegate>(),
                context.Resolve<EndLogRegionDelegate>()).GetDelegate());
        }

        /// <summary>
        /// Each log helper sends a LogMessage with its own severity to the injected Log delegate.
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
