/*
 * Applies the single-source filter to every package source, passing each one the same byte ranges.
 * It returns the narrowed sources in their original order, one result per input source. No
 * filtering logic lives here. DelegateExecute adds argument checks and the shared logging and
 * FunctionFatalError handling, and RegisterInContainer exposes the work as a delegate built from
 * the container's single-source delegate.
 */
using System;
using System.Linq;
using Autofac;
using JetBrains.Annotations;
using TalteNo.Api;
using TalteNo.Core.CSharp;
using TalteNo.Core.Utilities;
using TalteNo.Network;
using TalteNo.Network.Models;
using Assert = TalteNo.Core.CSharp.Assert;
using TalteNo.Core.IO;

// ReSharper disable once CheckNamespace
namespace TalteNo.Apps.Remote
{
    public class GetFilteredNewAppRemotePackageSourcesInfo
    {
        /// <summary>
        /// Called once per source with the full range list. When this is the delegate registered by
        /// GetFilteredNewAppRemotePackageSourceInfo, its failures arrive here already as
        /// FunctionFatalError.
        /// </summary>
        [NotNull] public GetFilteredNewAppRemotePackageSourceInfoDelegate GetFilteredNewAppRemotePackageSourceInfo { get; }

        [NotNull]
        public LogDelegate Log { get; }
        [NotNull]
        public BeginLogRegionDelegate BeginLogRegion { get; }
        [NotNull]
        public EndLogRegionDelegate EndLogRegion { get; }

        public GetFilteredNewAppRemotePackageSourcesInfo(
            [NotNull] GetFilteredNewAppRemotePackageSourceInfoDelegate getFilteredNewAppRemotePackageSourceInfo,
            [NotNull] LogDelegate log,
            [NotNull] BeginLogRegionDelegate beginLogRegion, [NotNull] EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(getFilteredNewAppRemotePackageSourceInfo);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            GetFilteredNewAppRemotePackageSourceInfo = getFilteredNewAppRemotePackageSourceInfo;

            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        [NotNull]
        private ImmutableArray<AppRemotePackageSourceInfo> Execute(
            [NotNull] ImmutableArray<AppRemotePackageSourceInfo> sourcesInfo,
            [NotNull] ImmutableArray<BytesRange> filteredBytesRanges)
        {
            // Every source is filtered against the same ranges. With two sources and the range
            // 0-9, each result holds only that source's parts covering bytes 0-9 of its own
            // content. An empty source list gives an empty array.
            return sourcesInfo.Select(sourceInfo => GetFilteredNewAppRemotePackageSourceInfo(sourceInfo,filteredBytesRanges)).AsImmutable();
        }

        [NotNull]
        private ImmutableArray<AppRemotePackageSourceInfo> DelegateExecute(
            [NotNull] ImmutableArray<AppRemotePackageSourceInfo> sourcesInfo,
            [NotNull] ImmutableArray<BytesRange> filteredBytesRanges)
        {
            // Checked before the try, so a failing check is neither logged nor wrapped.
            Arg.IsValid(sourcesInfo, nameof(sourcesInfo));
            Arg.IsValid(filteredBytesRanges, nameof(filteredBytesRanges));

            try
            {
                return Execute(sourcesInfo, filteredBytesRanges);
            }
            catch (OperationCanceledException)
            {
                LogInfo("GetFilteredNewAppRemotePackageSourcesInfo has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // Failures of the single-source delegate that arrive as FunctionFatalError are
                // logged again at this level and rethrown without a second wrap.
                LogError("GetFilteredNewAppRemotePackageSourcesInfo failed due to other function failure.");
                throw;
            }
            catch (Exception e)
            {
                LogError("GetFilteredNewAppRemotePackageSourcesInfo finished with fatal error.", e);
                // Any other exception is logged with its details and wrapped in
                // FunctionFatalError.
                throw new FunctionFatalError(e);
            }
        }

        [NotNull]
        public GetFilteredNewAppRemotePackageSourcesInfoDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer([NotNull] ContainerBuilder builder)
        {
            // Registers only the delegate type. Each resolution builds a new instance around the
            // container's single-source delegate and the three logging delegates.
            builder.Register<GetFilteredNewAppRemotePackageSourcesInfoDelegate>(context =>
            {
                var instance = new GetFilteredNewAppRemotePackageSourcesInfo(
                    context.Resolve<GetFilteredNewAppRemotePackageSourceInfoDelegate>(),
                    context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(), context.Resolve<EndLogRegionDelegate>());

                return instance.GetDelegate();
            });
        }

        #region Log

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
