/*
 * Decides whether one local file can reach a target version by downloading diff patches instead of
 * the whole file. Execute first checks the local copy against the remote record. It then prefers a
 * single direct patch from the local version to the target, and otherwise chains one patch per
 * version step. In either case the patch bytes are compared with the file's full size in the
 * target content package. DelegateExecute wraps Execute with argument checks and optional
 * exception handlers, and RegisterInContainer exposes it to Autofac as an
 * IsFileUpdatePatchesStrategyPossibleDelegate.
 */
using System;
using System.Linq;
using System.Threading;
using Autofac;
using TalteNo.Apps.Remote;
using TalteNo.Core;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps.Updating.Strategy
{
    public class IsFileUpdatePatchesStrategyPossible
    {
        /// <summary>
        /// Checked before any package lookup; a file that fails it is never patched.
        /// </summary>
        public IsUpdateFileConsistentDelegate IsUpdateFileConsistent { get; }
        public GetAppRemoteContentInfoDelegate GetAppRemoteContentInfo { get; }
        public GetAppRemoteDiffInfoDelegate GetAppRemoteDiffInfo { get; }
        /// <summary>
        /// Returns the oldest version for which diffs exist, or null; only the chained-patch path
        /// uses it.
        /// </summary>
        public GetAppRemoteLowestVersionWithDiffIdDelegate GetAppRemoteLowestVersionWithDiffId { get; }
        public LogDelegate Log { get; }
        public BeginLogRegionDelegate BeginLogRegion { get; }
        public EndLogRegionDelegate EndLogRegion { get; }

        public IsFileUpdatePatchesStrategyPossible(IsUpdateFileConsistentDelegate isUpdateFileConsistent,
            GetAppRemoteContentInfoDelegate getAppRemoteContentInfo, GetAppRemoteDiffInfoDelegate getAppRemoteDiffInfo,
            GetAppRemoteLowestVersionWithDiffIdDelegate getAppRemoteLowestVersionWithDiffId, LogDelegate log,
            BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(isUpdateFileConsistent);
            Assert.IsNotNull(getAppRemoteContentInfo);
            Assert.IsNotNull(getAppRemoteDiffInfo);
            Assert.IsNotNull(getAppRemoteLowestVersionWithDiffId);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            IsUpdateFileConsistent = isUpdateFileConsistent;
            GetAppRemoteContentInfo = getAppRemoteContentInfo;
            GetAppRemoteDiffInfo = getAppRemoteDiffInfo;
            GetAppRemoteLowestVersionWithDiffId = getAppRemoteLowestVersionWithDiffId;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// Returns true when patching is possible and, where both sizes are known, strictly smaller
        /// than the full file; a missing size counts in favor of patching.
        /// </summary>
        private bool Execute(AppRemote appRemote, AppVersionId targetVersionId, AppLicenseSecret? licenseSecret,
            AppPassword? password, UpdateFileState state,
            CancellationToken cancellationToken)
        {
            // Forward patches cannot reach an older target. Equal versions pass on to the checks
            // below.
            if (targetVersionId < state.VersionId)
            {
                return false;
            }

            // Verify if update file content is consistent with local file
            if (!IsUpdateFileConsistent(appRemote, state, cancellationToken))
            {
                return false;
            }

            // Verify if direct diff patch is possible

            AppRemotePackageInfo? directPatchContentPackageInfo;

            // A missing target version is not an error here: the file size stays unknown, which
            // later counts in favor of patching.
            try
            {
                directPatchContentPackageInfo =
                    GetAppRemoteContentInfo(appRemote, targetVersionId, licenseSecret, password, cancellationToken);
            }
            catch (AppRemoteVersionNotFound)
            {
                directPatchContentPackageInfo = null;
            }

            /* Target version file size from content package pack1.
            This file is part of pack1 package that contains all files for the target version. By knowing the size of this file we can tell if it's cheaper to download the whole file instead of all previous patches + direct diff patch.
            */

            BytesCount? targetVersionFileSize = directPatchContentPackageInfo?
                .UnpackInfo.Pack1Info?.FilesInfo.FirstOrNull(x => x.Path == state.Path)?.Size;

            // The direct link goes straight from the local version to the target, e.g. 3 to 7,
            // with no intermediate steps.
            AppVersionPatchLinkId directPatchDiff =
                new AppVersionPatchLinkId(state.VersionId, targetVersionId);

            AppRemotePackageInfo? directPatchDiffPackageInfo;

            // As with the content package, a missing link only means there is no direct patch.
            try
            {
                directPatchDiffPackageInfo = GetAppRemoteDiffInfo(appRemote, directPatchDiff, licenseSecret, password,
                    cancellationToken);
            }
            catch (AppRemoteVersionPatchLinkNotFound)
            {
                directPatchDiffPackageInfo = null;
            }

            // The diff package counts as a direct patch only if it holds a patch entry for this
            // file's path.
            AppRemotePackagePatchFileInfo? directPatchDiffPatchFileInfo =
                directPatchDiffPackageInfo?.FilesInfo.FirstOrNull(x =>
                    x.PatchFileInfo != null && x.PatchFileInfo.Value.Path == state.Path)?.PatchFileInfo;

            // Once a direct patch is found, the chained path is never tried, even when the
            // comparison below gives false.
            if (directPatchDiffPatchFileInfo.HasValue)
            {
                // The patch size is read from the diff package's pack1 listing, keyed by the patch
                // entry's path.
                BytesCount? directPatchFileSize = directPatchDiffPackageInfo?.UnpackInfo.Pack1Info?.FilesInfo
                    .FirstOrNull(x => x.Path == directPatchDiffPatchFileInfo.Value.Path)?.Size;

                // Example: a 40-byte patch against a 100-byte target file gives true; 100 against
                // 100 gives false because the comparison is strict.
                return !targetVersionFileSize.HasValue || !directPatchFileSize.HasValue ||
                       directPatchFileSize.Value < targetVersionFileSize.Value;
            }

            // Verify if normal diff patches are possible

            // Lowest version with diff available

            AppVersionId? lowestVersionWithDiffId = GetAppRemoteLowestVersionWithDiffId(appRemote, cancellationToken);

            // No version has diffs, so no chain can be built.
            if (!lowestVersionWithDiffId.HasValue)
            {
                return false;
            }

            // The chain starts with the step from the local version to the next one, so that
            // step's diff must exist. Example: local version 3 with lowest 5 gives 5 > 4, so
            // false; a lowest of 4 passes.
            if (lowestVersionWithDiffId.Value > state.VersionId + 1)
            {
                return false;
            }

            // Starts at zero and becomes null for good once any step's size is unknown, because
            // the add branch needs a non-null sum.
            BytesCount? patchesSizeSum = new BytesCount(0);

            // Walks each consecutive pair up to and including the target. Example: local 3 and
            // target 6 check the links 3 to 4, 4 to 5 and 5 to 6.
            for (AppVersionId appVersionId = new AppVersionId(state.VersionId + 1);
                appVersionId <= (int) targetVersionId;
                appVersionId = new AppVersionId(appVersionId + 1))
            {
                AppRemotePackageInfo? versionToVersionDiffPackageInfo;

                try
                {
                    AppVersionPatchLinkId appVersionPatchLinkId =
                        new AppVersionPatchLinkId(new AppVersionId(appVersionId - 1), appVersionId);

                    versionToVersionDiffPackageInfo = GetAppRemoteDiffInfo(appRemote, appVersionPatchLinkId,
                        licenseSecret, password, cancellationToken);
                }
                catch (AppRemoteVersionPatchLinkNotFound)
                {
                    // A missing step link is treated below like a link that has no patch for this
                    // file.
                    versionToVersionDiffPackageInfo = null;
                }

                AppRemotePackagePatchFileInfo? versionToVersionDiffPatchFileInfo = versionToVersionDiffPackageInfo
                    ?.FilesInfo.FirstOrNull(x =>
                        x.PatchFileInfo != null && x.PatchFileInfo.Value.Path == state.Path)?.PatchFileInfo;

                // Any step without a patch for this file breaks the chain, so patching is
                // impossible.
                if (!versionToVersionDiffPatchFileInfo.HasValue)
                {
                    return false;
                }

                // The step's size comes from that diff package's pack1 listing for the file's
                // path.
                BytesCount? versionToVersionDiffPatchFileSize = versionToVersionDiffPackageInfo?.UnpackInfo.Pack1Info
                    ?.FilesInfo.FirstOrNull(x => x.Path == state.Path)
                    ?.Size;

                if (versionToVersionDiffPatchFileSize.HasValue && patchesSizeSum.HasValue)
                {
                    patchesSizeSum = new BytesCount(patchesSizeSum.Value +
                                                    versionToVersionDiffPatchFileSize.Value);
                }
                else
                {
                    patchesSizeSum = null;
                }
            }

            // Example: patches of 30 and 50 bytes sum to 80, below a 100-byte target, so true; 30
            // and 80 sum to 110, so false. An unknown target size or sum also gives true.
            return !targetVersionFileSize.HasValue || !patchesSizeSum.HasValue ||
                   patchesSizeSum.Value < targetVersionFileSize.Value;
        }

        /// <summary>
        /// Entry point returned by GetDelegate. Each handler is optional: when it is null, the
        /// matching exception propagates unchanged. Otherwise the handler's result becomes the
        /// return value, with null read as false.
        /// </summary>
        private bool DelegateExecute(AppRemote appRemote, AppVersionId targetVersionId,
            AppLicenseSecret? licenseSecret, AppPassword? password, UpdateFileState state,
            CancellationToken cancellationToken,
            HandleExceptionAndReturnDelegate<AppRemoteNotFound> onAppRemoteNotFound,
            HandleExceptionAndReturnDelegate<AppRemoteVersionNotFound> onAppRemoteVersionNotFound,
            HandleExceptionAndReturnDelegate<AppRemoteVersionPatchLinkNotFound> onAppRemoteVersionPatchLinkNotFound,
            HandleExceptionAndReturnDelegate<InvalidAppPassword> onInvalidAppPassword,
            HandleExceptionAndReturnDelegate<InvalidAppAuthKey> onInvalidAppAuthKey,
            HandleExceptionAndReturnDelegate<ExpiredAppAuthKey> onExpiredAppAuthKey)
        {
            // These checks sit outside the try block, so anything they raise bypasses the handlers
            // and logging below.
            Arg.IsNotNull(appRemote, nameof(appRemote));
            Arg.IsValid(targetVersionId, nameof(targetVersionId));
            Arg.IsValid(licenseSecret, nameof(licenseSecret));
            Arg.IsValid(password, nameof(password));
            Arg.IsValid(state, nameof(state));

            try
            {
                return Execute(appRemote, targetVersionId, licenseSecret, password, state, cancellationToken);
            }
            catch (AppRemoteNotFound e)
            {
                // A bare throw keeps the original exception and its stack trace.
                if (onAppRemoteNotFound == null)
                {
                    throw;
                }

                object result = onAppRemoteNotFound(e);
                // A non-null result that is not a bool throws InvalidCastException from inside
                // this catch block, so the catches below do not wrap it.
                return result != null && (bool) result;
            }
            catch (AppRemoteVersionNotFound e)
            {
                if (onAppRemoteVersionNotFound == null)
                {
                    throw;
                }

                object result = onAppRemoteVersionNotFound(e);
                return result != null && (bool) result;
            }
            catch (AppRemoteVersionPatchLinkNotFound e)
            {
                if (onAppRemoteVersionPatchLinkNotFound == null)
                {
                    throw;
                }

                object result = onAppRemoteVersionPatchLinkNotFound(e);
                return result != null && (bool) result;
            }
            catch (InvalidAppPassword e)
            {
                if (onInvalidAppPassword == null)
                {
                    throw;
                }

                object result = onInvalidAppPassword(e);
                return result != null && (bool) result;
            }
            catch (InvalidAppAuthKey e)
            {
                if (onInvalidAppAuthKey == null)
                {
                    throw;
                }

                object result = onInvalidAppAuthKey(e);
                return result != null && (bool) result;
            }
            catch (ExpiredAppAuthKey e)
            {
                if (onExpiredAppAuthKey == null)
                {
                    throw;
                }

                object result = onExpiredAppAuthKey(e);
                return result != null && (bool) result;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is logged at info level and rethrown as is, not wrapped.
                LogInfo("IsFileUpdatePatchesStrategyPossible has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // A FunctionFatalError raised by a called delegate is rethrown unchanged, so a
                // failure is not wrapped twice.
                LogError("IsFileUpdatePatchesStrategyPossible failed due to other function failure.");
                throw;
            }
            catch (Exception e)
            {
                // Any other exception is logged with its details and wrapped. Apart from
                // cancellation and rethrown mapped exceptions, FunctionFatalError is then the only
                // type that leaves this method.
                LogError("IsFileUpdatePatchesStrategyPossible finished with fatal error.", e);
                throw new FunctionFatalError(e);
            }
        }

        /// <summary>
        /// Binds DelegateExecute to this instance, so the delegate carries the injected
        /// dependencies with it.
        /// </summary>
        public IsFileUpdatePatchesStrategyPossibleDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        /// <summary>
        /// Registers a factory for the delegate rather than the class, so consumers resolve
        /// IsFileUpdatePatchesStrategyPossibleDelegate. The seven dependencies are resolved from
        /// the same context.
        /// </summary>
        public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder.Register(context =>
                    new IsFileUpdatePatchesStrategyPossible(context.Resolve<IsUpdateFileConsistentDelegate>(),
                        context.Resolve<GetAppRemoteContentInfoDelegate>(),
                        context.Resolve<GetAppRemoteDiffInfoDelegate>(),
                        context.Resolve<GetAppRemoteLowestVersionWithDiffIdDelegate>(),
                        context.Resolve<LogDelegate>(),
                        context.Resolve<BeginLogRegionDelegate>(),
                        context.Resolve<EndLogRegionDelegate>()).GetDelegate())
                ;
        }

        /// <summary>
        /// Each log helper wraps the message, its level and an optional exception in a LogMessage
        /// for the injected Log delegate.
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
