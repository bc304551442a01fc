/*
 * Removes one directory entry from an app. It confirms through GetAppEntryInfo that the path is a
 * directory entry, deletes the dir on disk, drops its metadata entry, and then asks
 * CleanUnregisteredAppEmptyParentDirs to tidy the parents. The metadata entry is removed only
 * after DeleteDir returns, and parent cleanup runs last, once the entry is already gone from the
 * metadata. DelegateExecute passes access errors and a missing dir to the caller's handlers and
 * turns other failures into FunctionFatalError.
 */
using System;
using Autofac;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    /// <summary>
    /// Deletes an app directory; a missing directory is reported to its handler.
    /// </summary>
    public delegate object DeleteAppDirDelegate(App app, AppPath path, HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess, HandleExceptionDelegate<NotExistingAppDir> onNotExistingAppDir);

    /// <summary>
    /// Deletes a single registered app directory, removes its metadata entry and then tidies empty
    /// parent directories, as DeleteAppFile does for files.
    /// </summary>
    public class DeleteAppDir
    {
        public GetAppEntryInfoDelegate GetAppEntryInfo { get; }

        public GetAppEntryFullPathDelegate GetAppEntryFullPath { get; }

        public DeleteDirDelegate DeleteDir { get; }

        public DeleteAppMetaDataEntryDelegate DeleteAppMetaDataEntry { get; }

        public CleanUnregisteredAppEmptyParentDirsDelegate CleanUnregisteredAppEmptyParentDirs { get; }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        public DeleteAppDir(
            GetAppEntryInfoDelegate getAppEntryInfo,
            GetAppEntryFullPathDelegate getAppEntryFullPath,
            DeleteDirDelegate deleteDir,
            DeleteAppMetaDataEntryDelegate deleteAppMetaDataEntry,
            CleanUnregisteredAppEmptyParentDirsDelegate cleanUnregisteredAppEmptyParentDirs,
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(getAppEntryInfo);
            Assert.IsNotNull(getAppEntryFullPath);
            Assert.IsNotNull(deleteDir);
            Assert.IsNotNull(deleteAppMetaDataEntry);
            Assert.IsNotNull(cleanUnregisteredAppEmptyParentDirs);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            GetAppEntryInfo = getAppEntryInfo;
            GetAppEntryFullPath = getAppEntryFullPath;
            DeleteDir = deleteDir;
            DeleteAppMetaDataEntry = deleteAppMetaDataEntry;
            CleanUnregisteredAppEmptyParentDirs = cleanUnregisteredAppEmptyParentDirs;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// If any step throws, the steps after it do not run. For example, a DeleteDir failure
        /// leaves the metadata entry in place.
        /// </summary>
        private void Execute(App app, AppPath path)
        {
            // Null entry info means the app has no entry at this path.
            AppEntryInfo? entryInfo = GetAppEntryInfo(app, path);

            // A file at the path counts as a missing app dir, so files are never deleted here.
            if (!entryInfo.HasValue || entryInfo.Value.Type != AppEntryType.Directory)
            {
                throw new NotExistingAppDir(app, path);
            }

            // Turns the app-relative path into the full path that DeleteDir works on.
            Path entryDirPath = GetAppEntryFullPath(app, path);

            // A dir that still holds entries stays on disk unregistered; it is removed by
            // CleanUnregisteredAppEmptyParentDirs once its last entry is deleted.
            DeleteDir(
                entryDirPath,
                null,
                (NotExistingDir e) =>
                {
                    // The entry was just confirmed as a directory, so its absence on disk
                    // contradicts that check. It is raised as UnpredictedException, which is not
                    // one of the types DelegateExecute passes to a handler.
                    throw new UnpredictedException(e);
                },
                (NotEmptyDir e) => { });

            // Runs even when the dir stayed on disk because it still held entries, so the path
            // stops being registered in both cases.
            DeleteAppMetaDataEntry(app, path, null);

            // Runs after the entry is removed, with the same path, so the parents are examined
            // once this path is no longer in the metadata.
            CleanUnregisteredAppEmptyParentDirs(app, path, null);
        }

        /// <summary>
        /// The returned object is null on every path that does not throw; it carries no result.
        /// </summary>
        private object DelegateExecute(
            App app,
            AppPath path,
            HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess,
            HandleExceptionDelegate<NotExistingAppDir> onNotExistingAppDir)
        {
            // Checked outside the try, so a null app or invalid path is neither logged nor
            // wrapped.
            Arg.IsNotNull(app, nameof(app));
            Arg.IsValid(path, nameof(path));

            try
            {
                Execute(app, path);
                return null;
            }
            catch (UnauthorizedAccess exception)
            {
                // A null handler rethrows the exception unchanged.
                if (onUnauthorizedAccess == null) { throw; }
                // If the handler throws, its exception leaves this method as is, because sibling
                // catch clauses do not catch exceptions raised inside a catch block.
                onUnauthorizedAccess(exception);
                return null;
            }
            catch (NotExistingAppDir exception)
            {
                if (onNotExistingAppDir == null) { throw; }
                onNotExistingAppDir(exception);
                return null;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is logged at info level and rethrown unwrapped.
                LogInfo("DeleteAppDir has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // Already wrapped by a nested function, so it is rethrown without wrapping again.
                LogError("DeleteAppDir failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                LogError("DeleteAppDir finished with fatal error.", exception);
                // Everything else, including the UnpredictedException above, is logged and wrapped
                // as FunctionFatalError.
                throw new FunctionFatalError(exception);
            }
        }

        public DeleteAppDirDelegate GetDelegate()
        {
            // Binds to this instance, so all five operation delegates and the logging delegates
            // live as long as the returned delegate.
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // Consumers resolve DeleteAppDirDelegate; each resolution builds a new instance from
            // the resolved dependencies.
            builder.Register(context => new DeleteAppDir(
                    context.Resolve<GetAppEntryInfoDelegate>(),
                    context.Resolve<GetAppEntryFullPathDelegate>(),
                    context.Resolve<DeleteDirDelegate>(),
                    context.Resolve<DeleteAppMetaDataEntryDelegate>(),
                    context.Resolve<CleanUnregisteredAppEmptyParentDirsDelegate>(),
                    context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(),
                    context.Resolve<EndLogRegionDelegate>())
                .GetDelegate());
        }

        /// <summary>
        /// The helpers differ only in the level put on the LogMessage sent to Log.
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
