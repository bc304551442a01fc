/*
 * Decides how one application file should be brought to a target version: leave it alone, download
 * it whole, or apply a chain of patches, along with an estimate of the bytes to download. Execute
 * reads the local file state and remote file information through injected delegates. It branches
 * on whether the file exists locally, whether its version matches the target, and whether it is
 * consistent. DelegateExecute wraps Execute with argument checks, optional caller-supplied
 * handlers for six remote and authorization exceptions, and logging. RegisterInContainer adds a
 * factory to an Autofac builder that builds the class and hands out that wrapper as a
 * GetFileUpdateStrategyDelegate.
 */
using System;
using System.Threading;
using Autofac;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;
using TalteNo.Apps.Remote;

namespace TalteNo.Apps.Updating.Strategy
{
    /// <summary>
    /// Holds no state besides the delegates set in the constructor, so each call works only from
    /// its arguments and what those delegates return.
    /// </summary>
    public class GetFileUpdateStrategy
    {
        /// <summary>
        /// Returns null only when the file already has the target version and passes the
        /// consistency check; every other path returns a data or patches strategy.
        /// </summary>
        private FileUpdateStrategy? Execute(
            UpdateAppContext context, 
            AppValidationMode validationMode,
            AppPath path, 
            CancellationToken cancellationToken)
        {
            // No value here means the file is treated as missing locally and must be fetched
            // whole.
            var fileToUpdateState = GetUpdateFileState(
                context.App,
                path,
                validationMode);

            // Read before branching because every full-download result below takes its size from
            // this target-version info; a missing size counts as zero bytes.
            var appRemoteVersionFileInfo = GetAppRemoteVersionFileInfo(
                        context.AppRemote,
                        context.TargetVersionId,
                        path,
                        cancellationToken).Value;

            if (!fileToUpdateState.HasValue)
            {
                return new FileUpdateDataStrategy(path, appRemoteVersionFileInfo.Size ?? new BytesCount(0));
            }

            // The local version differs from the target, so patches are used when the remote side
            // reports them possible, else the whole file is downloaded.
            if (fileToUpdateState.Value.VersionId != context.TargetVersionId)
            {
                // The not-found handler makes a missing patch link answer false, which leads to
                // the full-download branch instead of an exception.
                if (IsFileUpdatePatchesStrategyPossible(
                    context.AppRemote,
                    context.TargetVersionId,
                    context.LicenseSecret,
                    context.Password,
                    fileToUpdateState.Value,
                    cancellationToken,
                    onAppRemoteVersionPatchLinkNotFound: _ => false))
                {
                    // Running total of bytes. The walk goes from the local version toward the
                    // target, at each step taking the largest jump for which a patch exists. For
                    // example, with local 3 and target 6 it tries 3→6, then 3→5, then takes 3→4 as
                    // adjacent, then from 4 tries 4→6 again, until current reaches 6.
                    var downloadSize = new BytesCount(0);

                    var currentVersionId = fileToUpdateState.Value.VersionId.Value;

                    // If the local version is above the target, this loop does not run and the
                    // strategy reports zero bytes.
                    while (currentVersionId < context.TargetVersionId.Value)
                    {
                        // Each outer pass restarts the search from the target, so later steps may
                        // again jump several versions at once.
                        var lastVersionId = context.TargetVersionId.Value;

                        while (lastVersionId > currentVersionId)
                        {
                            var currentAppRemoteVersionId = new AppVersionId(currentVersionId);
                            var lastAppRemoteVersionId = new AppVersionId(lastVersionId);

                            var appVersionAppRemoteVersionPatchLinkId =
                                new AppVersionPatchLinkId(currentAppRemoteVersionId, lastAppRemoteVersionId);

                            // Adjacent versions: this step is taken without checking HasValue, as
                            // no smaller jump is left to try.
                            if (currentVersionId == lastVersionId - 1)
                            {
                                if (!GetAppRemoteDiffPatchFileInfo(
                                    context.AppRemote,
                                    appVersionAppRemoteVersionPatchLinkId,
                                    context.LicenseSecret,
                                    context.Password,
                                    path,
                                    cancellationToken,
                                    onAppRemoteVersionPatchLinkNotFound: _ => null).Value.IsPatchEmpty)
                                {
                                    // A non-empty patch adds the size of the whole file at the
                                    // destination version, not the patch size; an empty patch adds
                                    // nothing.
                                    downloadSize = new BytesCount(downloadSize + (GetAppRemoteVersionFileInfo(
                                                       context.AppRemote,
                                                       lastAppRemoteVersionId,
                                                       path,
                                                       cancellationToken).Value
                                                       .Size ?? new BytesCount(0)));
                                }

                                currentVersionId = lastVersionId;
                            }
                            else
                            {
                                // Non-adjacent jump: the handler returns null, so an absent link
                                // only shortens the jump instead of throwing.
                                var appRemotePackagePatch = GetAppRemoteDiffPatchFileInfo(
                                    context.AppRemote,
                                    appVersionAppRemoteVersionPatchLinkId,
                                    context.LicenseSecret,
                                    context.Password,
                                    path,
                                    cancellationToken,
                                    onAppRemoteVersionPatchLinkNotFound: _ => null);

                                if (appRemotePackagePatch.HasValue)
                                {
                                    if (!appRemotePackagePatch.Value.IsPatchEmpty)
                                    {
                                        downloadSize = new BytesCount(downloadSize + (GetAppRemoteVersionFileInfo(
                                                           context.AppRemote,
                                                           lastAppRemoteVersionId,
                                                           path,
                                                           cancellationToken).Value
                                                           .Size ?? new BytesCount(0)));
                                    }

                                    currentVersionId = lastVersionId;
                                }
                                else
                                {
                                    // No patch covers this range, so the jump is tried one version
                                    // shorter. This ends at the adjacent case, so every inner loop
                                    // advances current.
                                    lastVersionId--;
                                }
                            }
                        }
                    }

                    // Carries the local starting version so the patch chain's beginning is known
                    // to whoever applies it.
                    return new FileUpdatePatchesStrategy(path, fileToUpdateState.Value.VersionId, downloadSize);
                }

                return new FileUpdateDataStrategy(path,
                    appRemoteVersionFileInfo.Size ?? new BytesCount(0));
            }

            // Same version as the target: the file is re-downloaded only when the consistency
            // check fails.
            if (!IsUpdateFileConsistent(context.AppRemote, fileToUpdateState.Value, cancellationToken))
            {
                return new FileUpdateDataStrategy(path, appRemoteVersionFileInfo.Size ?? new BytesCount(0));
            }

            return null;
        }

