/*
 * Turns a list of per-file update strategies into the remote packages needed to reach a target
 * version: one content package for files downloaded whole, plus one diff package for each version
 * link that carries patched files. Execute walks the strategies and asks the remote, through
 * injected delegates, which diffs hold each file. It then sorts the links by source version and
 * requests filtered package info for each. DelegateExecute checks the arguments, runs Execute,
 * routes known remote errors to optional handlers, and logs or wraps other failures.
 * RegisterInContainer builds an instance from Autofac-resolved delegates and registers only its
 * bound delegate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Autofac;
using TalteNo.Apps;
using TalteNo.Apps.Remote;
using TalteNo.Apps.Updating.Strategy;
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Updating.Packaging
{
    /// <summary>
    /// Holds only the injected delegates; Execute keeps all of its working state in locals, so
    /// calls share nothing between them.
    /// </summary>
    public class GetFileUpdateStrategiesPackagesInfo
    {
        /// <summary>
        /// Returns the content package first when there are whole-file paths, then one diff package
        /// per link in ascending source version; empty strategies give an empty array.
        /// </summary>
        private ImmutableArray<AppRemotePackageInfo> Execute(AppRemote appRemote, AppVersionId targetVersionId, AppLicenseSecret? licenseSecret, AppPassword? password, ImmutableArray<FileUpdateStrategy> strategies, CancellationToken cancellationToken)
        {
            // Files that will be taken whole from the target version's content.
            List<AppPath> dataPaths = new List<AppPath>();
            // Data-strategy files that the target-1 to target diff already carries, so they are
            // fetched through that diff instead of as whole files.
            List<AppPath> patchPaths = new List<AppPath>();
            // Maps each version link to every patched file it must supply; a key is added only
            // right before its first path.
            Dictionary<AppVersionPatchLinkId, List<AppPath>> diffPatchPaths = new Dictionary<AppVersionPatchLinkId, List<AppPath>>();

            // True only when target is above 1 and some patches strategy starts at target-1. Such
            // a strategy always adds the adjacent link target-1 to target (see below), so that
            // diff is certain to be requested. Example: target 5 with a strategy whose source is 4
            // gives true.
            bool hasSourceDiff = (int) targetVersionId > 1 &&
                                 strategies
                                     .FirstOrNull(
                                         x => x.PatchesStrategy != null &&
                                              (int) x.PatchesStrategy.Value.SourceVersionId == (int) targetVersionId - 1) != null;

            // The link from target-1 to target, or null when the target is 1 or lower and no
            // earlier version exists.
            AppVersionPatchLinkId? sourceDiff = (int) targetVersionId > 1
                ? new AppVersionPatchLinkId(new AppVersionId((int) targetVersionId - 1), targetVersionId)
                : (AppVersionPatchLinkId?)null;

            foreach (FileUpdateStrategy strategy in strategies)
            {
                if (strategy.DataStrategy != null)
                {
                    FileUpdateDataStrategy dataStrategy = strategy.DataStrategy.Value;

                    // The remote is probed only when the target-1 diff will be fetched anyway;
                    // otherwise the file simply goes to the whole-file list.
                    if (sourceDiff != null && hasSourceDiff)
                    {
                        if(DoesAppRemoteDiffContainsDataFile(
                            appRemote, sourceDiff.Value, licenseSecret, password,
                            dataStrategy.Path, cancellationToken,
                            _ => false, null, null, null))
                        {
                            // continue skips dataPaths, so a file moved into the diff is not
                            // downloaded twice.
                            patchPaths.Add(dataStrategy.Path);
                            continue;
                        }
                    }

                    dataPaths.Add(dataStrategy.Path);
                }
                else if (strategy.PatchesStrategy != null)
                {
                    FileUpdatePatchesStrategy patchesStrategy = strategy.PatchesStrategy.Value;

                    // Moves forward each time a link is chosen; the outer loop ends once it
                    // reaches the target.
                    int sourceVersionId = (int) patchesStrategy.SourceVersionId;

                    // We try to find the closes diff to the target verison
                    while (sourceVersionId < (int) targetVersionId)
                    {
                        // Each pass starts from the target and steps down, so the longest link the
                        // remote actually has is preferred. Trace for source 2, target 5: probe 2
                        // to 5; if absent, 2 to 4; if absent, take 2 to 3 without probing; then
                        // restart from 3 with 3 to 5.
                        int currentTargetVersionId = (int) targetVersionId;

                        while (currentTargetVersionId > sourceVersionId)
                        {
                            AppVersionId currentSourceVersionId = new AppVersionId(sourceVersionId);
                            AppVersionId currentTargetVersionIdCopy = new AppVersionId(currentTargetVersionId);

                            AppVersionPatchLinkId currentVersionDiff =
                                new AppVersionPatchLinkId(currentSourceVersionId, currentTargetVersionIdCopy);

                            // An adjacent link is taken without asking the remote, which
                            // guarantees every pass advances by at least one version and the loops
                            // end.
                            if (sourceVersionId == currentTargetVersionId - 1)
                            {
                                // Creates the list on first use, so several files sharing a link
                                // end up in one entry and one package.
                                if (!diffPatchPaths.ContainsKey(currentVersionDiff))
                                {
                                    diffPatchPaths.Add(currentVersionDiff, new List<AppPath>());
                                }

                                Assert.IsNotNull(diffPatchPaths[currentVersionDiff]);

                                diffPatchPaths[currentVersionDiff].Add(patchesStrategy.Path);
                                // Setting the source to the chosen target ends the inner loop,
                                // because its condition requires the target to stay above the
                                // source.
                                sourceVersionId = currentTargetVersionId;
                            }
                            else
                            {
                                // A longer link is used only when the remote confirms it contains
                                // this file.
                                if (DoesAppRemoteDiffContainsPatchFile(appRemote, currentVersionDiff, licenseSecret,
                                    password, patchesStrategy.Path, cancellationToken,
                                    _ => false, null, null, null))
                                {
                                    if (!diffPatchPaths.ContainsKey(currentVersionDiff))
                                    {
                                        diffPatchPaths.Add(currentVersionDiff, new List<AppPath>());
                                    }

                                    Assert.IsNotNull(diffPatchPaths[currentVersionDiff]);

                                    diffPatchPaths[currentVersionDiff].Add(patchesStrategy.Path);
                                    sourceVersionId = currentTargetVersionId;
                                }
                                else
                                {
                                    // Not found on this link, so try the next shorter one from the
                                    // same source.
                                    currentTargetVersionId--;
                                }
                            }
                        }
                    }
                }
            }

            AppRemotePackageInfo? packageInfo = null;
            // No content request is made when every file is patched or moved into a diff.
            if (dataPaths.Count > 0)
            {
                packageInfo = GetFilteredNewAppRemoteContentInfo(appRemote, targetVersionId, licenseSecret, password,
                    dataPaths.AsImmutable(), cancellationToken, null, null, null, null);
            }

            var diffsPackages = new List<AppRemotePackageInfo>();

            // Dictionary order is not guaranteed, so the entries are copied and sorted to return
            // the diffs by ascending source version.
            List<KeyValuePair<AppVersionPatchLinkId, List<AppPath>>> diffPatchPathsSorted =
                diffPatchPaths.ToList();
            diffPatchPathsSorted.Sort((x, y) => x.Key.SourceVersionId.Value.CompareTo(y.Key.SourceVersionId.Value));

            foreach (KeyValuePair<AppVersionPatchLinkId, List<AppPath>> path in diffPatchPathsSorted)
            {
                Assert.IsNotNull(path.Value);
                // Holds by construction, since every entry is created immediately before a path is
                // added to it.
                Assert.IsTrue(path.Value.Count > 0, "hasAnyDiffPatchFiles");

                // The moved data files are attached only to the target-1 to target link; every
                // other link gets no data paths.
                ImmutableArray<AppPath> dataPathDiffs =
                    sourceDiff != null && path.Key.Equals(sourceDiff.Value)
                        ? patchPaths.AsImmutable()
                        : ImmutableArray<AppPath>.Empty;

                // Any error from this call is rethrown wrapped in UnpredictedException.
                AppRemotePackageInfo diffPackageInfo = GetFilteredNewAppRemoteDiffInfo(
                    appRemote,
                    path.Key,
                    licenseSecret,
                    password,
                    dataPathDiffs,
                    path.Value.AsImmutable(),
                    cancellationToken,
                    e => throw new UnpredictedException(e),
                    null,
                    null,
                    null);

                diffsPackages.Add(diffPackageInfo);
            }

            var packagesInfo = new List<AppRemotePackageInfo>();

            // packageInfo stays null when dataPaths was empty, so no content entry is added.
            if (packageInfo != null)
            {
                packagesInfo.Add(packageInfo.Value);
            }

            packagesInfo.AddRange(diffsPackages);
            return packagesInfo.AsImmutable();
        }

        /// <summary>
        /// The delegates below are set once in the constructor; Log backs the private logging
        /// helpers.
        /// </summary>
        public GetFilteredNewAppRemoteContentInfoDelegate GetFilteredNewAppRemoteContentInfo { get; }

        public GetFilteredNewAppRemoteDiffInfoDelegate GetFilteredNewAppRemoteDiffInfo { get; }

        public DoesAppRemoteDiffContainsPatchFileDelegate DoesAppRemoteDiffContainsPatchFile { get; }

        public DoesAppRemoteDiffContainsDataFileDelegate DoesAppRemoteDiffContainsDataFile { get; }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        /// <summary>
        /// Asserts that each delegate is non-null before storing it.
        /// </summary>
        public GetFileUpdateStrategiesPackagesInfo(
            GetFilteredNewAppRemoteContentInfoDelegate getFilteredNewAppRemoteContentInfo,
            GetFilteredNewAppRemoteDiffInfoDelegate getFilteredNewAppRemoteDiffInfo,
            DoesAppRemoteDiffContainsPatchFileDelegate doesAppRemoteDiffContainsPatchFile,
            DoesAppRemoteDiffContainsDataFileDelegate doesAppRemoteDiffContainsDataFile,
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(getFilteredNewAppRemoteContentInfo);
            Assert.IsNotNull(getFilteredNewAppRemoteDiffInfo);
            Assert.IsNotNull(doesAppRemoteDiffContainsPatchFile);
            Assert.IsNotNull(doesAppRemoteDiffContainsDataFile);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            GetFilteredNewAppRemoteContentInfo = getFilteredNewAppRemoteContentInfo;
            GetFilteredNewAppRemoteDiffInfo = getFilteredNewAppRemoteDiffInfo;
            DoesAppRemoteDiffContainsPatchFile = doesAppRemoteDiffContainsPatchFile;
            DoesAppRemoteDiffContainsDataFile = doesAppRemoteDiffContainsDataFile;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// Public entry point, exposed through GetDelegate. The four handlers are optional. When
        /// one is null, that exception propagates unchanged.
        /// </summary>
        private ImmutableArray<AppRemotePackageInfo> DelegateExecute(AppRemote appRemote, AppVersionId targetVersionId,
            AppLicenseSecret? licenseSecret, AppPassword? password, ImmutableArray<FileUpdateStrategy> strategies,
            CancellationToken cancellationToken,
            HandleExceptionAndReturnDelegate<AppRemoteVersionNotFound> onAppRemoteVersionNotFound,
            HandleExceptionAndReturnDelegate<InvalidAppPassword> onInvalidAppPassword,
            HandleExceptionAndReturnDelegate<InvalidAppAuthKey> onInvalidAppAuthKey,
            HandleExceptionAndReturnDelegate<ExpiredAppAuthKey> onExpiredAppAuthKey)
        {
            // Arguments are validated before any remote call is made.
            Arg.IsNotNull(appRemote, "appRemote");
            Arg.IsValid(targetVersionId, "targetVersionId");
            Arg.IsValid(licenseSecret, "licenseSecret");
            Arg.IsValid(password, "password");
            Arg.IsValid(strategies, "strategies");

            try
            {
                return Execute(appRemote, targetVersionId, licenseSecret, password, strategies, cancellationToken);
            }
            catch (AppRemoteVersionNotFound e)
            {
                if (onAppRemoteVersionNotFound == null)
                {
                    throw;
                }

                // The handler's result becomes the return value. Null maps to the default array.
                // Any other non-array object makes the cast throw InvalidCastException.
                object returnValue = onAppRemoteVersionNotFound.Invoke(e);
                if (returnValue == null)
                {
                    return default(ImmutableArray<AppRemotePackageInfo>);
                }

                return (ImmutableArray<AppRemotePackageInfo>) returnValue;
            }
            catch (InvalidAppPassword e)
            {
                if (onInvalidAppPassword == null)
                {
                    throw;
                }

                object returnValue = onInvalidAppPassword.Invoke(e);
                if (returnValue == null)
                {
                    return default(ImmutableArray<AppRemotePackageInfo>);
                }

                return (ImmutableArray<AppRemotePackageInfo>) returnValue;
            }
            catch (InvalidAppAuthKey e)
            {
                if (onInvalidAppAuthKey == null)
                {
                    throw;
                }

                object returnValue = onInvalidAppAuthKey.Invoke(e);
                if (returnValue == null)
                {
                    return default(ImmutableArray<AppRemotePackageInfo>);
                }

                return (ImmutableArray<AppRemotePackageInfo>) returnValue;
            }
            catch (ExpiredAppAuthKey e)
            {
                if (onExpiredAppAuthKey == null)
                {
                    throw;
                }

                object returnValue = onExpiredAppAuthKey.Invoke(e);
                if (returnValue == null)
                {
                    return default(ImmutableArray<AppRemotePackageInfo>);
                }

                return (ImmutableArray<AppRemotePackageInfo>) returnValue;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is logged at info level and rethrown as is, not turned into a fatal
                // error.
                LogInfo("GetFileUpdateStrategiesPackagesInfo has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // Failures already reported by a callee are rethrown without wrapping, so they are
                // not wrapped a second time.
                LogError("GetFileUpdateStrategiesPackagesInfo failed due to other function failure.");
                throw;
            }
            catch (Exception e)
            {
                // Any other exception is logged with its details and wrapped in
                // FunctionFatalError. This catch must stay last so it does not swallow the
                // specific cases above.
                LogError("GetFileUpdateStrategiesPackagesInfo finished with fatal error.", e);
                throw new FunctionFatalError(e);
            }
        }

        /// <summary>
        /// The returned delegate is bound to this instance and its injected dependencies.
        /// </summary>
        public GetFileUpdateStrategiesPackagesInfoDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // Each dependency is resolved from the container. Only the delegate is registered, so
            // consumers never see the class itself.
            builder.Register(context => new GetFileUpdateStrategiesPackagesInfo(
                getFilteredNewAppRemoteContentInfo: context.Resolve<GetFilteredNewAppRemoteContentInfoDelegate>(),
                getFilteredNewAppRemoteDiffInfo: context.Resolve<GetFilteredNewAppRemoteDiffInfoDelegate>(),
                doesAppRemoteDiffContainsPatchFile: context.Resolve<DoesAppRemoteDiffContainsPatchFileDelegate>(),
                doesAppRemoteDiffContainsDataFile: context.Resolve<DoesAppRemoteDiffContainsDataFileDelegate>(),
                log: context.Resolve<LogDelegate>(),
                beginLogRegion: context.Resolve<BeginLogRegionDelegate>(),
                endLogRegion: context.Resolve<EndLogRegionDelegate>())
                .GetDelegate());
        }

        #region Logging

        /// <summary>
        /// Each helper builds a LogMessage at its own level, with an optional exception, and
        /// forwards it to the injected Log delegate.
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
