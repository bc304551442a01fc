/*
 * Marks one app file as belonging to the target version without downloading it, but only if the
 * copy already on disk matches the remote version. Execute runs a chain of guards: the update
 * state from metadata, the file's presence on disk, the remote file info, size equality and xxHash
 * equality. Any failed guard returns quietly and leaves the metadata unchanged. Only when every
 * guard passes does it write the metadata entry. DelegateExecute wraps Execute so that callers can
 * handle two exception types through optional handlers, and every other failure is logged.
 * RegisterInContainer exposes the whole thing to Autofac as a RestoreAppFileDelegate.
 */
using System;
using System.Threading;
using Autofac;
using TalteNo.Api.Models.Main;
using TalteNo.Apps.Remote;
using TalteNo.Apps.Updating.Strategy;
using TalteNo.Core;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;
using TalteNo.Core.IO.Hashing;
using TalteNo.Core.Utilities;

namespace TalteNo.Apps.Updating
{
    public class RestoreAppFile
    {
        private void Execute(UpdateAppContext context, AppPath appFilePath, CancellationToken cancellationToken)
        {
            // Only a null state lets the method go on; any non-null state returns at once, so
            // files the metadata already accounts for are never re-checked.
            var updateFileState = GetUpdateFileState.Invoke(context.App, appFilePath, AppValidationMode.MetaData, null);

            if (updateFileState != null)
            {
                // Nothing to restore
                return;
            }

            // Resolves the app-relative entry to a full disk path, which the existence, size and
            // hash steps below all use.
            Path filePath = GetAppEntryFullPath.Invoke(context.App, appFilePath);

            {
                // The surrounding braces keep exists scoped to this check; the later blocks follow
                // the same pattern for size and hash.
                bool exists = DoesFileExist.Invoke(filePath, null);

                if (!exists)
                {
                    // File does not exist in app directory
                    return;
                }
            }

            // This is the only step that receives the cancellation token; the disk checks before
            // and after it do not.
            AppRemoteVersionFileInfo? remoteVersionFileInfo = GetAppRemoteVersionFileInfo.Invoke(context.AppRemote,
                context.TargetVersionId, appFilePath, cancellationToken, null);

            if (remoteVersionFileInfo == null)
            {
                // Could not get remote file info
                return;
            }

            // Both Size and Hash must be present before the comparisons below read their .Value.
            if (remoteVersionFileInfo.Value.Size == null)
            {
                // Remote file is corrupted - it does not have its size
                return;
            }

            if (remoteVersionFileInfo.Value.Hash == null)
            {
                // Remote file is corrupted - it does not have its hash
                return;
            }

            {
                // The handler turns any error reported by the size lookup into an
                // UnpredictedException, so a failed read stops the method instead of comparing a
                // bogus size.
                BytesCount size = GetFileSize.Invoke(filePath, null, e => throw new UnpredictedException(e));

                // The size is compared before the hash, so a file with the wrong length returns
                // without having its contents hashed.
                if (size != remoteVersionFileInfo.Value.Size.Value)
                {
                    // Wrong file size
                    return;
                }
            }

            {
                // The computed hash depends on the seed, so a match with the remote hash requires
                // this seed to stay unchanged.
                xxHashSeed hashSeed = new xxHashSeed(42);
                Hash filesHash = GetFilexxHash.Invoke(filePath, hashSeed, null, e => throw new UnpredictedException(e));

                if (filesHash.Value != remoteVersionFileInfo.Value.Hash.Value)
                {
                    // Hash of the file does not match
                    return;
                }
            }

            // Reached only when the file exists and both its size and its hash equal the remote
            // values; it records the entry under context.TargetVersionId.
            SetAppMetaDataEntry.Invoke(context.App, appFilePath, context.TargetVersionId, null);
        }

        public GetUpdateFileStateDelegate GetUpdateFileState { get; }

        public GetAppEntryFullPathDelegate GetAppEntryFullPath { get; }

        public DoesFileExistDelegate DoesFileExist { get; }

        public GetAppRemoteVersionFileInfoDelegate GetAppRemoteVersionFileInfo { get; }

        public GetFileSizeDelegate GetFileSize { get; }

        public GetFilexxHashDelegate GetFilexxHash { get; }