        /// <summary>
        /// Returns delegate for non static version of <see cref="GetFileUpdateStrategy"/> class.
        /// Delegate invokes <see cref="GetFileUpdateStrategy.Execute"/> method in try catch block.
        /// It's also logs <see cref="FunctionFatalError"/> exception.
        /// </summary>
        /// <exception cref="FunctionFatalError">On fatal error.</exception>
        private FileUpdateStrategy? DelegateExecute(
            UpdateAppContext context, 
            AppValidationMode validationMode,
            AppPath path,
            CancellationToken cancellationToken,
            HandleExceptionAndReturnDelegate<UnauthorizedAccess> onUnauthorizedAccess,
            HandleExceptionAndReturnDelegate<AppRemoteNotFound> onAppRemoteNotFound,
            HandleExceptionAndReturnDelegate<AppRemoteVersionNotFound> onAppRemoteVersionNotFound,
            HandleExceptionAndReturnDelegate<InvalidAppPassword> onInvalidAppPassword,
            HandleExceptionAndReturnDelegate<InvalidAppAuthKey> onInvalidAppAuthKey,
            HandleExceptionAndReturnDelegate<ExpiredAppAuthKey> onExpiredAppAuthKey)
        {
            // Checked before the try block, so whatever these checks throw is neither handled nor
            // wrapped below.
            Arg.IsValid(context, nameof(context));
            Arg.IsValid(path, nameof(path));

            try
            {
                return Execute(context, validationMode, path, cancellationToken);
            }
            catch (UnauthorizedAccess e)
            {
                // Same pattern for each handled exception: with no handler the exception
                // propagates unchanged, a null handler result becomes a null strategy, and any
                // other result is cast to the strategy type.
                if (onUnauthorizedAccess == null)
                {
                    throw;
                }

                var result = onUnauthorizedAccess(e);

                if (result == null)
                {
                    return default(FileUpdateStrategy?);
                }

                return (FileUpdateStrategy?)result;
            }
            catch (AppRemoteNotFound e)
            {
                if (onAppRemoteNotFound == null)
                {
                    throw;
                }

                var result = onAppRemoteNotFound(e);

                if (result == null)
                {
                    return default(FileUpdateStrategy?);
                }

                return (FileUpdateStrategy?)result;
            }
            catch (AppRemoteVersionNotFound e)
            {
                if (onAppRemoteVersionNotFound == null)
                {
                    throw;
                }

                var result = onAppRemoteVersionNotFound(e);

                if (result == null)
                {
                    return default(FileUpdateStrategy?);
                }

                return (FileUpdateStrategy?)result;
            }
            catch (InvalidAppPassword e)
            {
                if (onInvalidAppPassword == null)
                {
                    throw;
                }

                var result = onInvalidAppPassword(e);

                if (result == null)
                {
                    return default(FileUpdateStrategy?);
                }

                return (FileUpdateStrategy?)result;
            }
            catch (InvalidAppAuthKey e)
            {
                if (onInvalidAppAuthKey == null)
                {
                    throw;
                }

                var result = onInvalidAppAuthKey(e);

                if (result == null)
                {
                    return default(FileUpdateStrategy?);
                }

                return (FileUpdateStrategy?)result;
            }
            catch (ExpiredAppAuthKey e)
            {
                if (onExpiredAppAuthKey == null)
                {
                    throw;
                }

                var result = onExpiredAppAuthKey(e);

                if (result == null)
                {
                    return default(FileUpdateStrategy?);
                }

                return (FileUpdateStrategy?)result;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is logged at info level and rethrown unchanged; this clause must
                // stay above the general Exception clause or cancellation would be reported as a
                // fatal error.
                LogInfo("GetFileUpdateStrategy has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // A FunctionFatalError raised by a called delegate is logged and rethrown without
                // being wrapped a second time.
                LogError("GetFileUpdateStrategy failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                // Anything else is logged with its details and wrapped, so apart from the cases
                // above callers only ever see FunctionFatalError.
                LogError("GetFileUpdateStrategy finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        /// <summary>
        /// Returns non static version of <see cref="GetFileUpdateStrategy"/> class as <see cref="GetFileUpdateStrategyDelegate"/> delegate.
        /// In this case returned delegate is equivalent to <see cref="DelegateExecute"/> method.
        /// </summary>
        public GetFileUpdateStrategyDelegate GetDelegate()
        {
            // The method group conversion binds the delegate to this instance and its injected
            // dependencies.
            return DelegateExecute;
        }

        /// <summary>
        /// Dependencies are checked non-null in the constructor and are get-only, so they stay
        /// fixed for the instance's life.
        /// </summary>
        public GetUpdateFileStateDelegate GetUpdateFileState { get; }
        public IsUpdateFileConsistentDelegate IsUpdateFileConsistent { get; }
        public IsFileUpdatePatchesStrategyPossibleDelegate IsFileUpdatePatchesStrategyPossible { get; }
        public GetAppRemoteDiffPatchFileInfoDelegate GetAppRemoteDiffPatchFileInfo { get; }
        public GetAppRemoteVersionFileInfoDelegate GetAppRemoteVersionFileInfo { get; }
        public LogDelegate Log { get; }
        public BeginLogRegionDelegate BeginLogRegion { get; }
        public EndLogRegionDelegate EndLogRegion { get; }

        /// <summary>
        /// Constructor registers dependencies used by class.
        /// </summary>
        public GetFileUpdateStrategy(
            GetUpdateFileStateDelegate getUpdateFileState,
            IsUpdateFileConsistentDelegate isUpdateFileConsistent,
            IsFileUpdatePatchesStrategyPossibleDelegate isFileUpdatePatchesStrategyPossible,
            GetAppRemoteDiffPatchFileInfoDelegate getAppRemoteDiffPatchFileInfo,
            GetAppRemoteVersionFileInfoDelegate getAppRemoteVersionFileInfo,
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(getUpdateFileState);
            Assert.IsNotNull(isUpdateFileConsistent);
            Assert.IsNotNull(isFileUpdatePatchesStrategyPossible);
            Assert.IsNotNull(getAppRemoteDiffPatchFileInfo);
            Assert.IsNotNull(getAppRemoteVersionFileInfo);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            GetUpdateFileState = getUpdateFileState;
            IsUpdateFileConsistent = isUpdateFileConsistent;
            IsFileUpdatePatchesStrategyPossible = isFileUpdatePatchesStrategyPossible;
            GetAppRemoteDiffPatchFileInfo = getAppRemoteDiffPatchFileInfo;
            GetAppRemoteVersionFileInfo = getAppRemoteVersionFileInfo;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // Autofac registers the lambda's return type, so the container serves
            // GetFileUpdateStrategyDelegate, built by a new instance from resolved dependencies.
            builder.Register(context => new GetFileUpdateStrategy(
                    context.Resolve<GetUpdateFileStateDelegate>(),
                    context.Resolve<IsUpdateFileConsistentDelegate>(),
                    context.Resolve<IsFileUpdatePatchesStrategyPossibleDelegate>(),
                    context.Resolve<GetAppRemoteDiffPatchFileInfoDelegate>(),
                    context.Resolve<GetAppRemoteVersionFileInfoDelegate>(),
                    context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(),
                    context.Resolve<EndLogRegionDelegate>()
                ).GetDelegate());
        }

        #region Logging

        private void LogTrace(string message, Exception exception = null)
        {
            // Each helper packs the message, level and optional exception into one LogMessage for
            // the injected Log delegate.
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
