/*
 * Builds the state of one app path for update checking, collecting more as the validation mode
 * asks for more: in MetaData mode only the version id from the metadata entry, otherwise the
 * entry's version id and file size, plus the GetAppFilexxHash value in Hashes mode. The instance
 * only holds injected delegates. RegisterInContainer exposes DelegateExecute as a
 * GetUpdateFileStateDelegate. DelegateExecute checks its arguments and runs Execute. It hands
 * UnauthorizedAccess to an optional caller handler, logs and rethrows cancellations and
 * FunctionFatalError, and wraps any other exception in FunctionFatalError.
 */
using System;
using Autofac;
using TalteNo.Apps.Remote;
using TalteNo.Api;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;
using TalteNo.Core.IO.Hashing;

namespace TalteNo.Apps.Updating.Strategy
{
    public class GetUpdateFileState
    {
        public GetAppMetaDataEntryDelegate GetAppMetaDataEntry { get; }

        public GetAppEntryInfoDelegate GetAppEntryInfo { get; }

        public GetAppFileSizeDelegate GetAppFileSize { get; }

        public GetAppFilexxHashDelegate GetAppFilexxHash { get; }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        public GetUpdateFileState(GetAppMetaDataEntryDelegate getAppMetaDataEntry, GetAppEntryInfoDelegate getAppEntryInfo, GetAppFileSizeDelegate getAppFileSize, GetAppFilexxHashDelegate getAppFilexxHash, LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(getAppMetaDataEntry);
            Assert.IsNotNull(getAppEntryInfo);
            Assert.IsNotNull(getAppFileSize);
            Assert.IsNotNull(getAppFilexxHash);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            GetAppMetaDataEntry = getAppMetaDataEntry;
            GetAppEntryInfo = getAppEntryInfo;
            GetAppFileSize = getAppFileSize;
            GetAppFilexxHash = getAppFilexxHash;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// Returns null when the path has no metadata entry, or when it is missing or not a file.
        /// In MetaData mode size and hash are left null. A mode other than MetaData and Hashes
        /// gives version id and size with a null hash.
        /// </summary>
        private UpdateFileState? Execute(App app, AppPath path, AppValidationMode validationMode)
        {
            if (validationMode == AppValidationMode.MetaData)
            {
                AppMetaDataEntry? appMetaDataEntry = GetAppMetaDataEntry(app, path);
                if (appMetaDataEntry == null)
                {
                    return null;
                }
                else
                {
                    return new UpdateFileState(path, appMetaDataEntry.Value.VersionId, null, null);
                }
            }
            else
            {
                AppEntryInfo? appEntryInfo = GetAppEntryInfo(app, path);

                // A directory or absent entry yields null rather than a state, so callers see it
                // as "no file here".
                if (appEntryInfo == null || appEntryInfo.Value.Type != AppEntryType.File)
                {
                    return null;
                }

                AppVersionId versionId = appEntryInfo.Value.VersionId;

                // The entry info has just reported a file, so a missing file at this point is not
                // a normal result. The callback throws UnpredictedException instead of returning a
                // size.
                BytesCount size = GetAppFileSize(app, path, onNotExistingAppFile:
                    (NotExistingAppFile e) =>
                    {
                        throw new UnpredictedException(e);
                    });

                // The hash stays null unless the mode is Hashes, because hashing is only done when
                // asked for.
                Hash? filexxHash = null;

                if (validationMode == AppValidationMode.Hashes)
                {
                    filexxHash = GetAppFilexxHash(app, path, onNotExistingAppFile:
                        (NotExistingAppFile e) =>
                        {
                            throw new UnpredictedException(e);
                        });
                }

                return new UpdateFileState(path, versionId, size, filexxHash);
            }
        }

        /// <summary>
        /// Same result as Execute, but exceptions are translated for the caller.
        /// onUnauthorizedAccess may be null, in which case the UnauthorizedAccess propagates
        /// unchanged.
        /// </summary>
        private UpdateFileState? DelegateExecute(App app, AppPath path, AppValidationMode validationMode, HandleExceptionAndReturnDelegate<UnauthorizedAccess> onUnauthorizedAccess)
        {
            Arg.IsNotNull(app, nameof(app));
            Arg.IsValid(path, nameof(path));

            try
            {
                return Execute(app, path, validationMode);
            }
            catch (UnauthorizedAccess e)
            {
                if (onUnauthorizedAccess == null)
                {
                    throw;
                }

                // A null handler result becomes a null state. Any other result must be an
                // UpdateFileState, or the cast throws from inside this catch block.
                object result = onUnauthorizedAccess(e);

                if (result == null)
                {
                    return null;
                }

                return (UpdateFileState?)result;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is only logged at info level and rethrown as is, so callers can
                // tell it apart from a failure.
                LogInfo("GetUpdateFileState has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // A FunctionFatalError from a nested delegate is rethrown without wrapping it
                // again.
                LogError("GetUpdateFileState failed due to other function failure.");
                throw;
            }
            catch (Exception e)
            {
                // Every remaining exception is logged with its details and wrapped, so callers
                // only need to handle FunctionFatalError.
                LogError("GetUpdateFileState finished with fatal error.", e);
                throw new FunctionFatalError(e);
            }
        }

        public GetUpdateFileStateDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        /// <summary>
        /// Registers a factory for GetUpdateFileStateDelegate that builds a new instance from the
        /// resolved delegates and returns its bound DelegateExecute.
        /// </summary>
        public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder.Register(
                (context) => new GetUpdateFileState(
                    context.Resolve<GetAppMetaDataEntryDelegate>(),
                    context.Resolve<GetAppEntryInfoDelegate>(),
                    context.Resolve<GetAppFileSizeDelegate>(),
                    context.Resolve<GetAppFilexxHashDelegate>(),
                    context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(),
                    context.Resolve<EndLogRegionDelegate>()).GetDelegate());
        }

        #region Logging

        /// <summary>
        /// The logging helpers wrap the message, its level and an optional exception into a
        /// LogMessage and pass it to the injected Log delegate.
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

        #endregion
    }
}