        public SetAppMetaDataEntryDelegate SetAppMetaDataEntry { get; }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        /// <summary>
        /// Every injected delegate is asserted non-null, so the properties can be called later
        /// without null checks.
        /// </summary>
        public RestoreAppFile(GetUpdateFileStateDelegate getUpdateFileState, GetAppEntryFullPathDelegate getAppEntryFullPath,
            DoesFileExistDelegate doesFileExist, GetAppRemoteVersionFileInfoDelegate getAppRemoteVersionFileInfo,
            GetFileSizeDelegate getFileSize, GetFilexxHashDelegate getFilexxHash, SetAppMetaDataEntryDelegate setAppMetaDataEntry,
            LogDelegate log, BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(getUpdateFileState);
            Assert.IsNotNull(getAppEntryFullPath);
            Assert.IsNotNull(doesFileExist);
            Assert.IsNotNull(getAppRemoteVersionFileInfo);
            Assert.IsNotNull(getFileSize);
            Assert.IsNotNull(getFilexxHash);
            Assert.IsNotNull(setAppMetaDataEntry);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            GetUpdateFileState = getUpdateFileState;
            GetAppEntryFullPath = getAppEntryFullPath;
            DoesFileExist = doesFileExist;
            GetAppRemoteVersionFileInfo = getAppRemoteVersionFileInfo;
            GetFileSize = getFileSize;
            GetFilexxHash = getFilexxHash;
            SetAppMetaDataEntry = setAppMetaDataEntry;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// Maps failures for the caller and always returns null. UnauthorizedAccess and
        /// AppRemoteVersionNotFound go to their handler if one is given and are rethrown if not.
        /// Cancellation is logged and rethrown. An existing FunctionFatalError is rethrown
        /// unwrapped, so nested functions do not stack wrappers. Anything else is logged and
        /// wrapped in FunctionFatalError.
        /// </summary>
        private object DelegateExecute(UpdateAppContext context, AppPath appFilePath, CancellationToken cancellationToken,
            HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess,
            HandleExceptionDelegate<AppRemoteVersionNotFound> onAppRemoteVersionNotFound)
        {
            Arg.IsValid(context, "context");
            Arg.IsValid(appFilePath, "appFilePath");

            try
            {
                Execute(context, appFilePath, cancellationToken);
                return null;
            }
            catch (UnauthorizedAccess e)
            {
                if (onUnauthorizedAccess == null)
                {
                    // A bare throw keeps the original stack trace.
                    throw;
                }

                onUnauthorizedAccess(e);

                return null;
            }
            catch (AppRemoteVersionNotFound e)
            {
                if (onAppRemoteVersionNotFound == null)
                {
                    throw;
                }

                onAppRemoteVersionNotFound(e);

                return null;
            }
            catch (OperationCanceledException)
            {
                LogInfo("RestoreAppFile has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("RestoreAppFile failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                LogError("RestoreAppFile finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        /// <summary>
        /// The method group converts to RestoreAppFileDelegate, so DelegateExecute's parameters
        /// must stay in step with that delegate type.
        /// </summary>
        public RestoreAppFileDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // With Autofac's default lifetime, each resolution builds a new RestoreAppFile from
            // freshly resolved dependencies, and only its delegate is handed out.
            builder.Register(context => new RestoreAppFile(
                getUpdateFileState: context.Resolve<GetUpdateFileStateDelegate>(),
                getAppEntryFullPath: context.Resolve<GetAppEntryFullPathDelegate>(),
                doesFileExist: context.Resolve<DoesFileExistDelegate>(),
                getAppRemoteVersionFileInfo: context.Resolve<GetAppRemoteVersionFileInfoDelegate>(),
                getFileSize: context.Resolve<GetFileSizeDelegate>(),
                getFilexxHash: context.Resolve<GetFilexxHashDelegate>(),
                setAppMetaDataEntry: context.Resolve<SetAppMetaDataEntryDelegate>(),
                log: context.Resolve<LogDelegate>(),
                beginLogRegion: context.Resolve<BeginLogRegionDelegate>(),
                endLogRegion: context.Resolve<EndLogRegionDelegate>()).GetDelegate());
        }

        /* LOGGING */

        private void LogTrace(string message, Exception exception = null)
        {
            // Each helper wraps the message in a LogMessage with its level and passes it to the
            // injected Log delegate.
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
