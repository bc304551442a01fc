/*
 * Deletes one file that belongs to an application and then updates the application's bookkeeping.
 * Execute looks up the entry and accepts it only if it exists and is a file. It then deletes the
 * physical file, removes the path's metadata entry and asks for now-empty parent directories to be
 * cleaned. The order matters: metadata and directory cleanup run only after the file delete
 * returns, so a failed delete leaves the metadata untouched. DelegateExecute wraps Execute,
 * routing UnauthorizedAccess and NotExistingAppFile to optional caller handlers. The class is
 * registered in the container only as its DeleteAppFileDelegate.
 */
using Autofac;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    public class DeleteAppFile
    {
        public GetAppEntryInfoDelegate GetAppEntryInfo { get; }

        public GetAppEntryFullPathDelegate GetAppEntryFullPath { get; }

        public DeleteFileDelegate DeleteFile { get; }

        public DeleteAppMetaDataEntryDelegate DeleteAppMetaDataEntry { get; }

        public CleanUnregisteredAppEmptyParentDirsDelegate CleanUnregisteredAppEmptyParentDirs { get; }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        /// <summary>
        /// All eight dependencies must be non-null. Checking them here makes a bad registration
        /// fail at resolve time instead of mid-delete.
        /// </summary>
        public DeleteAppFile(
            GetAppEntryInfoDelegate getAppEntryInfo,
            GetAppEntryFullPathDelegate getAppEntryFullPath,
            DeleteFileDelegate deleteFile,
            DeleteAppMetaDataEntryDelegate deleteAppMetaDataEntry,
            CleanUnregisteredAppEmptyParentDirsDelegate cleanUnregisteredAppEmptyParentDirs,
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion
        )
        {
            // This validation has to be done in constructors, not in Execute method
            Assert.IsNotNull(getAppEntryInfo);
            Assert.IsNotNull(getAppEntryFullPath);
            Assert.IsNotNull(deleteFile);
            Assert.IsNotNull(deleteAppMetaDataEntry);
            Assert.IsNotNull(cleanUnregisteredAppEmptyParentDirs);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            GetAppEntryInfo = getAppEntryInfo;

            GetAppEntryFullPath = getAppEntryFullPath;

            DeleteFile = deleteFile;

            DeleteAppMetaDataEntry = deleteAppMetaDataEntry;

            CleanUnregisteredAppEmptyParentDirs = cleanUnregisteredAppEmptyParentDirs;

            Log = log;

            BeginLogRegion = beginLogRegion;

            EndLogRegion = endLogRegion;
        }

        private void Execute(App app, AppPath path)
        {
            // The null handler lets UnauthorizedAccess from the lookup propagate. entryInfo is
            // nullable, and no value means the path is not in the app.
            var entryInfo = GetAppEntryInfo(
                app,
                path,
                null
            );

            // A directory entry fails this test just like a missing one. For example, a path
            // naming a folder ends in NotExistingAppFile, not in a directory delete.
            if (entryInfo.HasValue && entryInfo.Value.Type == AppEntryType.File)
            {
                // The app-relative path is resolved to a full filesystem path only once the entry
                // is known to be a file.
                Path entryFilePath = GetAppEntryFullPath(
                    app,
                    path
                );

                DeleteFile(
                    entryFilePath,
                    null,
                    (NotExistingFile e) =>
                    {
                        // The entry info has just reported a file, so a missing file on disk means
                        // the two disagree. The exception is thrown, not ignored, and so the
                        // metadata and directory steps below are skipped.
                        throw new UnpredictedException(e);
                    }
                );

                // This runs only after the file is gone, so the metadata never drops an entry
                // whose file still exists because of a failed delete.
                DeleteAppMetaDataEntry(
                    app,
                    path,
                    null
                );

                // Cleanup runs last because a parent directory can only become empty once the file
                // has been removed.
                CleanUnregisteredAppEmptyParentDirs(
                    app,
                    path,
                    null
                );
            }
            else
            {
                // This one exception covers both a missing entry and a non-file entry, and
                // DelegateExecute routes it to onNotExistingAppFile.
                throw new NotExistingAppFile(app, path);
            }
        }

        /// <summary>
        /// Each handler is optional. With a handler, its exception is consumed and null is
        /// returned. Without one, the exception is rethrown unchanged.
        /// </summary>
        private object DelegateExecute(
            App app,
            AppPath path,
            HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess,
            HandleExceptionDelegate<NotExistingAppFile> onNotExistingAppFile
        )
        {
            Arg.IsNotNull(app, "app");
            Arg.IsValid(path, "path");
            // This validation has to be done in DelegateExecute
            // because it validates parameters that the user has given.

            try
            {
                Execute(
                    app,
                    path
                );

                return null;
            }
            catch (UnauthorizedAccess e)
            {
                if (onUnauthorizedAccess == null)
                {
                    throw;
                }

                onUnauthorizedAccess(e);

                return null;
            }
            catch (NotExistingAppFile e)
            {
                // DeleteAppFileIfExists relies on this branch, passing a handler that returns to
                // make a missing file a no-op.
                if (onNotExistingAppFile == null)
                {
                    throw;
                }

                onNotExistingAppFile(e);

                return null;
            }
            catch (System.OperationCanceledException)
            {
                LogInfo("DeleteAppFile has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("DeleteAppFile failed due to other function failure.");
                throw;
            }
            catch (System.Exception e)
            {
                // Exceptions not matched above, such as UnpredictedException from Execute if it is
                // not one of the earlier types, are logged and wrapped in FunctionFatalError.
                LogError("DeleteAppFile finished with fatal error.", e);
                throw new FunctionFatalError(e);
            }
        }

        public DeleteAppFileDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        /// <summary>
        /// Each dependency comes from the container, including the metadata and cleanup delegates,
        /// so those steps run with whatever implementation is registered for them.
        /// </summary>
        public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder.Register(
                (context) =>
                {
                    var obj = new DeleteAppFile(
                        context.Resolve<GetAppEntryInfoDelegate>(),
                        context.Resolve<GetAppEntryFullPathDelegate>(),
                        context.Resolve<DeleteFileDelegate>(),
                        context.Resolve<DeleteAppMetaDataEntryDelegate>(),
                        context.Resolve<CleanUnregisteredAppEmptyParentDirsDelegate>(),
                        context.Resolve<LogDelegate>(),
                        context.Resolve<BeginLogRegionDelegate>(),
                        context.Resolve<EndLogRegionDelegate>()
                    );

                    return obj.GetDelegate();
                }
            );
        }

        // Log helper methods

        private void LogTrace(string message, System.Exception exception = null)
        {
            // Each helper packs the message, a fixed severity and an optional exception into a
            // LogMessage and passes it to the injected Log delegate.
            Log(new LogMessage(message, LogMessageType.Trace, exception));
        }

        private void LogInfo(string message, System.Exception exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Info, exception));
        }

        private void LogWarning(string message, System.Exception exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Warning, exception));
        }

        private void LogError(string message, System.Exception exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Error, exception));
        }
    }
}
